/*
 * Runs the client side of SIP transactions. The base class attaches each incoming message to its
 * transaction under a per-transaction lock and passes it to the core's ProcessClientTransaction.
 * The INVITE subclass runs a Calling, Proceeding, Completed, Terminated state machine. Every state
 * change goes through the TransactionState setter, which schedules timers A and D and fires the
 * completed and terminated notifications on the core. The A, B and D timer callbacks act only when
 * the state they expect still holds, so a timer that fires late does nothing. Flags make each
 * notification fire at most once.
 */
using System;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Collections;
using UACore = ZalriRex.SipServer.UACore;

namespace ZalriRex.SipServer
{
    #region public abstract class SipClientTransaction : SipTransaction
    /// <summary>
    /// Client side transaction handling a request from a requestor until it gets a final response
    /// </summary>
    public abstract class SipClientTransaction : SipTransaction
    {
        /// <summary>
        /// The Id joins the top Via branch with the CSeq method, the same pair that Match compares.
        /// An INVITE and a CANCEL that share a branch therefore get different Ids.
        /// </summary>
        public SipClientTransaction(SipRequest initialrequest, UACore core)
            : base(initialrequest, core)
        {
            m_Id = initialrequest.SipHeaders.Via[0].Parameters.Branch + initialrequest.SipHeaders.CSeq.Verb;
        }

        /// <summary>
        /// Set by Abort. Subclasses may check it to ignore late events.
        /// </summary>
        protected bool m_Aborted = false;

        /// <summary>
        /// The most recent response passed to ProcessResponse. SendAck and the completed and
        /// terminated notifications read it.
        /// </summary>
        protected SipResponse m_LastReceived = null;
        public SipResponse LastReceived
        {
            get
            {
                return m_LastReceived;
            }
        }

        public string m_Id = null;

        /// <summary>
        /// Handles responses to method sent
        /// </summary>
        public virtual void ProcessResponse(SipResponse response)
        {
            // Empty in base class
        }
        public virtual void ProcessRequest(SipRequest request)
        {
            // Empty in base class
        }
        public override void Process(SipResponse response)
        {
            // Lock and Unlock take the same token, so the lock taken here is the one released in
            // finally even if the core throws.
            UACore.Lock(this, "A916A09F-EFE4-49CA-A9B5-445CF8BF9F5B", "ZalriRex.SipServer.SipClientTransaction");
            try
            {
                // The response is tagged with this transaction before the core sees it, so the
                // core can find its way back without a second lookup.
                response.Transaction = this;
                m_Core.ProcessClientTransaction(response);
            }
            finally
            {
                UACore.Unlock(this, "A916A09F-EFE4-49CA-A9B5-445CF8BF9F5B");
            }
        }
        public override void Process(SipRequest request)
        {
            UACore.Lock(this, "23CD0990-AF5C-459D-AE39-F42B8C3189B1", "ZalriRex.SipServer.SipClientTransaction");
            try
            {
                request.Transaction = this;
                m_Core.ProcessClientTransaction(request);
            }
            finally
            {
                UACore.Unlock(this, "23CD0990-AF5C-459D-AE39-F42B8C3189B1");
            }
        }
        public bool Aborted
        {
            get
            {
                return m_Aborted;
            }
        }

        #region Public methods

        public bool Match(SipResponse response)
        {
            // Only the top Via is compared. A response matches when its branch and CSeq method
            // both equal those of the request that started the transaction.
            return response.SipHeaders.Via[0].Parameters.Branch == m_InitialRequest.SipHeaders.Via[0].Parameters.Branch &&
                response.SipHeaders.CSeq.Verb == m_InitialRequest.SipHeaders.CSeq.Verb;
        }
        public virtual void Abort()
        {
            m_Aborted = true;
        }
        public virtual bool MatchInvite(SipRequest inviteRequest)
        {
            return false;
        }

