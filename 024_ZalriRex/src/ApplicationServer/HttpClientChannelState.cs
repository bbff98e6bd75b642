namespace ZalriRex.ApplicationServer
{
    using System.Collections.Generic;

    #region HttpClientChannelState

    /// <summary>
    /// State of channel that is going to carry HTTP messages
    /// </summary>
    /// <remarks>This channel state enables asynchronous un-send of the responses.
    /// The responses are stored in the collection waiting for the moment they conditions are right to send them.
    /// </remarks>
    public class HttpClientChannelState
    {
        /// <summary>
        /// A collection of the HTTP responses, not sent yet
        /// </summary>
        public List<IHttpRequest> Requests = new List<IHttpRequest>();
    }

    #endregion
}
