using System;
using System.Text;

using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
    public class PresenceEventHandler : BaseEventPackageHandler, ICtiPresenceSubscription, ICtiSubscriptionEventPackageHandler
    {
        internal static string Name = "presence";
        private String m_State;
        private String m_Station;
        private String m_AgentId;

        public PresenceEventHandler( Subscription sub, SipRequest subscribeRequest )
            : base( sub )
        {
            // The state starts as closed until a NOTIFY has been processed. It is held as a plain
            // value, since PrepareNotification puts State inside the basic element.
            this.m_State = "closed";
            // The station is the canonical form of the From URI of the SUBSCRIBE request that
            // created this handler.
            this.m_Station = subscribeRequest.SipHeaders.From.Uri.CanonicalForm;
        }

        public String State
        {
            get
            {
                return this.m_State;
            }
            set
            {
                m_State = value;
            }
        }

        public string User
        {
            get
            {
                try
                {
                    // Returns null when the subscribe URI cannot be parsed as a SIP URI.
                    SipURI uri = new SipURI( m_Subscription.SubscribeUri );
                    return uri.User;
                }
                catch
                {
                    return null;
                }
            }
        }

        public String Station
        {
            get
            {
                return this.m_Station;
            }
        }

        public String AgentId
        {
            get {
                return m_AgentId;
            }
            set{
                m_AgentId = value;
            }
        }
        #region BaseEventPackageHandler Members

        /// <summary>
        /// Gets returns Name of this event package.
        /// </summary>
        public override string EventPackageName
        {
            get
            {
                return Name;
            }
        }

        /// <summary>
        /// Prepares a SIP NOTIFY body message in the given request object.
        /// </summary>
        public override void PrepareNotification(SipRequest notifyRequest)
        {
            notifyRequest.SipHeaders.ContentType.Value = "application/pidf+xml";
            // State is placed inside the basic element as it stands, with no escaping, so it must
            // already be a plain value such as "open" or "closed".
            string notifyBody = string.Format( "<?xml version=\"1.0\" encoding=\"UTF-8\"?><presence xmlns=\"urn:ietf:params:xml:ns:pidf\" entity=\"{0}\"><tuple id=\"1\"><status><basic>{1}</basic></status></tuple></presence>", m_Subscription.SubscribeUri, m_State );
            notifyRequest.Body = System.Text.Encoding.UTF8.GetBytes( notifyBody );
        }

        /// <summary>
        /// Processes a received SIP NOTIFY request for this package.
        /// </summary>
        /// <param name="notifyRequest">The received SIP NOTIFY request</param>
        public override void ProcessNotification(SipRequest notifyRequest)
        {
            try
            {
                string pidfXML = System.Text.Encoding.UTF8.GetString( notifyRequest.Body );
                // Any occurrence of "open" anywhere in the body counts as open, including inside
                // other words or attributes; anything else, including an empty body, counts as
                // closed.
                if( pidfXML.Contains( "open" ) )
                {
                    m_State = "open";
                }
                else
                {
                    m_State = "closed";
                }
            }
            catch
            {
                // Fail silently.
            }
        }

        public override string ToString()
        {
            return m_State;
        }

        #endregion
    }
}