        public virtual bool MatchCancel(SipRequest cancelRequest)
        {
            return false;
        }
        #endregion
    }
    #endregion
    #region public class SipClientInviteTransaction : SipClientTransaction
    /// <summary>
    /// Client side transaction, specific for INVITE methods. It saves and keeps an up to date Contact Control Transaction Id (CTID) for calls
    /// </summary>
    public class SipClientInviteTransaction : SipClientTransaction
    {
        public SipClientInviteTransaction(SipRequest initialrequest, UACore core)
            : base(initialrequest, core)
        {
            // Timer A starts at T1. Every later retransmission doubles it in the TransactionState
            // setter.
            m_TimerALastIncrement = m_Core.Settings.T1;
            // On a reliable transport the transport itself delivers the request, so timer A is
            // never armed and nothing is retransmitted.
            if (!ReliableTransport)
                m_Core.m_AsyncClientInviteTransactionTimer.Add(null, null, m_TimerALastIncrement, new AsyncExecutionTimeoutDelegate(AEllapsed));
            // Timer B is armed on every transport. If T1 is 500, it fires after 32000, while A
            // fires after 500, 1000, 2000 and so on.
            m_Core.m_AsyncClientInviteTransactionTimer.Add(null, null, 64 * m_Core.Settings.T1, new AsyncExecutionTimeoutDelegate(BEllapsed));
        }

        private int m_TimerALastIncrement;
        private bool m_RingingSignaled = false;
        private bool m_ProgressSignaled = false;
        protected ClientInviteTransactionState m_TransactionState = ClientInviteTransactionState.Calling;
        protected ClientInviteTransactionState TransactionState
        {
            get
            {
                return m_TransactionState;
            }
            set
            {
                // The side effects run before the field changes, so callbacks made from inside the
                // switch still see the previous state.
                switch (value)
                {
                    // Setting Calling again, which AEllapsed does after each retransmit, doubles
                    // the interval and re-arms A. For example, with T1 of 500 the intervals are
                    // 500, 1000, then 2000.
                    case ClientInviteTransactionState.Calling:
                        ////////////////////////////////////////////////////////////
                        // Start Timer A at m_TimerALastIncrement * 2
                        ////////////////////////////////////////////////////////////
                        m_TimerALastIncrement *= 2;
                        if (!ReliableTransport)
                            m_Core.m_AsyncClientInviteTransactionTimer.Add(null, null, m_TimerALastIncrement, new AsyncExecutionTimeoutDelegate(AEllapsed));
                        break;
                    // Timer D is armed each time Completed is set, including on a repeated final
                    // response. TransactionCompleted itself reports to the core only once.
                    case ClientInviteTransactionState.Completed:
                        ////////////////////////////////////////////////////////////
                        // Start Timer D
                        ////////////////////////////////////////////////////////////
                        if (ReliableTransport)
                            m_Core.m_AsyncClientInviteTransactionTimer.Add(null, null, 0, new AsyncExecutionTimeoutDelegate(DEllapsed));
                        else
                            m_Core.m_AsyncClientInviteTransactionTimer.Add(null, null, m_Core.Settings.TimerDValue, new AsyncExecutionTimeoutDelegate(DEllapsed));
                        // Tells the core about the final response before the state field changes.
                        TransactionCompleted(m_LastReceived);
                        break;
                    case ClientInviteTransactionState.Proceeding:
                        break;
                    case ClientInviteTransactionState.Terminated:
                        // TransactionTerminated also signals completion first if that has not
                        // happened yet.
                        TransactionTerminated(m_LastReceived);
                        break;
                }

                m_TransactionState = value;
            }
        }

