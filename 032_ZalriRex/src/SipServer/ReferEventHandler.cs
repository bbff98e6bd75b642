using System;
using System.Text;

using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// ReferEventPackageHandler manages the simulated "Refer" SIP subscription event package. 
    /// 
    /// This is needed for the case of an NCS client which is trying to refer a call by sending 
    /// a SIP REFER request with a REquest-Uri of the SIP server. We simulate the refer
    /// process by subscribing the client to an event named "refer" which references the desired participant. 
    /// The server subscribes to the participant, makes the call, and generates NOTIFYs which update the client's 
    /// subscription status, and indicate the result of the SIP call attempt 
    /// (1XX's & 2XX's for call progress/success, 4XX,5XX, and 6XX's for failures).
    /// </summary>
    public class ReferEventHandler : BaseEventPackageHandler 
    {
        internal static string Name = "refer";
        private SipResponse m_State;
        private string m_ReferTo;

        public ReferEventHandler( Subscription sub, SipRequest subscribeRequest )
            : base( sub )
        {
            // The state starts as a bare response and is set to 100 Trying, so a NOTIFY prepared
            // before any result is reported reads as still in progress.
            m_State = new SipResponse();
            StatePending = true;
            m_ReferTo = subscribeRequest.SipHeaders.ReferTo.Value;
        }

        /// <summary>
        /// Gets and returns whether state pending
        /// (i.e. We got a SIP 1XX response from the call attempt)
        /// </summary>
        public bool StatePending
        {
            get
            {
                try
                {
                    // If reading the status throws, the state counts as pending, so an unparsed
                    // state is never reported as finished.
                    return m_State.Is1xx;
                }
                catch
                {
                    return true;
                }
            }
            set
            {
                if (value)
                    m_State.Status = new SipResponse.ResponseStatus(100, "Trying");
            }
        }

        /// <summary>
        /// Gets and returns whether state is Successful
        /// (i.e. We got a SIP 2XX response)
        /// </summary>
        public bool StateSuccessful
        {
            get
            {
                try
                {
                    return m_State.Is2xx;
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                if (value)
                    m_State.Status = new SipResponse.ResponseStatus(200, "OK");
            }
        }

        /// <summary>
        /// Gets and returns whether state is Failed
        /// (i.e. We got a response with a status code outside the range of 1XX and 2XX)
        /// </summary>
        public bool StateFailed
        {
            get
            {
                try
                {
                    // 603 is excluded here so that a decline is reported only through StateDenied,
                    // never as both failed and denied.
                    return m_State.IsFailure && ( m_State.StatusCode != 603 );
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                // Setting false changes nothing in any of these setters; only true overwrites the
                // state, so the last true assignment wins.
                if (value)
                    m_State.Status = new SipResponse.ResponseStatus(503, "Service Unavailable");
            }
        }

        /// <summary>
        /// Gets and returns whether state is Denied
        /// (i.e. We got a response with a status code of 603 - Declined)
        /// </summary>
        public bool StateDenied
        {
            get
            {
                try
                {
                    return m_State.StatusCode == 603;
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                if (value)
                    m_State.Status = new SipResponse.ResponseStatus(603, "Declined");
            }
        }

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
            notifyRequest.SipHeaders.ContentType.Value = "message/sipfrag";
            // The NOTIFY body is the status line of the current response, sent as a
            // message/sipfrag fragment.
            string notifyBody = m_State.ToString();
            // Encoding.Default is the machine's ANSI code page, and ProcessNotification decodes
            // with the same encoding.
            notifyRequest.Body = Encoding.Default.GetBytes(notifyBody);
        }

        /// <summary>
        /// Processes a received SIP NOTIFY request for this package.
        /// </summary>
        /// <param name="notifyRequest">The received SIP NOTIFY request</param>
        public override void ProcessNotification(SipRequest notifyRequest)
        {
            try
            {
                // The state is reset to 100 Trying before parsing, so if the body cannot be parsed
                // the exception is swallowed and the subscription stays pending rather than
                // keeping an older result.
                m_State = new SipResponse();
                StatePending = true;  // Reset to default
                m_State.Status = new SipResponse.ResponseStatus(Encoding.Default.GetString(notifyRequest.Body));
            }
            catch { }
        }

        /// <summary>
        /// Gets a complete string representation of this ReferState
        /// </summary>
        public override string ToString()
        {
            // Newlines become null characters so that the whole state prints as one line.
            return m_State.ToString().Replace('\n', '\0');
        }

        public bool IsReferingToSip
        {
            get
            {
                // The Refer-To value is parsed again on every read; this is true only when it
                // yields a valid SIP URI.
                IdentityHeader ReferTo = new IdentityHeader(m_ReferTo);
                if (ReferTo.Uri != null && ReferTo.Uri.IsValid)
                    return true;
                else
                    return false;
            }
        }
    }
}
