namespace ZalriRex.ApplicationServer
{
	/// <summary>A SIP transaction as the message it carries sees it: told when sending fails.</summary>
	public interface ISipTransaction
	{
		void TransportError();
	}
}