        #region Protected overrides methods
        /// <summary>
        /// Handles responses to method sent for this transaction
        /// </summary>
        public override void ProcessResponse(SipResponse response)
        {
            try
            {
                m_LastReceived = response;
                // Provisional responses, 100 to 199.
                if (m_LastReceived.StatusCode >= 100 && m_LastReceived.StatusCode < 200)
                {
                    // A plain 100 creates no dialog and does not signal ringing. 180 signals
                    // ringing, and 183 signals session progress.
                    if (m_LastReceived.StatusCode > 100)
                    {
                        SipDialog d;
                        d = m_Core.GetDialog(m_InitialRequest, m_LastReceived);
                        if (d == null)
                        {
                            d = m_Core.CreateDialog(m_InitialRequest, m_LastReceived);
                        }
                        Ringing(d, m_LastReceived.StatusCode == 183);
                    }
                    // Leaving Calling stops retransmissions, because AEllapsed only resends while
                    // the state is Calling. Proceeding to Proceeding is a no-op in the setter.
                    if (TransactionState == ClientInviteTransactionState.Calling)
                    {
                        TransactionState = ClientInviteTransactionState.Proceeding;
                    }
                    else if (m_TransactionState == ClientInviteTransactionState.Proceeding)
                    {
                        TransactionState = ClientInviteTransactionState.Proceeding;
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Received {0} while state is {1}", m_LastReceived.StatusCode, m_TransactionState), MonitoringLevel.Warning);
                    }
                }
                else if (m_LastReceived.StatusCode >= 200 && m_LastReceived.StatusCode < 300)
                {
                    SipDialog d;
                    d = m_Core.GetDialog(m_InitialRequest, m_LastReceived);
                    if (d != null)
                    {
                        d.Update(m_LastReceived);
                    }
                    else
                    {
                        m_Core.CreateDialog(m_InitialRequest, m_LastReceived);
                    }
                    TransactionState = ClientInviteTransactionState.Terminated;
                }
                else if (m_LastReceived.StatusCode >= 300)
                {
                    SipDialog d;
                    d = m_Core.GetDialog(m_InitialRequest, m_LastReceived);
                    if (d != null)
                    {
                        d.Update(m_LastReceived);
                    }
                    // The ACK goes out on every 3xx to 6xx response, including retransmissions
                    // that arrive while Completed, so a peer that missed the first ACK gets
                    // another.
                    SendAck();
                    if (TransactionState == ClientInviteTransactionState.Calling)
                    {
                        TransactionState = ClientInviteTransactionState.Completed;
                    }
                    else if (m_TransactionState == ClientInviteTransactionState.Proceeding)
                    {
                        TransactionState = ClientInviteTransactionState.Completed;
                    }
                    else if (m_TransactionState == ClientInviteTransactionState.Completed)
                    {
                        TransactionState = ClientInviteTransactionState.Completed;
                    }
                }
            }
            catch (Exception rE)
            {
                Monitoring.Log(rE.ToString(), "Transactions");
            }
            finally
            {
            }

        }
        public override void ProcessRequest(SipRequest request)
        {
            try
            {
                // The request is sent first. Handlers are told the transaction started only after
                // the transport call returns without throwing.
                m_Core.Transport.Process(request);
                // Inform Handlers of a new transaction (based on processed transaction)
                TransactionStarted();
            }
            catch (Exception rE)
            {
                Monitoring.Log(rE.ToString(), "Transactions");
            }
            finally
            {
            }
        }
        public override void TransportError()
        {
            UACore.Lock(this, "60855A0A-8B7E-4177-B042-CFDEE9304EBF", "ZalriRex.SipServer.SipClientInviteTransaction");
            try
            {
                // A transport failure ends the transaction straight away, whatever state it is in.
                TransactionState = ClientInviteTransactionState.Terminated;
            }
            finally
            {
                UACore.Unlock(this, "60855A0A-8B7E-4177-B042-CFDEE9304EBF");
            }
        }
        #endregion
        #region Private methods
        /// <summary>
        /// Builds the ACK for a failure response. Request-URI, Call-ID, From, Via, Route and send
        /// parameters come from the INVITE. To is taken from the response so that it carries the
        /// peer's tag.
        /// </summary>
        private void SendAck()
        {
            SipRequest RequestToSend = new SipRequest(m_Core.Settings);
            RequestToSend.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.ACK, m_InitialRequest.RequestLine.URI);
            RequestToSend.SipHeaders.CallID = m_InitialRequest.SipHeaders.CallID;
            RequestToSend.SipHeaders.From = m_InitialRequest.SipHeaders.From;
            RequestToSend.SipHeaders.To = m_LastReceived.SipHeaders.To;
            RequestToSend.SipHeaders.Via = m_InitialRequest.SipHeaders.Via;

