namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The state of a call leg or party, ordered by depth: a party takes the highest state of its
	/// calls. Other spellings used by callers are listed with the value of the state they name.
	/// </summary>
	public enum PartyState : byte
	{
		Unknown = 0,
		Dialing = 1,
		Offered = 2,
		Ringing = 3,
		Talking = 4,
		Held = 5,
		OnHold = 6,
		InConference = 7,

		Idle = Unknown, IDLE = Unknown, Wait = Unknown, Dead = Unknown, Terminated = Unknown,
		DELETED = Unknown, DISCONNECTED = Unknown,
		Calling = Dialing, Connecting = Dialing, CTI_PARTY_STATE_CREATION = Dialing,
		Trying = Offered,
		Alerting = Ringing, CTI_PARTY_STATE_INCOMING = Ringing,
		Active = Talking, Talk = Talking, Connected = Talking, Confirmed = Talking, OnGoing = Talking,
		Hold = Held, Holding = Held,
	}
}
