/*
 * Runs the client side of a SIP non-INVITE transaction: it sends the initial request, retransmits
 * it on timers over unreliable transports, and moves through the Trying, Proceeding, Completed and
 * Terminated states as responses, timeouts, transport errors or aborts arrive. The
 * TransactionState setter does the real work, scheduling the next timer and signalling the core on
 * each transition. Timers are never cancelled, so every timer callback first checks the current
 * state and does nothing if the transaction has moved on. The started, completed and terminated
 * signals are each guarded by flags so the core hears of each at most once.
 */
using System;
using ZalriRex.ApplicationServer;
using ZalriRex.Communications.Sockets;
using ZalriRex.Tools.Collections;

namespace ZalriRex.SipServer
{
	public class SipClientNonInviteTransaction : SipClientTransaction
	{
		protected NonInviteTransactionState m_TransactionState = NonInviteTransactionState.Trying;
		/// <summary>
		/// Current Timer E interval; it starts at T1 and doubles on each retransmission in Trying,
		/// capped at T2.
		/// </summary>
		private int m_TimerELastIncrement;

		/// <summary>
		/// Timer F bounds the whole transaction at 64*T1 (for example 32000 with T1 of 500). The
		/// first Timer E uses T1 directly because the field initializer sets Trying without going
		/// through the setter.
		/// </summary>
		public SipClientNonInviteTransaction(SipRequest initialrequest, UACore core)
			: base(initialrequest, core)
		{
			//Timer F
			m_Core.m_AsyncClientNonInviteTransactionTimer.Add(null, null, 64 * m_Core.Settings.T1, new AsyncExecutionTimeoutDelegate(FEllapsed));
			//Timer E
			m_TimerELastIncrement = m_Core.Settings.T1;
			if (!ReliableTransport)
				m_Core.m_AsyncClientNonInviteTransactionTimer.Add(null, null, m_TimerELastIncrement, new AsyncExecutionTimeoutDelegate(ETryingEllapsed));
		}

		protected NonInviteTransactionState TransactionState
		{
			get
			{
				return m_TransactionState;
			}
			set
			{
				switch (value)
				{
					// Reached only from ETryingEllapsed after a retransmission: with T1 of 500 and
					// T2 of 4000, retransmissions come 500, 1000, 2000, 4000, 4000 and so on apart
					// until a response or Timer F.
					case NonInviteTransactionState.Trying:
						m_TimerELastIncrement = m_TimerELastIncrement * 2;
						if (m_TimerELastIncrement > m_Core.Settings.T2)
							m_TimerELastIncrement = m_Core.Settings.T2;
						if (!ReliableTransport)
							m_Core.m_AsyncClientNonInviteTransactionTimer.Add(null, null, m_TimerELastIncrement, new AsyncExecutionTimeoutDelegate(ETryingEllapsed));
						break;
					// Each entry into Proceeding over an unreliable transport schedules a
					// retransmission after T2; EProceedingEllapsed re-enters Proceeding to keep
					// that cycle going.
					case NonInviteTransactionState.Proceeding:
						if (!ReliableTransport)
							m_Core.m_AsyncClientNonInviteTransactionTimer.Add(null, null, m_Core.Settings.T2, new AsyncExecutionTimeoutDelegate(EProceedingEllapsed));
						break;
					case NonInviteTransactionState.Completed:
						// Over a reliable transport Timer K fires at once, so Completed moves
						// straight on to Terminated. Over an unreliable one it waits T4 to absorb
						// retransmitted final responses.
						// Completion is signaled only when entering Completed, so a caller sees
						// the final response before Terminated is reached.
						TransactionCompleted(m_LastReceived);
						// The field is set before Timer K is scheduled so that KEllapsed sees
						// Completed even when it runs with a zero delay.
						m_TransactionState = value;
						if (ReliableTransport)
							m_Core.m_AsyncClientNonInviteTransactionTimer.Add(null, null, 0, new AsyncExecutionTimeoutDelegate(KEllapsed));
						else
							m_Core.m_AsyncClientNonInviteTransactionTimer.Add(null, null, m_Core.Settings.T4, new AsyncExecutionTimeoutDelegate(KEllapsed));
						return;
					case NonInviteTransactionState.Terminated:
						// Terminated may be reached without passing through Completed (Timer F,
						// transport error or abort); TransactionTerminated covers that by
						// signalling completion first.
						TransactionTerminated(m_LastReceived);
						break;
				}
				m_TransactionState = value;
			}
		}
		
