namespace ZalriRex.Dispatcher
{
	/// <summary>
	/// Item ids with a fixed meaning: Local names the server item of this application server,
	/// as handlers of the server's own notifications compare it.
	/// </summary>
	public static class DispatcherItemIds
	{
		public const string Local = "Local";
	}
}
