using System;
using System.IO;
using System.Net;

namespace ZalriRex.Client
{
	/// <summary>
	/// HTTP client of one server: Get and Post send one request each to a path of the server's
	/// address and keep the status and text of the reply. Cookies are kept between requests, so
	/// the server's session goes on from one request to the next.
	/// </summary>
	public class HttpClientSocket
	{
		private Uri m_ServerUri;
		private CookieContainer m_Cookies = new CookieContainer();
		private HttpStatusCode m_StatusCode;
		private string m_ResponseText;

		public HttpClientSocket(Uri serverUri)
		{
			m_ServerUri = serverUri;
		}

		public HttpStatusCode StatusCode { get { return m_StatusCode; } }
		public string ResponseText { get { return m_ResponseText; } }

		public void Get(string pathAndQuery)
		{
			Send("GET", pathAndQuery, null, 0, 0, null);
		}

		public void Post(string pathAndQuery, byte[] data, int offset, int count, string contentType)
		{
			Send("POST", pathAndQuery, data, offset, count, contentType);
		}

		private void Send(string method, string pathAndQuery, byte[] data, int offset, int count, string contentType)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(m_ServerUri, pathAndQuery));
			req.Method = method;
			req.CookieContainer = m_Cookies;
			if (data != null)
			{
				req.ContentType = contentType;
				req.ContentLength = count;
				using (Stream rs = req.GetRequestStream())
					rs.Write(data, offset, count);
			}
			HttpWebResponse resp;
			try
			{
				resp = (HttpWebResponse)req.GetResponse();
			}
			catch (WebException wx)
			{
				// An error status still carries the server's answer.
				resp = wx.Response as HttpWebResponse;
				if (resp == null)
					throw;
			}
			using (resp)
			{
				m_StatusCode = resp.StatusCode;
				using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
					m_ResponseText = sr.ReadToEnd();
			}
		}
	}
}