		public override void ProcessResponse(SipResponse response)
		{
			try
			{
				m_LastReceived = response;
				// Status codes 100 to 199 are provisional; anything else, including codes outside
				// that range, is treated as final.
				if (m_LastReceived.StatusCode >= 100 && m_LastReceived.StatusCode < 200)
				{
					switch (TransactionState)
					{
						case NonInviteTransactionState.Trying:
							TransactionState = NonInviteTransactionState.Proceeding;
							break;
						case NonInviteTransactionState.Proceeding:
							// A provisional response in Proceeding keeps the state without
							// starting another T2 retransmission timer.
							m_TransactionState = NonInviteTransactionState.Proceeding;
							break;
						case NonInviteTransactionState.Completed:
							break;
						case NonInviteTransactionState.Terminated:
							break;
					}
				}
				else
				{
					switch (TransactionState)
					{
						case NonInviteTransactionState.Trying:
						case NonInviteTransactionState.Proceeding:
							//Deliver the response to the client
							TransactionState = NonInviteTransactionState.Completed;
							break;
						// Final responses in Completed or Terminated are retransmissions and are
						// ignored.
						case NonInviteTransactionState.Completed:
							break;
						case NonInviteTransactionState.Terminated:
							break;
					}
				}
			}
			catch (Exception e1)
			{
				Monitoring.Log(e1.ToString(), "Transactions");
			}
			finally
			{

			}
		}

		public override void ProcessRequest(SipRequest request)
		{
			try
			{
				// The request is sent before the started signal, so if sending throws, the
				// exception is logged and the core is never told the transaction started.
				m_Core.Transport.Process(request);
				TransactionStarted();
			}
			catch (Exception e1)
			{
				Monitoring.Log(e1.ToString(), "Transactions");
			}
			finally
			{
			}
		}

		public override void TransportError()
		{
			UACore.Lock(this, "19D3670C-801E-4199-A4AA-5C60C5881389", "ZalriRex.SipServer.SipClientNonInviteTransaction");
			try
			{
				// A transport error ends the transaction at once, whatever its state, with no
				// further retransmissions.
				TransactionState = NonInviteTransactionState.Terminated;
			}
			finally
			{
				UACore.Unlock(this, "19D3670C-801E-4199-A4AA-5C60C5881389");
			}
		}

		public override void Abort()
		{
			UACore.Lock(this, "F6411423-C9D4-4072-8002-15D9F7A3765C", "ZalriRex.SipServer.SipClientNonInviteTransaction");
			try
			{
				// Base abort runs first, then the setter raises the terminated signal and
				// decrements the counters if this has not already happened.
				base.Abort();
                TransactionState = NonInviteTransactionState.Terminated;
			}
			finally
			{
				UACore.Unlock(this, "F6411423-C9D4-4072-8002-15D9F7A3765C");
			}
		}

        #region Signal Events

        protected void TransactionStarted()
        {
            UACore.Lock(m_StartedSyncObject, "80DE6597-F3C9-445D-B908-63DB3FD6A790", "ZalriRex.SipServer.SipClientNonInviteTransaction.m_StartedSyncObject");
            try
            {
                // The flag and its own lock make the started signal fire once even if
                // ProcessRequest is called more than once.
                if (!m_StartedSignaled)
                {
                    m_Core.TransactionStarted(this);
                    m_StartedSignaled = true;
                }
            }
            finally
            {
                UACore.Unlock(m_StartedSyncObject, "80DE6597-F3C9-445D-B908-63DB3FD6A790");
            }
        }

		protected override void TransactionCompleted(SipResponse result)
		{
			// Marking the completion as activated stops TransactionTerminated from signalling it
			// again later.
			m_CompletedActivated = true;
			if (!m_CompletedSignaled)
				m_Core.TransactionCompleted(this, result);
            m_CompletedSignaled = true;
		}

        protected override void TransactionTerminated(SipResponse result)
        {
			// When termination comes without a final response, the core still receives a
			// completion, carrying whatever was last received.
			if (!m_CompletedActivated)
				TransactionCompleted(result);
			// The flag keeps both active-transaction counters from being decremented twice when
			// several paths reach Terminated.
			if (!m_TerminatedSignaled)
            {
                m_Core.TransactionTerminated(this, result);
                m_Core.ActiveTransactionCounter.Decrement();
                SipServer.ActiveTransactionCounter.Decrement();
                m_TerminatedSignaled = true;
			}
        }

