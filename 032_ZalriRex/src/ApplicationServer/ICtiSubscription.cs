namespace ZalriRex.ApplicationServer
{
	/// <summary>A SIP event subscription as the controller sees it.</summary>
	public interface ICtiSubscription
	{
		string Key { get; }
		SubscriptionRole Role { get; }
		ICtiSubscriptionEventPackageHandler EventPackageHandler { get; }
		void Notify();
		void Terminate();
	}
}
