namespace ZalriRex.SipServer
{
	using System.Timers;
	using ZalriRex.ApplicationServer;
	using ZalriRex.ApplicationServer.SignalingProtocol;

	///<summary>
	///
	///    17.1.1.2 State 'Calling'		The initial state (INVITE request was sent already) of the finite state machine.
	///    17.1.1.2 State 'Proceeding'	The state occurs if a provisional response was received.
	///    17.1.1.2 State 'Completed'	The state occurs if the final response has been received.
	///    17.1.1.2 State 'Terminated'	The state is implementation specific. Clean up in person.
	///
	///</summary>
	public enum ClientInviteTransactionState
	{
		///<summary>17.1.1.2 The initial state (INVITE request was sent already) of the finite state machine.</summary>
		Calling,
		///<summary>17.1.1.2 The state occurs if a provisional response was received.</summary>
		Proceeding,
		///<summary>17.1.1.2 The state occurs if the final response has been received.</summary>
		Completed,
		///<summary>17.1.1.2 The state is implementation specific. Clean up in person.</summary>
		Terminated,
	}
}
