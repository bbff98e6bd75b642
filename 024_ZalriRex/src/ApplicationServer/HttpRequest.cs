namespace ZalriRex.ApplicationServer
{
    using System;
    using System.Diagnostics;

    #region HttpRequest

    /// <summary>
    /// HTTP request message
    /// </summary>
    /// <remarks>HTTP request carries a response to this request, which is
    /// a client-server nature to HTTP.
    /// A Response instance is created when it is firstly accessed,
    /// which makes this behave much like a lazy binding.
    /// This basically means that if a request message is received and not
    /// to be resolved or handled(which is the case when re-routed) it
    /// carries no connection overhead.</remarks>
    public class HttpRequest : BaseMessage
    {
        #region Static Constructor
        /// <summary>
        /// The static setup must finish before any request is enqueued. A failure to bind the
        /// performance counters is only traced and does not stop it.
        /// </summary>
        static HttpRequest()
        {
            try
            {
                ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters.HttpCounters.Bind(typeof(HttpRequest));
            }
            catch (Exception e)
            {
                Trace.WriteLine((e.InnerException == null) ? e.ToString() : e.InnerException.ToString());
            }

            // A single handler, shared by all requests, processes the queued requests on
            // background threads so that application code never blocks the reading thread.
            m_ReqSeqHandler = new ZalriRex.Tools.Threading.SequentialHandler(8,
                "HTTP sequential handler",
                new System.Threading.WaitCallback(ProcessFromPool),
                System.Threading.ThreadPriority.Normal);

            m_HttpSettings = System.AppDomain.CurrentDomain.GetData("HttpSettings") as ZalriRex.ApplicationServer.Configuration.HttpSettingsContainer;

            m_ReqSeqHandler.QueueCounter = HttpServerQueueLength;
            m_ReqSeqHandler.ProcessingCounter = HttpServerProcessingCounter;
        }
        #endregion

        #region Construction
        public HttpRequest(IClientChannel clientChannel, 
                           IDomainTypeProvider domainTypeProvider) 
            : base(clientChannel, domainTypeProvider) 
        {
        }

        private static void ProcessFromPool(object request)
        {
            ((HttpRequest)request).ProcessFromPool();
        }
        #endregion

        public Configuration.HttpDomainSettings DomainSettings { get; internal set; }

        public Configuration.HttpApplicationSettings ApplicationSettings { get; internal set; }

        #region Abstract Methods Implementation
        protected override void SetHeadersReceived()
        {
            // Adjust the request parameters
            base.SetHeadersReceived();
            try
            {
                if (m_SessionID == null)
                {
                    // A URL of the form "/~id/rest" yields session id "id" and raw URL "/rest".
                    // "/~id" alone yields an empty raw URL.
                    if (m_RawURL.StartsWith("/~"))
                    {
                        int next = m_RawURL.IndexOf('/', 1);
                        if (next<0) next = m_RawURL.Length;
                        m_SessionID = m_RawURL.Substring(2, next-2);
                        m_RawURL = m_RawURL.Substring(next);
                    }
                    else
                    {
                        // An empty string, rather than null, marks the session id as parsed, so
                        // this step does not run again.
                        m_SessionID = string.Empty;
                    }
                }
                m_Url = new System.Uri("http://" + (m_Host==null ? "" : m_Host) + m_RawURL);
            }
            catch (Exception e)
            {
                Monitoring.Log(e);
            }
        }

        protected override void SetCompleted()
        {
            // Delayed processing from reading thread (to protect from possible deadlocks)
            base.SetCompleted();

            // A request that AcceptBodyTransfer already enqueued must not be queued twice.
            if (!m_Enqueued)
            {
                try
                {
                    // The key combines the session id with the client endpoint. Requests with the
                    // same key are presumably handled in sequence. If the client has gone,
                    // ClientEndPoint is null, the enqueue throws, and the request is dropped.
                    m_ReqSeqHandler.Enqueue(this, m_SessionID + m_ClientChannel.ClientEndPoint.ToString());
                    m_Enqueued = true;
                }
                catch
                {
                    Monitoring.Log("Http client disconnected before request was queued for processing");
                }
            }
        }

        /// <summary>
        /// Makes the request asynchronous
        /// </summary>
        /// <param name="eventRequest">Indicates whether this request is an event request and should be
        /// registered with the session as such</param>
        public override void SetAsync(bool eventRequest)
        {
            base.SetAsync(eventRequest);

            // Queue the response to the outgoing queue of the response channel.
            // This is used for sending downstream packets in an asynchronous manner.
            try
            {
                // The channel state is created lazily by the first async request on the
                // connection. HttpResponse.Send relies on its existence to know responses may be
                // pending.
                HttpClientChannelState state = m_ClientChannel.ClientState as HttpClientChannelState;
                if (state == null)
                {
                    state = new HttpClientChannelState();
                    m_ClientChannel.ClientState = state;
                }
                lock (state)
                {
                    // Requests are appended in arrival order under the same lock that Send uses to
                    // drain the queue.
                    state.Requests.Add(this);
                }
            }
            catch (Exception x)
            {
                Monitoring.Log(x);
            }
        }

        /// <summary>
        /// Request URL, built from the host and the raw URL
        /// </summary>
        public override System.Uri Url
        {
            get
            {
                return m_Url;
            }
        }

        public override IHttpResponse Response
        {
            get
            {
                // Double-checked creation, so that concurrent callers share one response.
                if (m_Response == null)
                {
                    lock (this)
                    {
                        if (m_Response == null)
                            m_Response = new HttpResponse(this);
                    }
                }
                return m_Response;
            }
        }

        /// <summary>
        /// Callback that delivers the body transfer control to the application
        /// </summary>
        /// <returns>True if application accepts the body transfer</returns>
        protected override bool AcceptBodyTransfer()
        {
            // The application is looked up the same way as in ProcessFromPool. Returning false
            // rejects the body when there is no host, URL, domain or IApplication2 application.
            if (m_Host == null || m_Url == null)
            {
                return false;
            }
            else
            {
                Configuration.HttpDomainSettings domainSettings;

                if (OriginValidation != null && !string.IsNullOrEmpty(OriginValidation.DomainId))
                    domainSettings = Configuration.BaseDomainSettings.GetDomainSettingsById(DomainType, OriginValidation.DomainId) as Configuration.HttpDomainSettings;
                else
                    domainSettings = Configuration.BaseDomainSettings.GetDomainSettings(DomainType, m_Host) as Configuration.HttpDomainSettings;

                IApplication application = null;
                // A domain found through origin validation by id takes precedence over lookup by
                // host.
                if (domainSettings == null)
                {
                    return false;
                }
                else
                {
                    application = ((Configuration.BaseInstanceSettings)domainSettings).Instance as IApplication;
                    if (application == null || !(application is IApplication2))
                    {
                        return false;
                    }
                    else
                    {
                        // Attach the application to this request
                        this.Application = application;

                        // Give the application a choice of terminating the call by an error
                        bool accept = ((IApplication2)application).AcceptBodyTransfer(this);

                        // If the request is accepted, not enqueued yet and not to be handled
                        // after completion, enqueue it now
                        if (accept &&
                            !m_Enqueued &&
                            !HandleAfterCompletion)
                        {
                            try
                            {
                                m_ReqSeqHandler.Enqueue(this, m_SessionID + m_ClientChannel.ClientEndPoint.ToString());
                                m_Enqueued = true;
                            }
                            catch
                            {
                                Monitoring.Log("Http client disconnected before request was queued for processing");
                            }
                        }

                        return accept;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread. Each failure is answered on its own: 400 for a missing host or
        /// URL, 404 for an unknown domain, and 500 for a missing application or an exception thrown
        /// by it.
        /// </summary>
        protected void ProcessFromPool()
        {
            // Find the appropriate application
            IApplication application = Application;

            if (application == null)
            {
                if (m_Host == null ||
                    m_Url == null)
                {
                    new HttpResponse(this).SendError(400);
                    return;
                }

                Configuration.HttpDomainSettings domainSettings;

                if (OriginValidation != null && !string.IsNullOrEmpty(OriginValidation.DomainId))
                    domainSettings = Configuration.BaseDomainSettings.GetDomainSettingsById(DomainType, OriginValidation.DomainId) as Configuration.HttpDomainSettings;
                else
                    domainSettings = Configuration.BaseDomainSettings.GetDomainSettings(DomainType, m_Host) as Configuration.HttpDomainSettings;

                if (domainSettings == null)
                {
                    new HttpResponse(this).SendError(404);
                    return;
                }

                this.Application = ((Configuration.BaseInstanceSettings)domainSettings).Instance as IApplication;

                application = Application;
            }

            if (application == null)
            {
                new HttpResponse(this).SendError(500);
            }
            else
            {
                try 
                {
                    application.ProcessRequest(this);
                }
                catch (Exception e)
                {
                    // The exception text is HTML-encoded before it is placed in the error page
                    // body.
                    new HttpResponse(this).SendError(500, string.Format("<html><head></head><body><h2>{0}</h2></body></html>", System.Net.WebUtility.HtmlEncode(e.ToString())));
                }
            }
        }
        #endregion

        #region Instance Variables
        protected HttpResponse m_Response;
        protected Uri m_Url;
        protected bool m_Enqueued = false;
        private static ZalriRex.ApplicationServer.Configuration.HttpSettingsContainer m_HttpSettings;
        #endregion

        #region Sequential Handler for the HTTP requests

        /// <summary>
        /// All received HTTP requests are passed to an instance of this handler for sequential processing
        /// </summary>
        /// <remarks>
        /// The HTTP requests are enqueued for processing from the reading thread,
        /// so that no application logic may block the reading thread.
        /// 
        /// Each request to be routed to an application is processed through this handler.
        /// </remarks>
        static ZalriRex.Tools.Threading.SequentialHandler m_ReqSeqHandler;

        #region Performance Counter for the Request Sequential Handler
        /// <summary>
        /// These counters are never assigned here, so the handler receives whatever Bind set, or
        /// null if Bind did not set them.
        /// </summary>
        static ZalriRex.Tools.Diagnostics.PerformanceCounter HttpServerQueueLength;
        static ZalriRex.Tools.Diagnostics.PerformanceCounter HttpServerProcessingCounter;
        #endregion

        #endregion
    }

    #endregion
}
