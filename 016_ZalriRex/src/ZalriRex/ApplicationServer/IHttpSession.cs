using System;
using System.Collections.Generic;
using System.Text;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Answers an event request (long poll) with the events queued in its session; null events
    /// when the request timed out
    /// </summary>
    public delegate void HttpSessionEventCallback(IHttpRequest request, IHttpSessionEvent[] sessionEvents);

    /// <summary>
    /// Notifies a change of state of a session (e.g. its closing)
    /// </summary>
    public delegate void SessionEventDelegate(IHttpSession session);

    /// <summary>
    /// A client session of an HTTP application: named values kept between requests and a queue of
    /// events delivered to the client by its event requests (/&lt;app&gt;/__events)
    /// </summary>
    public interface IHttpSession : IDictionary<string, object>, IDisposable
    {
        string SessionID { get; }

        /// <summary>
        /// Session key of the application(s) the session belongs to
        /// </summary>
        string SessionGroup { get; }

        bool IsNewSession { get; set; }

        TimeSpan Timeout { get; set; }

        void RefreshTimeout();

        /// <summary>
        /// Raised once when the session is closed (expired or disposed)
        /// </summary>
        event SessionEventDelegate SessionClosed;

        HttpSessionEventFormat SessionEventFormat { get; set; }

        void AddEvent(IHttpSessionEvent sessionEvent);

        void LockEvents();

        void ReleaseEvents();

        /// <summary>
        /// Releases the events lock, writing the events queued while locked into sb instead of
        /// sending them to the event requests
        /// </summary>
        void ReleaseEvents(HttpSessionEventFormat format, StringBuilder sb);

        /// <summary>
        /// Drops the events queued and not yet delivered
        /// </summary>
        void ClearEvents();

        void SetEventRequest(IHttpRequest request, ulong startingSequence, HttpSessionEventCallback callback);

        void ClearEventRequest();
    }
}
