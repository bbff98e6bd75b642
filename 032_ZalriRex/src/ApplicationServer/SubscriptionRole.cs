namespace ZalriRex.ApplicationServer
{
	public enum SubscriptionRole
	{
		Subscriber,
		Publisher,
	}
}
