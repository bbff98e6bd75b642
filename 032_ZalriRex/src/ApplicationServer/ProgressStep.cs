namespace ZalriRex.ApplicationServer
{
	/// <summary>How far an unanswered call has gone: nothing yet, early media, or announced.</summary>
	[System.Flags]
	public enum ProgressStep
	{
		None = 0,
		Progress = 1,
		Announced = 2,
	}
}
