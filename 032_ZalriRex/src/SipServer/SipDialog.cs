/*
 * Tracks one INVITE dialog on top of SipBaseDialog: it builds dialog keys from the Call-ID and
 * tags, moves an early dialog to confirmed or terminated as responses arrive, and checks whether
 * the peer is still there. Update is fed INVITE responses and records activity time; on an early
 * failure it reports a hangup code to the core. CheckStillAlive, when called, either ends a dialog
 * idle too long with BYE or sends an in-dialog INFO built from the route set and tags that Update
 * stored. One static Monitoring instance serves every dialog for logging.
 */
#region Using Directives

using System;

using ZalriRex.ApplicationServer;
#endregion

namespace ZalriRex.SipServer
{
    public class SipDialog : SipBaseDialog
    {
        public static ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring;

        private DateTime m_LastActivity = DateTime.Now;
        private SipTransaction m_CurrentTransaction = null;

        static SipDialog()
        {
            try
            {
                // The as cast leaves Monitoring null if the application domain holds no
                // "Monitoring" entry or one of another type.
                Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as ApplicationServer.Diagnostics.IMonitoring;
            }
            catch
            {
                return;
            }
        }


        /// <summary>
        /// Set once a keep-alive check has passed its channel lookup; while it is set, further
        /// CheckStillAlive calls return at once.
        /// </summary>
        public bool m_CheckingStillAlive = false;
        public int m_PendingRetries = 0;

        public SipDialog(UACore core, SipRequest InviteRequest, SipResponse InviteResponse)
            : base(core, InviteRequest, InviteResponse)
        {
        }

        public static string GetDialogId(SipRequest InviteRequest, SipResponse InviteResponse)
        {
            try
            {
                string CallId;
                string FromTag;
                string ToTag;

                // Both branches give the Call-ID, then the other party's tag, then this side's
                // tag: for a received INVITE both tags come from the response's From and To, for a
                // sent one from the response's To and the request's From.
                if (InviteRequest.IsReceived)
                {
                    CallId = InviteRequest.SipHeaders.CallID.ToString();
                    ToTag = InviteResponse.SipHeaders.To.Parameters.Tag;
                    FromTag = InviteResponse.SipHeaders.From.Parameters.Tag;
                }
                else
                {
                    CallId = InviteRequest.SipHeaders.CallID.ToString();
                    ToTag = InviteRequest.SipHeaders.From.Parameters.Tag;
                    FromTag = InviteResponse.SipHeaders.To.Parameters.Tag;
                }

                return CallId + FromTag + ToTag;
            }
            catch
            {
                // Any missing header or tag raises an exception here, which turns into a null key.
                return null;
            }
        }

        public static string GetDialogId(SipMessage message)
        {
            // Only a message with a To tag can belong to a dialog; the key is Call-ID, From tag,
            // To tag, which matches the order above for requests received from the peer.
            if (message.SipHeaders.To.Parameters.Tag != null)
                return message.SipHeaders.CallID.ToString() + message.SipHeaders.From.Parameters.Tag + message.SipHeaders.To.Parameters.Tag;
            else
                return null;
        }

