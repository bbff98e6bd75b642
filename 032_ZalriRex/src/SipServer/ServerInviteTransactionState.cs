namespace ZalriRex.SipServer
{
	using System.Timers;
	using ZalriRex.ApplicationServer;

	///<summary>
	///
	///   17.2.1 INVITE Server Transaction  
	///   Figure 6 describes the behavior of the INVITE server transaction in
	///   the various states.  
	///
	///   17.2.1 State 'Proceeding':  The state of the transcation, when provisional response has been sent/received.
	///   17.2.1 State 'Completed':   The state of the transaction, when a final response has been sent/received.
	///   17.2.1 State 'Confirmed':  The state of the transcation, when an ACK has been received.
	///   17.2.1 State 'Accepted':	 The state of the transaction, when a 2xx final response has been sent/received.
	///   17.2.1 State 'Terminated': The state of the transcation, when cleaning up.
	///
	/// </summary>
	public enum ServerInviteTransactionState
	{
		///<summary>17.2.1 The state of the transcation, when provisional response has been sent/received.</summary>
		Proceeding,
		///<summary>17.2.1 The state of the transaction, when a final response has been sent/received.</summary>
		Completed,
		///<summary>17.2.1 The state of the transcation, when an ACK has been received.</summary>
		Confirmed,
		///<summary>17.2.1 The state of the transaction, when a 2xx final response has been sent/received.</summary>
		Accepted,
		///<summary>17.2.1 The state of the transcation, when cleaning up.</summary>
		Terminated,
	}
}
