namespace ZalriRex.ApplicationServer
{
	/// <summary>A presence subscription: the user and station it signs in, and the agent's state.</summary>
	public interface ICtiPresenceSubscription
	{
		string User { get; }
		string Station { get; }
		string AgentId { get; set; }
		string State { get; set; }
	}
}
