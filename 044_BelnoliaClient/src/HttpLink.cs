using System;
using System.IO;
using System.Net;

namespace Belnolia.Client
{
    /// <summary>
    /// The client's link to its agent application (ClientApp): each action is a GET of
    /// "?action=name" with its parameters as __p1, __p2...
    /// </summary>
    public class HttpLink
    {
        private readonly CookieContainer m_Cookies = new CookieContainer();

        public HttpLink(Uri applicationUri)
        {
            ApplicationUri = applicationUri;
        }

        public Uri ApplicationUri { get; private set; }

        public string Send(string action, params string[] parameters)
        {
            string query = "?action=" + Uri.EscapeDataString(action);
            for (int i = 0; i < parameters.Length; i++)
                query += "&__p" + (i + 1) + "=" + Uri.EscapeDataString(parameters[i] ?? string.Empty);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(ApplicationUri, query));
            request.CookieContainer = m_Cookies;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
