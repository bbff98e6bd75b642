namespace ZalriRex.SipServer
{
	using System.Timers;

	///<summary>
	///
	///	RFC 3261 - Section 4.6 - Call Dialog States
	///
	///	Section 12.1.  Creation of a Dialog
	///	
	///	Dialogs are also created through the generation of non-failure responses to requests with specific methods.
	///
	///	Within this specification, only 2xx and 101-199 responses to INVITE constitute dialog
	///	establishing responses, but other methods may also create dialogs, as
	///	specified by the appropriate RFCs.  For purpose of discussion, the
	///	terms "INVITE-initiated dialog" will be used to refer to a dialog
	///	created through a response to the INVITE method.
	///
	///	For an INVITE-initiated dialog, a 101 to 199 response (other than
	///	100) or a 2xx response to the initial INVITE request creates a
	///	dialog.
	///	
	///
	/// RFC 3261 - Section 13.2.2.4 - 200 OK
	/// The essentially identical handling of a 2xx response to a re-INVITE
	/// is described in Section 14.1.
	///
	/// RFC 3261 - Section 13.2.2 - Transaction Handling
	/// It is possible for an element to
	/// reliably determine that the far end has failed.  For example, when
	/// using a congestion-controlled transport protocol like TCP or SCTP,
	/// a failure to receive a TCP acknowledgement or an ACK for an SCTP
	/// message, can be taken as a failure of the transport connection.  In
	/// such cases, requests SHOULD be re-attempted as soon as possible
	/// against another server (as determined by the procedures in RFC 3263
	/// [4]).
	///
	///	RFC 3261 - Section 13.2.2.4 - 2xx Responses
	/// B2BUA  B2BUAs MUST ignore tags in the To header field when
	/// matching responses to dialogs, since they will send UAC requests with
	/// the tag they received from the peer on the other leg of the B2BUA.
	///
	///</summary>
	public enum DialogState
	{
		/// <summary>
		/// No re-INVITE is pending on the dialog; the other states mark which side sent one.
		/// </summary>
		Default,
		/// <summary>
		/// A re-INVITE from the peer is pending, so a second one from this side would cross it.
		/// </summary>
		ReinviteReceived,
		/// <summary>
		/// This side has a re-INVITE outstanding and waits for its final response.
		/// </summary>
		ReinviteSent,
	}
}
