/*
 * Holds one pending request (a link, a target URI and an optional slice of body bytes), and Exec
 * sends it on a given HttpClientSocket.
 */
using System;
using ZalriRex.ApplicationServer;
using ZalriRex.Client;

namespace ZalriRex.Dispatcher
{
    internal class RequestData
    {
        public DispatcherHttpLink Link;
        public Uri Uri;
        public byte[] PostData;
        public int Offset;
        public int Count;

        public RequestData(DispatcherHttpLink link, Uri uri) : this(link, uri, null)
        {
        }

        /// <summary>
        /// Without explicit bounds the whole array is sent: a 10-byte body gives offset 0 and count
        /// 10, while a null body gives count 0.
        /// </summary>
        public RequestData(DispatcherHttpLink link, Uri uri, byte[] postData) : this(link, uri, postData, 0, postData == null ? 0 : postData.Length)
        {
        }

        public RequestData(DispatcherHttpLink link, Uri uri, byte[] postData, int offset, int count)
        {
            Link = link;
            Uri = uri;
            PostData = postData;
            Offset = offset;
            Count = count;
        }

        public void Exec(HttpClientSocket clientSocket)
        {
            // If there is post data we use the post method else we use the get method
            if (PostData == null)
            {
                // Only the path and query are passed to the socket; the scheme, host and port of
                // Uri are not.
                clientSocket.Get(Uri.PathAndQuery);
            }
            else
            {
                clientSocket.Post(Uri.PathAndQuery, PostData, Offset, Count, "application/octet-stream");
            }

        }
    }
}
