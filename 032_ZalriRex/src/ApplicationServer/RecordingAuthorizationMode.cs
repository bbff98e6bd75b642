namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// What may be done with a conversation's recording: record as the settings say (Auto), stop
	/// it for good, or suspend it until the next start. Other spellings used by callers are
	/// listed with the value they mean; Enum.Parse accepts each of them.
	/// </summary>
	public enum RecordingAuthorizationMode
	{
		Auto = 0,
		Stop = 1,
		Suspend = 2,

		None = Auto, Undefined = Auto, Authorized = Auto, Allowed = Auto, Enabled = Auto,
		Forbid = Stop, Forbidden = Stop, RecordingForbidden = Stop, forbidden = Stop, Administrator = Stop, Agent = Stop,
		Suspension = Suspend, SuspendRecording = Suspend, RecordingSuspended = Suspend, suspended = Suspend, Suspended = Suspend, ForbiddenSuspend = Suspend,
	}
}
