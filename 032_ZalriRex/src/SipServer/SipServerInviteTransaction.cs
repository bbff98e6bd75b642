namespace ZalriRex.SipServer {
    using System;
    using System.Runtime;
    using System.Threading;
    using ZalriRex.ApplicationServer;
    using ZalriRex.ApplicationServer.Diagnostics;
    using ZalriRex.Tools.Collections;

    // summary:
    //		Server side invite transaction

    // parameters:
    //		request         request to be handled in this transaction
    //		core            associated core
    public class SipServerInviteTransaction : SipServerTransaction {
        /// <summary>
        /// Timer G's first interval is T1; each scheduling in the Completed setter then doubles it.
        /// </summary>
        public SipServerInviteTransaction(SipRequest initialrequest, UACore core) : base(initialrequest, core) {
            m_TimerGLastIncrement = m_Core.Settings.T1;
        }

        /// <summary>
        /// A new transaction starts in Proceeding through the field initializer, so no setter side
        /// effects run for the initial state.
        /// </summary>
        protected ServerInviteTransactionState m_TransactionState = ServerInviteTransactionState.Proceeding;
        // timer timers
        private int m_TimerGLastIncrement;
        /// <summary>
        /// Set once the core has been told of a non-183 provisional response; the next field does
        /// the same for 183.
        /// </summary>
        private bool m_RingingSignaled = false;
        private bool m_ProgressingSignaled = false;
        /// <summary>
        /// The switch runs while m_TransactionState still holds the old state, so a case can tell a
        /// first entry from a re-entry. The new value is stored only after the side effects, so an
        /// exception in them leaves the state unchanged.
        /// </summary>
        protected ServerInviteTransactionState TransactionState {
            get {
                return m_TransactionState;
            }
            set {
                switch (value) {
                    case ServerInviteTransactionState.Proceeding: {
                            break;
                        }
                    // Completed is entered again by every Timer G firing, so each entry
                    // schedules the next resend on unreliable
                    // transport, then doubles the interval up to T2. Example: T1=500 and T2=4000
                    // give 500, 1000, 2000, 4000, 4000.
                    case ServerInviteTransactionState.Completed: {
                            if (!ReliableTransport)
                                m_Core.m_AsyncServerInviteTransactionTimer.Add(null, null, m_TimerGLastIncrement, new AsyncExecutionTimeoutDelegate(GEllapsed));
                            m_TimerGLastIncrement *= 2;
                            if (m_TimerGLastIncrement > m_Core.Settings.T2)
                                m_TimerGLastIncrement = m_Core.Settings.T2;
                            // Timer H is scheduled only on the first entry into Completed, because
                            // the field still holds the previous state at this point; re-entries
                            // from GEllapsed skip it. Example: T1=500 schedules H after 32000.
                            if (m_TransactionState != ServerInviteTransactionState.Completed)
                                m_Core.m_AsyncServerInviteTransactionTimer.Add(null, null, 64 * m_Core.Settings.T1, new AsyncExecutionTimeoutDelegate(HEllapsed));
                            // Called on every entry, but TransactionCompleted reports to the core
                            // only the first time.
                            TransactionCompleted(m_Response);
                            break;
                        }
                    case ServerInviteTransactionState.Confirmed: {
                            if (ReliableTransport)
                                m_Core.m_AsyncServerInviteTransactionTimer.Add(null, null, 0, new AsyncExecutionTimeoutDelegate(IEllapsed));
                            else
                                m_Core.m_AsyncServerInviteTransactionTimer.Add(null, null, m_Core.Settings.T4, new AsyncExecutionTimeoutDelegate(IEllapsed));
                            break;
                        }
                    // After a 2xx the transaction waits 64*T1 in Accepted. During that wait
                    // further 2xx responses from the core are resent, and retransmitted INVITEs
                    // are ignored without a warning.
                    case ServerInviteTransactionState.Accepted: {
                            m_Core.m_AsyncServerInviteTransactionTimer.Add(null, null, 64 * m_Core.Settings.T1, new AsyncExecutionTimeoutDelegate(LEllapsed));
                            TransactionCompleted(m_Response);
                            break;
                        }
                    case ServerInviteTransactionState.Terminated: {
                            // TransactionTerminated also reports completion first if that has not
                            // happened yet.
                            TransactionTerminated(m_Response);
                            break;
                        }
                }
                m_TransactionState = value;
            }
        }

        // summary:
        //		Process a request in this transaction

        // parameters:
        //		request         request to be handled in this transaction
        public override void ProcessRequest(SipRequest request) {
            try {
                m_LastReceived = request;
                // Until the core answers, a 100 Trying built from the initial request is kept, so
                // a retransmitted INVITE still gets a reply.
                if (m_Response == null) {
                    m_Response = new SipResponse(m_InitialRequest, new SipResponse.ResponseStatus(100, "Trying"));
                    m_Response.Transaction = this;
                }
                switch (m_LastReceived.Verb) {
                    case "INVITE":
                        // retransmission of request
                        if (TransactionState == ServerInviteTransactionState.Proceeding) {
                            // Re-assigning Proceeding has no side effects; the current provisional
                            // response is sent again.
                            TransactionState = ServerInviteTransactionState.Proceeding;
                            m_Core.Transport.Process(m_Response);
                        }
                        else if (TransactionState == ServerInviteTransactionState.Completed) {
                            // The state stays Completed without scheduling another Timer G; the
                            // last response is resent.
                            m_TransactionState = ServerInviteTransactionState.Completed;
                            m_Core.Transport.Process(m_Response);
                        }
                        else if (TransactionState != ServerInviteTransactionState.Accepted)
                            Monitoring.Log("Incompatible transaction state in SipServerInviteTransaction!", MonitoringLevel.Warning);
                        break;
                    case "ACK":
                        // last response was not 2xx
                        if (TransactionState == ServerInviteTransactionState.Completed) {
                            // An ACK for a non-2xx final response moves to Confirmed, which
                            // schedules Timer I. Further ACKs in Confirmed are absorbed silently,
                            // and an ACK in any other state is logged.
                            TransactionState = ServerInviteTransactionState.Confirmed;
                        }
                        else if (TransactionState != ServerInviteTransactionState.Confirmed)
                            Monitoring.Log(string.Format("Incompatible transaction state in SipServerInviteTransaction! ({0}, Callid: {1}, Cseq:{2})", TransactionState, m_InitialRequest.SipHeaders.CallID.ToString(), m_InitialRequest.SipHeaders.CSeq.ToString()), MonitoringLevel.Warning);
                        break;
                    default:
                        break;
                }
                // Reached after every request, but the core hears of the start only once.
                TransactionStarted();
            }
            catch (Exception e) {
                // Exceptions are logged under "Transactions" and not rethrown, so callers never
                // see a failure.
                Monitoring.Log(e.ToString(), "Transactions");
            }
            finally {
            }
        }

        // summary:
        //		Process a response in this transaction

        // parameters:
        //		response        response to be handled in this transaction
        public override void ProcessResponse(SipResponse response) {
            try {
                if (response.Is1xx) {
                    // informational
                    if (TransactionState == ServerInviteTransactionState.Proceeding) {
                        m_Response = response;
                        // Only provisional codes above 100 touch dialogs. For example, 180 gets or
                        // creates the dialog and signals ringing, and 183 signals session
                        // progress, while 100 is only stored and sent.
                        if (response.Status.Code > 100) {
                            SipDialog d = m_Core.GetDialog(m_InitialRequest, m_Response);
                            if (d == null)
                                d = m_Core.CreateDialog(m_InitialRequest, m_Response);
                            Ringing(d, response.Status.Code == 183);
                        }
                        // Re-asserting Proceeding has no side effects; the response is then sent
                        // through the transport.
                        TransactionState = ServerInviteTransactionState.Proceeding;
                        m_Core.Transport.Process(m_Response);
                    }
                    else
                        Monitoring.Log(string.Format("Invalid transaction state(1xx)(current:{0}, should be {1})", TransactionState, ServerInviteTransactionState.Proceeding), MonitoringLevel.Warning);
                }
                else if (response.Is2xx) {
                    // targeted to one core, multiple cores generate multiple 200 responses
                    // 2xx
                    if (TransactionState == ServerInviteTransactionState.Proceeding) {
                        m_Response = response;
                        // A 2xx updates an existing dialog or creates one, so the dialog exists
                        // before the response is sent.
                        SipDialog d = m_Core.GetDialog(m_InitialRequest, m_Response);
                        if (d != null)
                            d.Update(m_Response);
                        else {
                            m_Core.CreateDialog(m_InitialRequest, m_Response);
                        }
                        // Entering Accepted schedules Timer L and reports completion before the
                        // 2xx is sent.
                        TransactionState = ServerInviteTransactionState.Accepted;
                        m_Core.Transport.Process(m_Response);
                    }
                    else if (TransactionState == ServerInviteTransactionState.Accepted) {
                        m_Response = response; // resend accept response (in case we changed some headers)
                        m_Core.Transport.Process(m_Response);
                    }
                    else
                        Monitoring.Log(string.Format("Invalid transaction state(2xx)(current:{0}, should be {1})", TransactionState, ServerInviteTransactionState.Proceeding), MonitoringLevel.Warning);
                }
                else {
                    // Any other final response is handled only in Proceeding; it updates an
                    // existing dialog but never creates one.
                    if (TransactionState == ServerInviteTransactionState.Proceeding) {
                        m_Response = response;
                        // update dialog (3261 validates this with a pointer to a proceeding transaction error codes)
                        SipDialog d = m_Core.GetDialog(m_InitialRequest, m_Response);
                        if (d != null)
                            d.Update(m_Response);
                        // Entering Completed from Proceeding schedules Timer G (unreliable
                        // transport only) and Timer H before the response is sent.
                        TransactionState = ServerInviteTransactionState.Completed;
                        m_Core.Transport.Process(m_Response);
                    }
                    else {
                        Monitoring.Log(string.Format("Invalid transaction state(current:{0}, should be {1}) in {2} while processing {3}", TransactionState, ServerInviteTransactionState.Proceeding, m_InitialRequest.SipHeaders.CallID.ToString(), response.Status.Rawstatus), MonitoringLevel.Warning);
                    }
                }
            }
            catch (Exception e) {
                Monitoring.Log(e.ToString(), "Transactions");
            }
            finally {
            }
        }
        // summary:
        //		Abort the transaction because of transport error
        public override void TransportError() {
            // Moving to Terminated reports completion if needed and then termination, all under
            // the transaction lock.
            UACore.Lock(this, "AB7E4F7F-52F1-4900-B1D7-5111B4C90AE6", "ZalriRex.SipServer.SipServerInviteTransaction");
            try {
                TransactionState = ServerInviteTransactionState.Terminated;
            }
            finally {
                UACore.Unlock(this, "AB7E4F7F-52F1-4900-B1D7-5111B4C90AE6");
            }
        }
        /// <summary>
        /// Runs under the transaction lock, so the flag checks and the core notifications cannot
        /// interleave across threads.
        /// </summary>
        private void Ringing(SipDialog dialog, bool isSessionProgress) {
            UACore.Lock(this, "C5A8C098-4988-4480-8617-95F1740D0D8B", "ZalriRex.SipServer.SipServerInviteTransaction");
            try {
                // Ringing and session progress are each reported to the core at most once.
                if (!isSessionProgress && !m_RingingSignaled) {
                    m_Core.ServerTransactionRinging(dialog, isSessionProgress);
                    m_RingingSignaled = true;
                }
                if (isSessionProgress && !m_ProgressingSignaled) {
                    m_Core.ServerTransactionRinging(dialog, isSessionProgress);
                    m_ProgressingSignaled = true;
                }

            }
            finally {
                UACore.Unlock(this, "C5A8C098-4988-4480-8617-95F1740D0D8B");
            }
        }

        protected void TransactionStarted() {
            // Locks m_StartedSyncObject rather than the transaction itself, so the start report is
            // serialized on its own object.
            UACore.Lock(m_StartedSyncObject, "7297C699-A976-4024-AB50-074D6DCCF900", "ZalriRex.SipServer.SipServerInviteTransaction");
            try {
                if (!m_StartedSignaled) {
                    m_Core.TransactionStarted(this);
                    m_StartedSignaled = true;
                }
            }
            finally {
                UACore.Unlock(m_StartedSyncObject, "7297C699-A976-4024-AB50-074D6DCCF900");
            }
        }

        protected override void TransactionCompleted(SipResponse result) {
            // m_CompletedActivated is set on every call, while m_CompletedSignaled limits the core
            // call to the first one.
            m_CompletedActivated = true;
            if (!m_CompletedSignaled)
                m_Core.TransactionCompleted(this, result);
            m_CompletedSignaled = true;
        }
        protected override void TransactionTerminated(SipResponse result) {
            if (!m_CompletedActivated)
                TransactionCompleted(result);
            // The core and server active-transaction counters are decremented only on the first
            // termination, so each transaction lowers them once.
            if (!m_TerminatedSignaled) {
                m_Core.TransactionTerminated(this, result);
                m_Core.ActiveTransactionCounter.Decrement();
                SipServer.ActiveTransactionCounter.Decrement();
                m_TerminatedSignaled = true;
            }
        }
        public void GEllapsed(object state) {
            UACore.Lock(this, "864D29A3-7019-477F-ABBF-C7EEFED9C106", "ZalriRex.SipServer.SipServerInviteTransaction");
            try {
                // Acts only while still Completed. It resends the final response and then
                // re-enters Completed, which schedules the next G with the doubled interval but no
                // new Timer H.
                if (m_TransactionState == ServerInviteTransactionState.Completed) {
                    m_Core.Transport.Process(m_Response);
                    TransactionState = ServerInviteTransactionState.Completed;
                }
            }
            finally {
                UACore.Unlock(this, "864D29A3-7019-477F-ABBF-C7EEFED9C106");
            }
        }
        public void HEllapsed(object state) {
            UACore.Lock(this, "8A8994A1-6CBB-403F-9802-13B465B66697", "ZalriRex.SipServer.SipServerInviteTransaction");
            try {
                // No ACK moved the transaction out of Completed within 64*T1, so it ends.
                if (m_TransactionState == ServerInviteTransactionState.Completed)
                    TransactionState = ServerInviteTransactionState.Terminated;
            }
            finally {
                UACore.Unlock(this, "8A8994A1-6CBB-403F-9802-13B465B66697");
            }
        }
        public void IEllapsed(object state) {
            UACore.Lock(this, "EE72CB87-5E5F-43A9-9736-094C4D23F3DA", "ZalriRex.SipServer.SipServerInviteTransaction");
            try {
                // The Confirmed wait is over, so the transaction ends.
                if (m_TransactionState == ServerInviteTransactionState.Confirmed)
                    TransactionState = ServerInviteTransactionState.Terminated;
            }
            finally {
                UACore.Unlock(this, "EE72CB87-5E5F-43A9-9736-094C4D23F3DA");
            }
        }
        public void LEllapsed(object state) {
            UACore.Lock(this, "6444813C-A3C7-406D-8233-E6A6729E6FBE", "ZalriRex.SipServer.SipServerInviteTransaction");
            try {
                // The Accepted wait of 64*T1 is over, so the transaction ends.
                if (m_TransactionState == ServerInviteTransactionState.Accepted) {
                    TransactionState = ServerInviteTransactionState.Terminated;
                }
            }
            finally {
                UACore.Unlock(this, "6444813C-A3C7-406D-8233-E6A6729E6FBE");
            }
        }
        /// <summary>
        /// Reports the state enum's name, for example "Completed".
        /// </summary>
        public override string StateDescription {
            get {
                return TransactionState.ToString();
            }
        }
    }
}
