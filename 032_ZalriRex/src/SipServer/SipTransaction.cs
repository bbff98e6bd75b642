/*
 * Abstract base for SIP transactions that records the initial request and the owning core, and
 * decides once, at construction, whether the transport is reliable. The request's client channel
 * decides first (connection-oriented means reliable), then its send parameters (anything but UDP);
 * with neither, the transport counts as unreliable. Each construction increments the core's and
 * the server-wide active transaction counters and stamps the creation time. Subclasses override
 * the empty Process overloads, TransportError and the completion and termination hooks, and share
 * the protected signal flags and lock object.
 */
using System;
using System.Net.Sockets;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.SipServer
{
	public abstract class SipTransaction : ISipTransaction
	{
		/// <summary>
		/// Read once by the static constructor; the cast uses "as" and exceptions are swallowed, so
		/// a missing or differently typed "Monitoring" entry leaves this null.
		/// </summary>
		protected static ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring;
		/// <summary>
		/// Lock object for subclasses; nothing in this base class locks on it.
		/// </summary>
		protected object m_StartedSyncObject = new object();
		
		static SipTransaction()
		{
			try
			{
				Monitoring = System.AppDomain.CurrentDomain.GetData("Monitoring") as ZalriRex.ApplicationServer.Diagnostics.IMonitoring;
			}
			catch
			{
			}
		}

		protected bool m_StartedSignaled = false;
		protected bool m_TerminatedSignaled = false;
		protected bool m_CompletedSignaled = false;
		/// <summary>
		/// Backs IsCompleted, which reports this flag and not m_CompletedSignaled.
		/// </summary>
		protected bool m_CompletedActivated = false;

		protected DateTime m_CreationTime;

		protected UACore m_Core;

		protected bool m_ReliableTransport = false;

		protected SipRequest m_InitialRequest;
		
		protected bool m_IsValid = true;

		public SipTransaction(SipRequest initialrequest, UACore core)
		{
			m_Core = core;
			m_InitialRequest = initialrequest;
			
			// A channel takes precedence over send parameters even when both are present, e.g. a
			// TCP channel gives true whatever SendParams says.
			if (m_InitialRequest.ClientChannel != null)
			{
				m_ReliableTransport = !m_InitialRequest.ClientChannel.ConnectionLess;
			}
			else if (m_InitialRequest.SendParams != null)
			{
				m_ReliableTransport = (m_InitialRequest.SendParams.Transport != Protocol.UDP);
			}
			else
			{
				Monitoring.Log("Could not determine the reliability of transport while creating transaction", "SipTransactions", MonitoringLevel.Error);
				m_ReliableTransport = false;
			}

			// Counted per constructed transaction, whatever the reliability outcome above.
			m_Core.ActiveTransactionCounter.Increment();
			SipServer.ActiveTransactionCounter.Increment();

			m_CreationTime = System.DateTime.Now;
		}

		protected bool ReliableTransport
		{
			get
			{
				return m_ReliableTransport;
			}
		}
		
		protected virtual void TransactionCompleted(SipResponse response)
		{
		}
		protected virtual void TransactionTerminated(SipResponse result)
		{
		}

		public virtual void Process(SipRequest request)
		{
		}
		public virtual void Process(SipResponse response)
		{
		}
		
		public abstract string StateDescription
		{
			get;
		}

		public virtual void TransportError()
		{
		}

		public bool IsCompleted
		{
			get
			{
				return m_CompletedActivated;
			}
		}
		public SipRequest InitialRequest
		{
			get
			{
				return m_InitialRequest;
			}
		}
	
		/// <summary>
		/// Starts true; only callers change it, and nothing in this base class reads it.
		/// </summary>
		public bool Valid
		{
			get
			{
				return m_IsValid;
			}
			set
			{
				m_IsValid = value;
			}
		}
		
		public System.DateTime CreationTime
		{
			get
			{
				return m_CreationTime;
			}
		}
	}
}
