/*
 * Factory signature that builds an IClientChannel for a client endpoint and server key.
 */
using System.Net;

namespace ZalriRex.ApplicationServer
{
	public delegate IClientChannel CreateClientDelegate(EndPoint clientEndPoint, string serverKey);
}
