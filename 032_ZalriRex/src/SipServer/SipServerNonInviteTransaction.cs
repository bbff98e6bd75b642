/*
 * Runs the server side of a non-INVITE transaction through Trying, Proceeding, Completed and
 * Terminated. Each response from the core becomes m_Response and is sent through the core's
 * transport: a 1xx moves the state to Proceeding, and anything else moves it to Completed. Once a
 * response exists, a retransmitted request gets m_Response sent again. Entering Completed
 * schedules Timer J on the core's non-invite timer and reports completion, and J's callback
 * terminates the transaction if it is still Completed. Start, completion and termination are each
 * reported to the core at most once, guarded by the Signaled flags.
 */
namespace ZalriRex.SipServer {
    using System;
    using System.Runtime;
    using System.Threading;
    using ZalriRex.ApplicationServer;
    using ZalriRex.ApplicationServer.Diagnostics;
    using ZalriRex.Tools.Collections;

    // summary:
    //		This is the server side, non-invite transaction

    // parameters:
    //		request         request to be handled in this transaction
    //		core            associated core
    public class SipServerNonInviteTransaction : SipServerTransaction {
        public SipServerNonInviteTransaction(SipRequest initialRequest, UACore core) : base(initialRequest, core) {
        }

        /// <summary>
        /// A new transaction starts in Trying and has nothing to resend until the core answers.
        /// </summary>
        protected NonInviteTransactionState m_TransactionState = NonInviteTransactionState.Trying;
        private DateTime m_TimerJ = DateTime.MaxValue;
        protected NonInviteTransactionState TransactionState {
            get {
                return m_TransactionState;
            }
            set {
                switch (value) {
                    case NonInviteTransactionState.Trying: {
                            break;
                        }
                    case NonInviteTransactionState.Proceeding: {
                            break;
                        }
                    // Timer J is zero on reliable transport and 64*T1 otherwise, for example 32000
                    // for T1=500. Each re-entry caused by a retransmitted request schedules
                    // another J.
                    case NonInviteTransactionState.Completed: {
                            if (ReliableTransport)
                                m_Core.m_AsyncServerNonInviteTransactionTimer.Add(null, null, 0, new AsyncExecutionTimeoutDelegate(JEllapsed));
                            else
                                m_Core.m_AsyncServerNonInviteTransactionTimer.Add(null, null, 64 * m_Core.Settings.T1, new AsyncExecutionTimeoutDelegate(JEllapsed));
                            // Reports completion on every entry, but the core hears of it only
                            // once.
                            TransactionCompleted(m_Response);
                            break;
                        }
                    case NonInviteTransactionState.Terminated: {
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
        //		request     request to be handled in this transaction
        public override void ProcessRequest(SipRequest request) {
            try {
                m_LastReceived = request;
                // The state decides how a retransmitted request is answered; in Trying and
                // Terminated nothing is sent.
                switch (TransactionState) {
                    case NonInviteTransactionState.Trying: {
                            // no response received
                            break;
                        }
                    case NonInviteTransactionState.Proceeding: {
                            // we have a 1xx response
                            TransactionState = NonInviteTransactionState.Proceeding; // send response again
                            m_Core.Transport.Process(m_Response);
                            break;
                        }
                    case NonInviteTransactionState.Completed: {
                            // send response again
                            TransactionState = NonInviteTransactionState.Completed;
                            m_Core.Transport.Process(m_Response);
                            break;
                        }
                    case NonInviteTransactionState.Terminated: {
                            break;
                        }
                }
                // Reached after every request, but the core hears of the start only once.
                TransactionStarted();
            }
            catch (Exception e) {
                // Exceptions are logged under "Transactions" and not rethrown.
                Monitoring.Log(e.ToString(), "Transactions");
            }
            finally {
            }
        }

        // summary:
        //		Processes a response in this transaction
        public override void ProcessResponse(SipResponse response) {
            try {
                // Unlike the INVITE side, responses are taken in any state: every response
                // replaces m_Response, and a final response arriving while already Completed
                // re-enters Completed.
                m_Response = response;
                if (m_Response.Is1xx) {
                    TransactionState = NonInviteTransactionState.Proceeding;
                }
                else {
                    TransactionState = NonInviteTransactionState.Completed;
                }
                // The response is sent only after the state change and its timer scheduling.
                m_Core.Transport.Process(m_Response);
            }
            catch (Exception e) {
                Monitoring.Log(e.ToString(), "Transactions");
            }
            finally {
            }
        }
        // summary:
        //		Abort transaction because of a transport error
        public override void TransportError() {
            // Termination runs under the transaction lock.
            UACore.Lock(this, "133316D7-6A9C-4B4B-86BC-D135F8D304D9", "ZalriRex.SipServer.SipServerNonInviteTransaction");
            try {
                TransactionState = NonInviteTransactionState.Terminated;
            }
            finally {
                UACore.Unlock(this, "133316D7-6A9C-4B4B-86BC-D135F8D304D9");
            }
        }
        protected void TransactionStarted() {
            // Locks m_StartedSyncObject rather than the transaction itself.
            UACore.Lock(m_StartedSyncObject, "2259FED4-70BA-4D37-9B37-0F12C6C2F84B", "ZalriRex.SipServer.SipServerNonInviteTransaction");
            try {
                if (!m_StartedSignaled) {
                    m_Core.TransactionStarted(this);
                    m_StartedSignaled = true;
                }
            }
            finally {
                UACore.Unlock(m_StartedSyncObject, "2259FED4-70BA-4D37-9B37-0F12C6C2F84B");
            }
        }

        protected override void TransactionCompleted(SipResponse result) {
            m_CompletedActivated = true;
            if (!m_CompletedSignaled)
                m_Core.TransactionCompleted(this, result);
            m_CompletedSignaled = true;
        }
        protected override void TransactionTerminated(SipResponse result) {
            // Ensures completion is reported before termination, and the counters are decremented
            // only on the first termination.
            if (!m_CompletedActivated)
                TransactionCompleted(result);
            if (!m_TerminatedSignaled) {
                m_Core.TransactionTerminated(this, result);
                m_Core.ActiveTransactionCounter.Decrement();
                SipServer.ActiveTransactionCounter.Decrement();
                m_TerminatedSignaled = true;
            }

        }

        public void JEllapsed(object state) {
            UACore.Lock(this, "CBD50789-5FDB-47B9-BFA0-F72B8D399CA1", "ZalriRex.SipServer.SipServerNonInviteTransaction");
            try {
                // Only a transaction that is still Completed is ended, so a late or extra Timer J
                // after termination does nothing.
                if (TransactionState == NonInviteTransactionState.Completed)
                    TransactionState = NonInviteTransactionState.Terminated;
            }
            finally {
                UACore.Unlock(this, "CBD50789-5FDB-47B9-BFA0-F72B8D399CA1");
            }
        }
        /// <summary>
        /// Reports the state enum's name, for example "Trying".
        /// </summary>
        public override string StateDescription {
            get {
                return TransactionState.ToString();
            }
        }
    }
}
