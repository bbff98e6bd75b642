namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// Outcome of a CTI request. The I__NNN__ members carry the SIP status a conversation is
	/// cleared with.
	/// </summary>
	public enum ResultCode
	{
		None = 0,
		Success = 1,
		AppliedRouting = 2,
		Failure = 3,
		AdapterError = 4,
		ParameterError = 5,
		InvalidUri = 6,
		ConversationExists = 7,
		TargetDeviceNotFound = 8,
		I__404__Not_Found = 404,
		I__486__Busy_Here = 486,
	}
}