            // The ACK reuses the INVITE's CSeq number, read back from the response, but uses ACK
            // as its method.
            RequestToSend.SipHeaders.CSeq = new CSeqHeader(m_LastReceived.SipHeaders.CSeq.Sequence, SipRequest.Method.ACK);
            RequestToSend.SipHeaders.Route = m_InitialRequest.SipHeaders.Route;
            RequestToSend.SendParams = m_InitialRequest.SendParams;
            m_Core.Transport.Process(RequestToSend);
        }
        /// <summary>
        /// Ringing and session progress each have their own flag. A 180 followed by a 183 reports
        /// both, but a repeated 180 is reported only once.
        /// </summary>
        private void Ringing(SipDialog dialog, bool isSessionProgress)
        {
            UACore.Lock(this, "A0B2CCF6-101F-4E8D-92E0-31F07B1A4A60", "ZalriRex.SipServer.SipClientInviteTransaction");
            try
            {
                if (isSessionProgress)
                {
                    if (!m_ProgressSignaled)
                    {
                        m_Core.ClientTransactionRinging(dialog, isSessionProgress);
                        m_ProgressSignaled = true;
                    }
                }
                else
                {
                    if (!m_RingingSignaled)
                    {
                        m_Core.ClientTransactionRinging(dialog, isSessionProgress);
                        m_RingingSignaled = true;
                    }
                }
            }
            finally
            {
                UACore.Unlock(this, "A0B2CCF6-101F-4E8D-92E0-31F07B1A4A60");
            }
        }

        /// <summary>
        /// Uses its own sync object instead of this, so the one-time started signal is serialized
        /// separately from the transaction lock.
        /// </summary>
        protected void TransactionStarted()
        {
            UACore.Lock(m_StartedSyncObject, "DF104EF9-63B3-4530-A597-466F96E6F42F", "ZalriRex.SipServer.SipClientInviteTransaction.m_StartedSyncObject");
            try
            {
                if (!m_StartedSignaled)
                {
                    m_Core.TransactionStarted(this);
                    m_StartedSignaled = true;
                }
            }
            finally
            {
                UACore.Unlock(m_StartedSyncObject, "DF104EF9-63B3-4530-A597-466F96E6F42F");
            }
        }
        #endregion
        #region Transaction overrides
        protected override void TransactionCompleted(SipResponse result)
        {
            // Marks that completion was reached even if it was already reported.
            // TransactionTerminated uses this flag to avoid signaling twice.
            m_CompletedActivated = true;
            if (!m_CompletedSignaled)
                m_Core.TransactionCompleted(this, result);
            m_CompletedSignaled = true;
        }
        /// <summary>
        /// Guarantees the core always sees completion before termination.
        /// </summary>
        protected override void TransactionTerminated(SipResponse result)
        {
            if (!m_CompletedActivated)
                TransactionCompleted(result);

            if (!m_TerminatedSignaled)
            {
                m_Core.TransactionTerminated(this, result);
                // Both the core's counter and the server-wide counter drop exactly once per
                // transaction, because m_TerminatedSignaled guards them.
                m_Core.ActiveTransactionCounter.Decrement();
                SipServer.ActiveTransactionCounter.Decrement();
                m_TerminatedSignaled = true;
            }
        }
        #endregion
        #region Public overrides methods
        /// <summary>
        /// Aborting sets the flag and terminates under the lock, which fires the completed and
        /// terminated notifications if they have not been sent yet.
        /// </summary>
        public override void Abort()
        {
            UACore.Lock(this, "CFFF0721-F56A-42A9-990A-C9A6F9A81E66", "ZalriRex.SipServer.SipClientInviteTransaction");
            try
            {
                base.Abort();
                TransactionState = ClientInviteTransactionState.Terminated;
            }
            finally
            {
                UACore.Unlock(this, "CFFF0721-F56A-42A9-990A-C9A6F9A81E66");
            }
        }

