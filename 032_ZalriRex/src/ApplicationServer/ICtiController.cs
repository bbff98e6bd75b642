namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// A call controller: the CTI core reports conversation and party events to it and asks it
	/// for resources and routes.
	/// </summary>
	public interface ICtiController
	{
		void EvtPartyOffered(ICtiConversation conversation, ICtiParty party);
		void EvtPartyDialing(ICtiConversation conversation, ICtiParty party);
		void EvtPartyRinging(ICtiConversation conversation, ICtiParty party);
		void EvtPartyConnected(ICtiConversation conversation, ICtiParty party);
		void EvtPartyHeld(ICtiConversation conversation, ICtiParty party);
		void EvtPartyDisconnected(ICtiConversation conversation, ICtiParty party, int reason);
		void EvtHiddenPartyConnected(ICtiConversation conversation, ICtiParty party);
		void EvtHiddenPartyDisconnected(ICtiConversation conversation, ICtiParty party, int reason);
		void EvtDtmfReceived(ICtiConversation conversation, ICtiParty party, string dtmf);
		void EvtConversationDataChanged(ICtiConversation conversation, IConversationProperties newProperties);
		void EvtConferenceStatusChanged(ICtiConversation conversation, bool created);
		void EvtTransferring(ICtiConversation from, ICtiParty[] removedParties, ICtiConversation to, ICtiParty[] addedParties);
		void EvtTransferSucceeded(ICtiConversation conversation);
		void EvtTransferFailed(ICtiConversation conversation);

		bool EvtPopupRequested(string requestor, string destination);
		bool EvtPopupRequested(ICtiConversation conversation, ICtiParty requestor, string destination);
		bool EvtMakeCallRequested(string requestor, Destination destination);
		bool EvtTransferRequested(ICtiConversation conversation, ICtiParty requestor, string destination);

		bool EvtSubscriptionRequested(string subscriptionResource, string requestor, string subscriptionEvent);
		void EvtSubscriptionInitiated(ICtiSubscription subscription);
		void EvtSubscriptionTerminated(ICtiSubscription subscription);
		void EvtNotificationReceived(ICtiSubscription subscription);

		void EvtRegistrationAdded(string registrationId);
		void EvtRegistrationRemoved(string registrationId);
		void EvtRegistrationUpdated(string registrationId);
		bool OnRegistrationRequest(string registrationId);

		Destination GetResource(ICtiConversation conversation, PartyRole role);
		Destination GetInternalDestinationMapping(ICtiConversation conversation, Destination destination, string internalDestination);

		void StatPhoneContactRecordingStart(string contactId, string fileName, string counter);
		void StatPhoneContactRecordingStop(string contactId);

		/// <summary>HTML appended to the SIP server's diagnostic page.</summary>
		string TraceInfo { get; }

		void Stop();
	}
}
