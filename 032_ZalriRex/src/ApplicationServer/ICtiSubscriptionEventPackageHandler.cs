namespace ZalriRex.ApplicationServer
{
	/// <summary>The handler of one event package (presence, message-summary, refer).</summary>
	public interface ICtiSubscriptionEventPackageHandler
	{
		string EventPackageName { get; }
		void PrepareNotification(SipRequest notifyRequest);
		void ProcessNotification(SipRequest notifyRequest);
	}
}