        public override bool MatchCancel(SipRequest request)
        {
            // A branch starting with the magic cookie marks a request that follows RFC 3261. For
            // those, the branch plus the sent-by of the top Via is enough to match.
            if (request.SipHeaders.Via[0].Parameters.Branch != null &&
                request.SipHeaders.Via[0].Parameters.Branch.StartsWith(BranchHeaderParameter.MagicCookie))
            {
                return request.SipHeaders.Via[0].Parameters.Branch == m_InitialRequest.SipHeaders.Via[0].Parameters.Branch &&
                        request.SipHeaders.Via[0].SentBy == m_InitialRequest.SipHeaders.Via[0].SentBy;
            }
            // Fallback for branches without the cookie. It compares Request-URI, From tag,
            // Call-ID, CSeq number and the full top Via text. Only the CSeq number is compared,
            // since a CANCEL carries the INVITE's number with its own method.
            return request.RequestLine.URI.CompareTo(m_InitialRequest.RequestLine.URI) == 0 &&
                request.SipHeaders.From.Parameters.Tag == m_InitialRequest.SipHeaders.From.Parameters.Tag &&
                (request.SipHeaders.CallID == m_InitialRequest.SipHeaders.CallID) &&
                request.SipHeaders.CSeq.Sequence == m_InitialRequest.SipHeaders.CSeq.Sequence &&
                request.SipHeaders.Via[0].ToString() == m_InitialRequest.SipHeaders.Via[0].ToString();

        }
        #endregion
        #region Timer callbacks
        public void AEllapsed(object state)
        {
            UACore.Lock(this, "832DF84B-6497-4676-9B2F-6FC6BBAE90B5", "ZalriRex.SipServer.SipClientInviteTransaction");
            try
            {
                // Once a provisional or final response has moved the state on, the timer does
                // nothing and the chain of retransmissions stops.
                if (m_TransactionState == ClientInviteTransactionState.Calling)
                {
                    m_Core.Transport.Process(m_InitialRequest);
                    TransactionState = ClientInviteTransactionState.Calling;
                }
            }
            finally
            {
                UACore.Unlock(this, "832DF84B-6497-4676-9B2F-6FC6BBAE90B5");
            }
        }
        public void BEllapsed(object state)
        {
            UACore.Lock(this, "1EFB6184-B033-49D7-80C8-6DA28C7D7AC1", "ZalriRex.SipServer.SipClientInviteTransaction");
            try
            {
                // Timer B only times out a transaction still in Calling. One in Proceeding stays
                // open until a final response, a transport error or Abort.
                if (m_TransactionState == ClientInviteTransactionState.Calling)
                {
                    TransactionState = ClientInviteTransactionState.Terminated;
                    Monitoring.Log(
                        string.Format("Invite client transaction ({0}) timed out", m_Id != null ? m_Id : string.Empty),
                        MonitoringLevel.Warning);
                }
            }
            finally
            {
                UACore.Unlock(this, "1EFB6184-B033-49D7-80C8-6DA28C7D7AC1");
            }
        }
        public void DEllapsed(object state)
        {
            UACore.Lock(this, "46E91A6A-63B8-424D-97D3-C28603B0CEE5", "ZalriRex.SipServer.SipClientInviteTransaction");
            try
            {
                // Timer D moves a Completed transaction to Terminated. Its delay is zero on a
                // reliable transport, so termination follows almost at once.
                if (m_TransactionState == ClientInviteTransactionState.Completed)
                    TransactionState = ClientInviteTransactionState.Terminated;
            }
            finally
            {
                UACore.Unlock(this, "46E91A6A-63B8-424D-97D3-C28603B0CEE5");
            }
        }
        #endregion
        #region Overriden Properties
        public override string StateDescription
        {
            // Reports the name of the current INVITE state.
            get { return TransactionState.ToString(); }
        }
        #endregion
    }
    #endregion
} /* ZalriRex.SipServer */
