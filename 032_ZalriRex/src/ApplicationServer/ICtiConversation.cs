using System;
using RecordingSettings = ZalriRex.Admin.RecordingSettings;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// A CTI conversation: its parties by role, its properties and user data, and the call
	/// operations a controller applies to it.
	/// </summary>
	public interface ICtiConversation
	{
		string Id { get; }
		DateTime CreationTime { get; }
		ICtiController Controller { get; }
		IConversationProperties Properties { get; }

		ICtiParty[] Parties { get; }
		ICtiParty[] AllParties { get; }
		int ActiveParties { get; }
		bool IsConference { get; }
		ICtiParty Agent { get; }
		ICtiParty ConsultedAgent { get; }
		ICtiParty Customer { get; }
		ICtiParty Preprocessor { get; }
		ICtiParty AmdServer { get; }
		ICtiParty QueueServer { get; }
		ICtiParty Announcer { get; }
		ICtiParty MonitorId { get; }
		ICtiParty MonitoringServer { get; }
		ICtiParty GetPartyByAddress(string address);
		ICtiParty GetRelatedParty(ICtiParty party);
		ICtiParty GetToBeRetrieved();

		void SetUserData(ConversationExtraData extraData, object value);
		object GetUserData(ConversationExtraData extraData);
		object RemoveUserData(ConversationExtraData extraData);
		void ClearUserData();

		PartyResult MakeCall(ICtiParty requestor, Destination destination);
		PartyResult MakeCall(ICtiParty requestor, Destination destination, bool allowAgentConversationReuse);
		PartyResult MakeCall(ICtiParty requestor, Destination destination, bool allowAgentConversationReuse, bool ensureNoAnnoucer);
		PartyResult Reconnect(ICtiParty requestor, Destination destination);
		PartyResult SecureReconnect(ICtiParty requestor, Destination destination);
		PartyResult Hold(ICtiParty requestor);
		PartyResult Hold(ICtiParty requestor, string destination);
		PartyResult Retrieve(ICtiParty requestor);
		PartyResult Retrieve(ICtiParty requestor, ICtiParty toRetrieve);
		PartyResult Alternate(ICtiParty requestor);
		bool IsHoldingEveryone(ICtiParty requestor);
		bool SystemBlackHole(ICtiParty requestor, ICtiParty inRelation);
		PartyResult Clear(ICtiParty toBeCleared, int reason);
		PartyResult Clear(ICtiParty requestor);
		PartyResult ClearByAddress(string address);
		PartyArrayResult Clear();
		PartyArrayResult Clear(int reason);
		void Kill();
		ConversationResult Transfer(ICtiParty requestor);
		ConversationResult Transfer(ICtiParty requestor, ICtiParty destination);
		ConversationResult Transfer(ICtiParty requestor, Destination destination);
		ConversationResult Replace(ICtiParty toReplace, ICtiParty replacement);
		PartyArrayResult Conference(ICtiParty requestor);
		PartyArrayResult Conference(ICtiParty requestor, Destination conferenceBridge);

		int StartRecording(int fileCounter, RecordingAuthorizationMode recordingAuthorization, RecordingSettings settings, bool ignoreSingleFileMode);
		bool StopRecording();
		bool StopRecording(RecordingAuthorizationMode recordingAuthorization);

		string GetResourceUri(ResourceRole role);
		string GetResourceUri(ResourceRole role, ICtiParty party);
		string GetOutboundGateway(string carrier, out string resourceId);
		int CurrentResourceFailed(ResourceRole role);
	}
}
