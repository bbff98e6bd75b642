namespace ZalriRex.SipServer
{
	using System.Timers;
	using ZalriRex.ApplicationServer;
	using ZalriRex.ApplicationServer.SignalingProtocol;

	///<summary>
	///
	///	Figure 6: non-INVITE client transaction 
	///
	///    17.1.2.2  The "Trying"     state is entered when a request is sent, and no provisional response has been received.
	///    17.1.2.2  The "Proceeding" state is entered when a provisional response is received while in "Trying" state.
	///    17.1.2.2  The "Completed"  state is entered when a response is received while in "Trying" or "Proceeding" state.
	///    17.1.2.2  The "Terminated" state is entered when the response retransmit time has expired in "Completed" state.
	///
	///</summary>
	public enum NonInviteTransactionState
	{
		/// <summary>
		/// Entered when the request is sent and no provisional response has come yet.
		/// </summary>
		Trying,
		Proceeding,
		/// <summary>
		/// A final response was received; retransmitted responses are absorbed until the retransmit
		/// time expires.
		/// </summary>
		Completed,
		Terminated,
	}
}
