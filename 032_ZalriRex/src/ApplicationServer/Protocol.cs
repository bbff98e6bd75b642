/*
 * Four transport protocols: UDP, TCP, TLS and SCTP.
 */
namespace ZalriRex.ApplicationServer
{
	public enum Protocol
	{
		UDP,
		TCP,
		TLS,
		SCTP,
	}
}
