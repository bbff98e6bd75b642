using System.Collections.Generic;
using System.Collections.Specialized;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The CTI core of a SIP domain as its controller uses it: conversations, new calls, agent
	/// associations of stations, and resources.
	/// </summary>
	public interface ICtiCore
	{
		ConversationResult MakeCall(Destination destination, ICtiController controller, NameValueCollection properties, SortedList<ConversationExtraData, object> userData);
		ConversationResult MakeCall(Destination destination, ICtiController controller, NameValueCollection properties, SortedList<ConversationExtraData, object> userData, bool allowConversationReuse);

		ICtiConversation GetConversation(string conversationId);
		ICtiConversation GetConversation(IConversationProperties properties);
		ICtiConversation GetConversationByCallId(string callid);
		ICtiConversation GetConversationByAssociationId(string associationId);
		ICtiConversation[] GetConversations(ConversationExtraData userDataKey, object userDataValue);
		ICtiConversation[] GetPotentialConversationsToListen();

		string SetAssociationId(string stationShortId, string associationId, out bool wasFound, bool ignoreValidation);
		void RemoveAssociationId(string associationId);
		string GetAssociationId(string registrationId);
		void EnsureAgent(ICtiParty party, string associationId, string monitoringUniqueId);
		string UriByAssociationId(string associationId);
		string UriByRegistrationId(string registrationId);
		string RegistrationIdByUri(string binding);
		string GetCanonicalSipUri(string strUri);

		bool IsDestinationValid(string destination);
		bool IsGatewayRelated(string address);
		bool IsInboundAllowed(ICtiParty party);
		string GetResourceUri(ResourceRole role, string location);
		string GetOutboundGateway(string location, string carrier, out string resourceId);
		int CurrentResourceFailed(ResourceRole role, string location, string deviceId);
		int GetPrivateLines(string locationId);
		int GetOutboundPrivateLines(string locationId);
	}
}