        public void Update(SipResponse InviteResponse)
        {
            // Every response counts as activity, even when nothing else changes; CheckStillAlive
            // measures idle time from this value.
            LastRealActivity = DateTime.Now;

            if ((m_Early) && (InviteResponse.Is2xx))
            {
                m_Early = false;

                // Remote target, tag, URI and route set are taken only from responses received
                // from the peer; the route set is the Record-Route list in reverse order, or null
                // when there is none.
                if (InviteResponse.IsReceived)
                {
                    if (InviteResponse.SipHeaders.Contact.Count > 0)
                        m_RemoteTarget = InviteResponse.SipHeaders.Contact[0].Uri;

                    m_RemoteTag = InviteResponse.SipHeaders.To.Parameters.Tag;
                    m_RemoteUri = InviteResponse.SipHeaders.To.Uri;
                    if ((InviteResponse.SipHeaders.RecordRoute != null) && (InviteResponse.SipHeaders.RecordRoute.Count > 0))
                    {
                        m_RouteSet = InviteResponse.SipHeaders.RecordRoute;
                        m_RouteSet.Reverse();
                    }
                    else
                    {
                        m_RouteSet = null;
                    }
                }
            }
            else if ((m_Early) && (InviteResponse.Is1xx))
            {
                // A 100 stops here; other provisional responses also change nothing, so the dialog
                // stays early.
                if(InviteResponse.Status.Code == 100)
                    return;
            }
            else if ((m_Early) && (InviteResponse.IsFailure))
            {
                int hangupCode= InviteResponse.StatusCode;
                string hangupCause = null;
                try
                {
                    if (!string.IsNullOrEmpty(m_Core.Settings.HangupCauseCodeHeader))
                    {
                        if (InviteResponse.SipHeaders != null && InviteResponse.SipHeaders.Others[m_Core.Settings.HangupCauseCodeHeader] != null)
                            hangupCause = InviteResponse.SipHeaders.Others[m_Core.Settings.HangupCauseCodeHeader].Value;
                        if (!string.IsNullOrEmpty(hangupCause))
                        {
                            // The cause header value is folded into the code: status 486 with a
                            // cause of 16 gives 486 + 1000000 + 16000 = 1016486. If the value is
                            // not an integer, int.Parse throws before the addition and the plain
                            // status code is kept.
                            hangupCode += 1000000 + int.Parse(hangupCause) * 1000;
                        }
                        else
                        {
                            if (m_Core.Settings.TraceMissingHangupCauseCodeHeader)
                            {
                                if (InviteResponse.SipHeaders != null)
                                {
                                    SipDialog.Monitoring.Log(string.Format("Could not find {0} in {1}", m_Core.Settings.HangupCauseCodeHeader, InviteResponse.SipHeaders.ToHttpHeaders().ToUriString()), "SipDialog");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // fall back to just the status code and log exception
                    SipDialog.Monitoring.Log(ex.ToString(), "SipDialog");
                }
                // The core is told of the termination even when the cause lookup failed.
                m_Core.DialogTerminated(this, hangupCode);
            }
        }

        public SipTransaction CurrentTransaction
        {
            get
            {
                return m_CurrentTransaction;
            }
            set
            {
                m_CurrentTransaction = value;
            }
        }

        public DateTime LastActivity
        {
            get
            {
                return m_LastActivity;
            }
            set
            {
                m_LastActivity = value;
            }
        }

        public bool MatchReceivedInvite(SipMessage InviteRequest)
        {
            // A re-INVITE matches when its To tag is the local tag, its From tag is the remote tag
            // and its CSeq is not below the last remote sequence number; string == compares values
            // here.
            if ((InviteRequest.SipHeaders.To.Parameters.Tag == m_LocalTag) &&
                (InviteRequest.SipHeaders.From.Parameters.Tag == m_RemoteTag) &&
                (InviteRequest.SipHeaders.CSeq.Sequence >= m_RemoteSeq))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void CheckStillAlive()
        {
            if (m_CheckingStillAlive)
                return;

            ZalriRex.ApplicationServer.Configuration.ChannelSettings Channel = m_Core.Settings.GetChannel(m_ChannelKey);
            if (Channel == null)
            {
                Monitoring.Log("Could not retrieve channel settings and url settings while sending OPTIONS", "SipDialog", ApplicationServer.Diagnostics.MonitoringLevel.Warning);
                return;
            }

            // The flag is raised before the idle check, so a dialog that gets a BYE here is not
            // checked again.
            m_CheckingStillAlive = true;


            double DialogLifeTime;
            // Idle time is counted in minutes since the last response seen by Update; above the
            // configured maximum the dialog is ended with BYE and no INFO is sent.
            if ((DialogLifeTime = DateTime.Now.Subtract(LastRealActivity).TotalMinutes) > m_Core.Settings.MaxInactiveDialogDuration)
            {
                Monitoring.Log(string.Format("Sending bye to end dialog {0} lasting for {1} minutes", Key, DialogLifeTime), "SipDialog", ApplicationServer.Diagnostics.MonitoringLevel.Warning);
                SendBye();
                return;
            }

            // A negative local sequence means none has been used yet, so a random start in [1,
            // int.MaxValue) is picked; otherwise the next number is used.
            if (m_LocalSeq < 0)
            {
                Random SeqGenerator = new Random();
                m_LocalSeq = SeqGenerator.Next(1, int.MaxValue);
            }
            else
            {
                m_LocalSeq++;
            }



            SipRequest Request = new SipRequest(m_Core.Settings);
            // With no route set the INFO goes straight to the remote target. If the first route
            // carries lr, the request-URI stays the remote target and every route becomes a Route
            // header; otherwise the first route becomes the request-URI and the remote target is
            // added after the remaining routes.
            if ((m_RouteSet == null) || (m_RouteSet.Count == 0))
            {
                Request.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.INFO, m_RemoteTarget);
            }
            else if ((m_RouteSet[0].Uri.Parameters != null) && (m_RouteSet[0].Uri.Parameters.Lr))
            {
                Request.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.INFO, m_RemoteTarget);
                for (int i = 0; i < m_RouteSet.Count; i++)
                    Request.SipHeaders.Route.Add(m_RouteSet[i]);
            }
            else
            {
                Request.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.INFO, m_RouteSet[0].Uri);
                for (int i = 1; i < m_RouteSet.Count; i++)
                    Request.SipHeaders.Route.Add(m_RouteSet[i]);
                Request.SipHeaders.Route.Add(m_RemoteTarget);
            }
            Request.SipHeaders.CallID.Value = m_CallID;
            Request.SipHeaders.To = new ToHeader(m_RemoteUri);
            if (m_RemoteTag != null)
                Request.SipHeaders.To.Parameters.Tag = m_RemoteTag;
            Request.SipHeaders.From = new FromHeader(m_LocalUri);
            if (m_LocalTag != null)
                Request.SipHeaders.From.Parameters.Tag = m_LocalTag;
            Request.SipHeaders.CSeq = new CSeqHeader(m_LocalSeq, SipRequest.Method.INFO);
            Request.SipHeaders.MaxForwards.Value = "70";

            // The Contact port is the channel's private one when IgnorePublic is set, and its
            // public one otherwise.
            if (m_Core.Settings.IgnorePublic)
                Request.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, Channel.Key, null, m_Core.Settings.FredOutgoingHostName, Channel.PrivatePort)));
            else
                Request.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, Channel.Key, null, m_Core.Settings.FredOutgoingHostName, Channel.PublicPort)));
            Request.SipHeaders.Via.Insert(0, new ViaHeader());
            Request.SipHeaders.Via[0].Protocol = m_InitialProtocol;
            // Each request gets a fresh branch that starts with the z9hG4bK prefix SIP uses to
            // mark unique branch IDs.
            Request.SipHeaders.Via[0].Parameters.Branch = "z9hG4bK" + Guid.NewGuid().ToString("N") + "-" + m_Core.Settings.FredOutgoingHostName;

            Request.Dialog = this;
            Request.SendParams = new SipRequest.SendingParam(m_ChannelKey);

            m_Core.Process(Request);

        }

        public bool OwnCallId
        {
            get { return m_CallIdOwned; }
        }

        public int PendingRetries
        {
            get { return m_PendingRetries; }
            set { m_PendingRetries = value; }
        }
    }
}