        #endregion

        #region Match Function

        public override bool MatchInvite(SipRequest request)
        {
            // A branch starting with the magic cookie is matched on branch and sent-by alone;
            // otherwise the older rule compares URI, From tag, Call-ID, CSeq number and the whole
            // top Via.
            if (request.SipHeaders.Via[0].Parameters.Branch != null && request.SipHeaders.Via[0].Parameters.Branch.StartsWith(BranchHeaderParameter.MagicCookie))
            {
                return (request.SipHeaders.Via[0].Parameters.Branch == m_InitialRequest.SipHeaders.Via[0].Parameters.Branch &&
                    request.SipHeaders.Via[0].SentBy == m_InitialRequest.SipHeaders.Via[0].SentBy &&
                    m_InitialRequest.RequestLine.Method == SipRequest.Method.CANCEL);
                
            }
            else
            {
                return (request.RequestLine.URI.CompareTo(m_InitialRequest.RequestLine.URI) == 0 && 
                        request.SipHeaders.From.Parameters.Tag == m_InitialRequest.SipHeaders.From.Parameters.Tag &&
                        request.SipHeaders.CallID == m_InitialRequest.SipHeaders.CallID &&
                        request.SipHeaders.CSeq.Sequence == m_InitialRequest.SipHeaders.CSeq.Sequence &&
                        request.SipHeaders.Via[0].ToString() == m_InitialRequest.SipHeaders.Via[0].ToString() &&
                        m_InitialRequest.RequestLine.Method == SipRequest.Method.CANCEL) 
                        ? true : false;
            }
        }
        #endregion

        #region Timers

		public void ETryingEllapsed(Object state)
		{
			UACore.Lock(this, "6F55179D-FCF5-4393-894C-8FF8AFEAF1EA", "ZalriRex.SipServer.SipClientNonInviteTransaction");
			try
			{
				// A stale Timer E firing after a response has moved the state on does nothing.
				if (TransactionState == NonInviteTransactionState.Trying)
				{
                    m_Core.Transport.Process(m_InitialRequest);
					// Re-entering Trying through the setter doubles the interval and schedules the
					// next retransmission.
					TransactionState = NonInviteTransactionState.Trying;
				}
			}
			finally
			{
				UACore.Unlock(this, "6F55179D-FCF5-4393-894C-8FF8AFEAF1EA");
			}
		}

		public void EProceedingEllapsed(Object state)
		{
			UACore.Lock(this, "E58CCCD1-9BB7-490C-883E-79DE29F9CCF7", "ZalriRex.SipServer.SipClientNonInviteTransaction");
			try
			{
				if (TransactionState == NonInviteTransactionState.Proceeding)
				{
                    m_Core.Transport.Process(m_InitialRequest);
					TransactionState = NonInviteTransactionState.Proceeding;
				}
			}
			finally
			{
				UACore.Unlock(this, "E58CCCD1-9BB7-490C-883E-79DE29F9CCF7");
			}
		}

		public void FEllapsed(Object state)
		{
			UACore.Lock(this, "CA89FCD8-5CDD-4743-8DA2-56E76AE71E56", "ZalriRex.SipServer.SipClientNonInviteTransaction");
			try
			{
				// Timer F only ends transactions still waiting for a final response; in Completed,
				// Timer K handles termination.
				if (TransactionState == NonInviteTransactionState.Trying || TransactionState == NonInviteTransactionState.Proceeding)
				{
                    TransactionState = NonInviteTransactionState.Terminated;
				}
			}
			finally
			{
				UACore.Unlock(this, "CA89FCD8-5CDD-4743-8DA2-56E76AE71E56");
			}
		}
		
		public void KEllapsed(Object state)
		{
			UACore.Lock(this, "F3614E1B-1585-4AC1-9166-E657595AE52C", "ZalriRex.SipServer.SipClientNonInviteTransaction");
			try
			{
				// Only the Completed state is ended here, so a K timer that fires after an abort
				// or transport error is ignored.
				if (TransactionState == NonInviteTransactionState.Completed)
				{
                    TransactionState = NonInviteTransactionState.Terminated;
				}
			}
			finally
			{
				UACore.Unlock(this, "F3614E1B-1585-4AC1-9166-E657595AE52C");
			}
		}

        public override String StateDescription
		{
			get
			{
				// Gives the enum member name, such as Proceeding, as a readable state.
				return TransactionState.ToString();
			}
        }

        #endregion
        
    }
}
