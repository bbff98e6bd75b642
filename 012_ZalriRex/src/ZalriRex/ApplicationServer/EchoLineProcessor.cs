/*
 * Echoes each line back to its client channel: the line plus CR LF is encoded as UTF-8 and sent in
 * one call, so "hi" goes out as four bytes. Dispose has nothing to release.
 */
using System.Net.Sockets;
using System.Text;
using ZalriRex.ApplicationServer;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// Summary description for EchoLineProcessor.
	/// </summary>
	internal class EchoLineProcessor : ILineProcessor
	{
		private ClientChannel m_Client;

		public EchoLineProcessor(ClientChannel client)
		{
			m_Client = client;
		}

		public void ProcessLine (string line)
		{	
			byte [] buffLine = Encoding.UTF8.GetBytes (line + "\r\n");
			m_Client.Send (buffLine, 0, buffLine.Length);
		}

		public void Dispose ()
		{
			/* nothing */
		}
	}
}
