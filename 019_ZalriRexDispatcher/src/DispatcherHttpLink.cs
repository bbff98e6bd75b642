using System;
using ZalriRex.Client;

namespace ZalriRex.Dispatcher
{
	/// <summary>
	/// Link to a dispatcher reached over HTTP (DispatcherApp): each RequestData runs on the
	/// link's one client socket, one at a time, and its reply comes back as ResponseData lines.
	/// </summary>
	internal class DispatcherHttpLink
	{
		private HttpClientSocket m_ClientSocket;

		public DispatcherHttpLink(Uri dispatcherUri)
		{
			m_ClientSocket = new HttpClientSocket(dispatcherUri);
		}

		public ResponseData Execute(RequestData request)
		{
			lock (m_ClientSocket)
			{
				request.Exec(m_ClientSocket);
				return new ResponseData(m_ClientSocket.StatusCode, m_ClientSocket.ResponseText);
			}
		}
	}
}
