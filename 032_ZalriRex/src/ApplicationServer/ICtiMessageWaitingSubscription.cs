namespace ZalriRex.ApplicationServer
{
	/// <summary>A message-summary subscription (message waiting indication).</summary>
	public interface ICtiMessageWaitingSubscription
	{
		bool MessagesWaiting { get; set; }
	}
}
