using System;
using System.Linq;
using System.Windows;

using CrpConvert;
using ZalriRex.Statistics;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics
{
	/// <summary>
	/// Holds the statistics for the history that summarize the inbound activity.
	/// 
	/// Some variables have a 'prefix̕' to items that remind us that they 'Peak
	/// Value'
	/// 
	/// </summary>
	[Serializable(), DispatcherSerializable(KeyName = "@@History", Prefix = "History")]
	public class InboundHistory : SupervisionBaseClass
	{

		///<summary>Received of contact at VCT</summary>
		private int m_Receieved = 0;
		///<summary>ReceievedTime of contact at VCT</summary>
		private TimeSpan m_ReceievedTime = TimeSpan.Zero;
		///<summary>Closed of contact</summary>
		private int m_Closed = 0;
		///<summary>ClosedTime of contact</summary>
		private TimeSpan m_ClosedTime = TimeSpan.Zero;
		///<summary>EndInSystemProcessing of contact between VCT and an agent</summary>
		private int m_EndInSystemProcessing = 0;
		///<summary>EndInSystemProcessingTime of contact between VCT and an agent</summary>
		private TimeSpan m_EndInSystemProcessingTime = TimeSpan.Zero;
		///<summary>EndInIvr of contact by the IVR</summary>
		private int m_EndInIvr = 0;
		///<summary>EndInIvrTime of contact by the IVR</summary>
		private TimeSpan m_EndInIvrTime = TimeSpan.Zero;
		///<summary>IvrFinish of contact by the IVR</summary>
		private int m_IvrFinish = 0;
		///<summary>IvrFinishTime of contact by the IVR</summary>
		private TimeSpan m_IvrFinishTime = TimeSpan.Zero;
		///<summary>IvrAbandon of contact by the IVR</summary>
		private int m_IvrAbandon = 0;
		///<summary>IvrAbandonTime of contact by the IVR</summary>
		private TimeSpan m_IvrAbandonTime = TimeSpan.Zero;
		///<summary>Abandoned of contact by the client or the treatment time</summary>
		private int m_Abandoned = 0;
		///<summary>AbandonedTime of contact by the client or the treatment time</summary>
		private TimeSpan m_AbandonedTime = TimeSpan.Zero;
		///<summary>HandledByAgent of contact by an agent</summary>
		private int m_HandledByAgent = 0;
		///<summary>HandledByAgentTime of contact by an agent</summary>
		private TimeSpan m_HandledByAgentTime = TimeSpan.Zero;
		///<summary>OverflowedCount of contact time overflowed from CRTools</summary>
		private int m_OverflowedCount = 0;
		///<summary>OverflowedContact of contact by CRTools</summary>
		private int m_OverflowedContact = 0;
		///<summary>Waiting of contact</summary>
		private int m_Waiting = 0;
		///<summary>WaitingTime of contact</summary>
		private TimeSpan m_WaitingTime = TimeSpan.Zero;
		///<summary>Direct of contact handle directly by an agent</summary>
		private int m_Direct = 0;
		///<summary>DirectTime of contact handle directly by an agent</summary>
		private TimeSpan m_DirectTime = TimeSpan.Zero;
		///<summary>Transfer of contact by an agent</summary>
		private int m_Transfer = 0;
		///<summary>TransferTime of contact by an agent</summary>
		private TimeSpan m_TransferTime = TimeSpan.Zero;
		///<summary>MessageSend number of contact treatment time from/to the agent</summary>
		private int m_ContactMsgSend = 0;
		///<summary>MessageReceived number of contact treatment time from/to the agent</summary>
		private int m_ContactMsgReceived = 0;
		///<summary>Handled in the time quality indicator</summary>
		private int m_Sla_HandledInTime = 0;
		///<summary>Handled ratio quality indicator</summary>
		private int m_Sla_RatioToHandle = 0;
		///<summary>Handled in the time ratio quality indicator</summary>
		private int m_Sla_RatioHandledInTime = 0;

		// ----
		/// <summary>
		/// Peak Value for the PeakReceived of contact at VCT
		/// */
		/// </summary>
		private int m_PeakReceieved = 0;
		/// <summary>
		///  Peak Value for the PeakReceievedTime of contact at VCT
		/// */
		/// </summary>
		private TimeSpan m_PeakReceievedTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakClosed of contact
		/// */
		/// </summary>
		private int m_PeakClosed = 0;
		/// <summary>
		///  Peak Value for the PeakClosedTime of contact
		/// */
		/// </summary>
		private TimeSpan m_PeakClosedTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakEndInSystemProcessing of contact between VCT and an agent
		/// */
		/// </summary>
		private int m_PeakEndInSystemProcessing = 0;
		/// <summary>
		///  Peak Value for the PeakEndInSystemProcessingTime of contact between VCT and an agent
		/// */
		/// </summary>
		private TimeSpan m_PeakEndInSystemProcessingTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakEndInIvr of contact by the IVR
		/// */
		/// </summary>
		private int m_PeakEndInIvr = 0;
		/// <summary>
		///  Peak Value for the PeakEndInIvrTime of contact by the IVR
		/// */
		/// </summary>
		private TimeSpan m_PeakEndInIvrTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakIvrFinish of contact by the IVR
		/// */
		/// </summary>
		private int m_PeakIvrFinish = 0;
		/// <summary>
		///  Peak Value for the PeakIvrFinishTime of contact by the IVR
		/// */
		/// </summary>
		private TimeSpan m_PeakIvrFinishTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakIvrAbandon of contact by the IVR
		/// */
		/// </summary>
		private int m_PeakIvrAbandon = 0;
		/// <summary>
		///  Peak Value for the PeakIvrAbandonTime of contact by the IVR
		/// */
		/// </summary>
		private TimeSpan m_PeakIvrAbandonTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakAbandoned of contact by the client or the treatment time
		/// */
		/// </summary>
		private int m_PeakAbandoned = 0;
		/// <summary>
		///  Peak Value for the PeakAbandonedTime of contact by the client or the treatment time
		/// */
		/// </summary>
		private TimeSpan m_PeakAbandonedTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakHandledByAgent of contact by an agent
		/// */
		/// </summary>
		private int m_PeakHandledByAgent = 0;
		/// <summary>
		///  Peak Value for the PeakHandledByAgentTime of contact by an agent
		/// */
		/// </summary>
		private TimeSpan m_PeakHandledByAgentTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakOverflowedCount of contact time overflowed from CRTools
		/// */
		/// </summary>
		private int m_PeakOverflowedCount = 0;
		/// <summary>
		/// Peak Value for the PeakOverflowedContact of contact by CRTools
		/// */
		/// </summary>
		private int m_PeakOverflowedContact = 0;
		/// <summary>
		/// Peak Value for the PeakWaiting of contact
		/// */
		/// </summary>
		private int m_PeakWaiting = 0;
		/// <summary>
		///  Peak Value for the PeakWaitingTime of contact
		/// */
		/// </summary>
		private TimeSpan m_PeakWaitingTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakDirect of contact handle directly by an agent
		/// */
		/// </summary>
		private int m_PeakDirect = 0;
		/// <summary>
		///  Peak Value for the PeakDirectTime of contact handle directly by an agent
		/// */
		/// </summary>
		private TimeSpan m_PeakDirectTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakTransfer of contact by an agent
		/// */
		/// </summary>
		private int m_PeakTransfer = 0;
		/// <summary>
		///  Peak Value for the PeakTransferTime of contact by an agent
		/// */
		/// </summary>
		private TimeSpan m_PeakTransferTime = TimeSpan.Zero;
		/// <summary>
		/// Peak Value for the PeakMessageSend number of contact treatment time from/to the agent
		/// */
		/// </summary>
		private int m_PeakContactMsgSend = 0;
		/// <summary>
		/// Peak Value for the PeakMessageReceived number of contact treatment time from/to the agent
		/// */
		/// </summary>
		private int m_PeakContactMsgReceived = 0;
		/// <summary>
		///  Peak Value for the Peak_HandledInTime Handled in the time quality indicator
		/// */
		/// </summary>
		private int m_PeakSla_HandledInTime = 0;
		/// <summary>
		/// Peak Value for the Peak_HandledRatio quality indicator
		/// */
		/// </summary>
		private double m_PeakSla_RatioToHandle = 0;
		///<summary>Peak Value for the Peak_Handled in the time ratio Service Level.</summary>
		private double m_PeakSla_RatioHandledInTime = 0;

		// ----

		/// <summary>
		///  Initializes a new instance of the <see cref="InboundHistory"/> class
		/// */
		/// </summary>
		public InboundHistory()
		{
		}

		///<summary>
		///Gets or sets the received count of contact at VCT.
		///</summary>
		[DispatcherSerializableField]
		public int Receieved
		{
			get
			{
				return m_Receieved;
			}
			set
			{
				// Update is raised only when the value really changes. Setting the same value
				// again leaves the flag as it was and does not clear it. The peak check below runs
				// whether or not the value changed.
				if (m_Receieved != value)
					Update = true;
				m_Receieved = value;
				// The peak only ever rises here. A lower value updates m_Receieved but leaves
				// m_PeakReceieved alone, so a later drop is not lost from the peak until the peak
				// is read. This test comes after the assignment, but it compares against value, so
				// the order gives the same result either way.
				if (m_PeakReceieved < value)
					m_PeakReceieved = value;
			}
		}
		///<summary>
		///Gets or sets the ReceievedTime of contact at VCT.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan ReceievedTime
		{
			get
			{
				return m_ReceievedTime;
			}
			set
			{
				if (m_ReceievedTime != value)
					Update = true;
				m_ReceievedTime = value;
				// TimeSpan compares by ticks, so the peak keeps the longest duration set since the
				// last read. A negative span is stored like any other value and never raises the
				// peak above zero.
				if (m_PeakReceievedTime < value)
					m_PeakReceievedTime = value;
			}
		}
		///<summary>
		///Gets or sets the closed count of contact.
		///</summary>
		[DispatcherSerializableField]
		public int Closed
		{
			get
			{
				return m_Closed;
			}
			set
			{
				if (m_Closed != value)
					Update = true;
				m_Closed = value;
				if (m_PeakClosed < value)
					m_PeakClosed = value;
			}
		}
		///<summary>
		///Gets or sets the ClosedTime of contact.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan ClosedTime
		{
			get
			{
				return m_ClosedTime;
			}
			set
			{
				if (m_ClosedTime != value)
					Update = true;
				m_ClosedTime = value;
				if (m_PeakClosedTime < value)
					m_PeakClosedTime = value;
			}
		}
		///<summary>
		///Gets or sets the EndInSystemProcessing of contact between VCT and an agent.
		///</summary>
		[DispatcherSerializableField]
		public int EndInSystemProcessing
		{
			get
			{
				return m_EndInSystemProcessing;
			}
			set
			{
				if (m_EndInSystemProcessing != value)
					Update = true;
				m_EndInSystemProcessing = value;
				if (m_PeakEndInSystemProcessing < value)
					m_PeakEndInSystemProcessing = value;
			}
		}
		///<summary>
		///Gets or sets the EndInSystemProcessingTime of contact between VCT and an agent.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan EndInSystemProcessingTime
		{
			get
			{
				return m_EndInSystemProcessingTime;
			}
			set
			{
				if (m_EndInSystemProcessingTime != value)
					Update = true;
				m_EndInSystemProcessingTime = value;
				if (m_PeakEndInSystemProcessingTime < value)
					m_PeakEndInSystemProcessingTime = value;
			}
		}
		///<summary>
		///Gets or sets the EndInIvr of contact by the IVR.
		///</summary>
		[DispatcherSerializableField]
		public int EndInIvr
		{
			get
			{
				return m_EndInIvr;
			}
			set
			{
				if (m_EndInIvr != value)
					Update = true;
				m_EndInIvr = value;
				if (m_PeakEndInIvr < value)
					m_PeakEndInIvr = value;
			}
		}
		///<summary>
		///Gets or sets the EndInIvrTime of contact by the IVR.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan EndInIvrTime
		{
			get
			{
				return m_EndInIvrTime;
			}
			set
			{
				if (m_EndInIvrTime != value)
					Update = true;
				m_EndInIvrTime = value;
				if (m_PeakEndInIvrTime < value)
					m_PeakEndInIvrTime = value;
			}
		}
		///<summary>
		///Gets or sets the IvrFinish of contact by the IVR.
		///</summary>
		[DispatcherSerializableField]
		public int IvrFinish
		{
			get
			{
				return m_IvrFinish;
			}
			set
			{
				if (m_IvrFinish != value)
					Update = true;
				m_IvrFinish = value;
				if (m_PeakIvrFinish < value)
					m_PeakIvrFinish = value;
			}
		}
		///<summary>
		///Gets or sets the IvrFinishTime of contact by the IVR.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan IvrFinishTime
		{
			get
			{
				return m_IvrFinishTime;
			}
			set
			{
				if (m_IvrFinishTime != value)
					Update = true;
				m_IvrFinishTime = value;
				if (m_PeakIvrFinishTime < value)
					m_PeakIvrFinishTime = value;
			}
		}
		///<summary>
		///Gets or sets the IvrAbandon of contact by the IVR.
		///</summary>
		[DispatcherSerializableField]
		public int IvrAbandon
		{
			get
			{
				return m_IvrAbandon;
			}
			set
			{
				if (m_IvrAbandon != value)
					Update = true;
				m_IvrAbandon = value;
				if (m_PeakIvrAbandon < value)
					m_PeakIvrAbandon = value;
			}
		}
		///<summary>
		///Gets or sets the IvrAbandonTime of contact by the IVR.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan IvrAbandonTime
		{
			get
			{
				return m_IvrAbandonTime;
			}
			set
			{
				if (m_IvrAbandonTime != value)
					Update = true;
				m_IvrAbandonTime = value;
				if (m_PeakIvrAbandonTime < value)
					m_PeakIvrAbandonTime = value;
			}
		}
		///<summary>
		///Gets or sets the Abandoned of contact by the client or the treatment time.
		///</summary>
		[DispatcherSerializableField]
		public int Abandoned
		{
			get
			{
				return m_Abandoned;
			}
			set
			{
				if (m_Abandoned != value)
					Update = true;
				m_Abandoned = value;
				if (m_PeakAbandoned < value)
					m_PeakAbandoned = value;
			}
		}
		///<summary>
		///Gets or sets the AbandonedTime of contact by the client or the treatment time.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan AbandonedTime
		{
			get
			{
				return m_AbandonedTime;
			}
			set
			{
				if (m_AbandonedTime != value)
					Update = true;
				m_AbandonedTime = value;
				if (m_PeakAbandonedTime < value)
					m_PeakAbandonedTime = value;
			}
		}
		///<summary>
		///Gets or sets the HandledByAgent count of contact by an agent.
		///</summary>
		[DispatcherSerializableField]
		public int HandledByAgent
		{
			get
			{
				return m_HandledByAgent;
			}
			set
			{
				if (m_HandledByAgent != value)
					Update = true;
				m_HandledByAgent = value;
				if (m_PeakHandledByAgent < value)
					m_PeakHandledByAgent = value;
			}
		}
		///<summary>
		///Gets or sets the HandledByAgentTime of contact by an agent.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan HandledByAgentTime
		{
			get
			{
				return m_HandledByAgentTime;
			}
			set
			{
				if (m_HandledByAgentTime != value)
					Update = true;
				m_HandledByAgentTime = value;
				if (m_PeakHandledByAgentTime < value)
					m_PeakHandledByAgentTime = value;
			}
		}
		///<summary>
		///Gets or sets the OverflowedCount of contact time overflowed from CRTools.
		///</summary>
		[DispatcherSerializableField]
		public int OverflowedCount
		{
			get
			{
				return m_OverflowedCount;
			}
			set
			{
				if (m_OverflowedCount != value)
					Update = true;
				m_OverflowedCount = value;
				if (m_PeakOverflowedCount < value)
					m_PeakOverflowedCount = value;
			}
		}
		///<summary>
		///Gets or sets the OverflowedContact of contact by CRTools.
		///</summary>
		[DispatcherSerializableField]
		public int OverflowedContact
		{
			get
			{
				return m_OverflowedContact;
			}
			set
			{
				if (m_OverflowedContact != value)
					Update = true;
				m_OverflowedContact = value;
				if (m_PeakOverflowedContact < value)
					m_PeakOverflowedContact = value;
			}
		}
		///<summary>
		///Gets or sets the Waiting count of contact.
		///</summary>
		[DispatcherSerializableField]
		public int Waiting
		{
			get
			{
				return m_Waiting;
			}
			set
			{
				if (m_Waiting != value)
					Update = true;
				m_Waiting = value;
				// For a count that can go down, the peak keeps the high-water mark. Without this
				// test, a read would return only the last value set.
				if (m_PeakWaiting < value)
					m_PeakWaiting = value;
			}
		}
		///<summary>
		///Gets or sets the WaitingTime of contact.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan WaitingTime
		{
			get
			{
				return m_WaitingTime;
			}
			set
			{
				if (m_WaitingTime != value)
					Update = true;
				m_WaitingTime = value;
				if (m_PeakWaitingTime < value)
					m_PeakWaitingTime = value;
			}
		}
		///<summary>
		///Gets or sets the Direct of contact handle directly by an agent.
		///</summary>
		[DispatcherSerializableField]
		public int Direct
		{
			get
			{
				return m_Direct;
			}
			set
			{
				if (m_Direct != value)
					Update = true;
				m_Direct = value;
				if (m_PeakDirect < value)
					m_PeakDirect = value;
			}
		}
		///<summary>
		///Gets or sets the DirectTime of contact handle directly by an agent.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan DirectTime
		{
			get
			{
				return m_DirectTime;
			}
			set
			{
				if (m_DirectTime != value)
					Update = true;
				m_DirectTime = value;
				if (m_PeakDirectTime < value)
					m_PeakDirectTime = value;
			}
		}

		///<summary>
		///Gets or sets the Transfer of contact by an agent.
		///</summary>
		[DispatcherSerializableField]
		public int Transfer
		{
			get
			{
				return m_Transfer;
			}
			set
			{
				if (m_Transfer != value)
					Update = true;
				m_Transfer = value;
				if (m_PeakTransfer < value)
					m_PeakTransfer = value;
			}
		}
		///<summary>
		///Gets or sets the TransferTime of contact by an agent.
		///</summary>
		[DispatcherSerializableField]
		public TimeSpan TransferTime
		{
			get
			{
				return m_TransferTime;
			}
			set
			{
				if (m_TransferTime != value)
					Update = true;
				m_TransferTime = value;
				if (m_PeakTransferTime < value)
					m_PeakTransferTime = value;
			}
		}

		///<summary>
		///Gets or sets the ContactMsg-number send number of contact treatment time from/to the agent.
		///</summary>
		[DispatcherSerializableField]
		public int ContactMsgSend
		{
			get
			{
				return m_ContactMsgSend;
			}
			set
			{
				if (m_ContactMsgSend != value)
					Update = true;
				m_ContactMsgSend = value;
				if (m_PeakContactMsgSend < value)
					m_PeakContactMsgSend = value;
			}
		}

		///<summary>
		///Gets or sets the ContactMsg-number received number of contact treatment time from/to the agent.
		///</summary>
		[DispatcherSerializableField]
		public int ContactMsgReceived
		{
			get
			{
				return m_ContactMsgReceived;
			}
			set
			{
				if (m_ContactMsgReceived != value)
					Update = true;
				m_ContactMsgReceived = value;
				if (m_PeakContactMsgReceived < value)
					m_PeakContactMsgReceived = value;
			}
		}

		///<summary>
		///Gets or sets the Quality Indicator SLA -  Handled in the time.
		///</summary>
		[DispatcherSerializableField]
		public int Sla_HandledInTime
		{
			get
			{
				return m_Sla_HandledInTime;
			}
			set
			{
				if (m_Sla_HandledInTime != value)
					Update = true;
				m_Sla_HandledInTime = value;
				// Same peak rule as the counters. The SLA-in-time peak rises only through this
				// setter, and only the matching getter lowers it.
				if (m_PeakSla_HandledInTime < value)
					m_PeakSla_HandledInTime = value;
			}
		}

		///<summary>
		///Gets or sets the Quality Indicator SLA -  Handled ratio.
		///</summary>
		[DispatcherSerializableField]
		public int Sla_RatioToHandle
		{
			get
			{
				return m_Sla_RatioToHandle;
			}
			set
			{
				if (m_Sla_RatioToHandle != value)
					Update = true;
				m_Sla_RatioToHandle = value;
				// The int value is widened to double for the comparison. Every int fits exactly in
				// a double, so no rounding can make the peak miss a new maximum.
				if (m_PeakSla_RatioToHandle < value)
					m_PeakSla_RatioToHandle = value;
			}
		}

		///<summary>
		///Gets or sets the Quality Indicator SLA -  Handled in the time ratio.
		///</summary>
		[DispatcherSerializableField]
		public int Sla_RatioHandledInTime
		{
			get
			{
				return m_Sla_RatioHandledInTime;
			}
			set
			{
				if (m_Sla_RatioHandledInTime != value)
					Update = true;
				m_Sla_RatioHandledInTime = value;
				if (m_PeakSla_RatioHandledInTime < value)
					m_PeakSla_RatioHandledInTime = value;
			}
		}


		// -------------

		///<summary>
		///
		///Gets the peak of the receieved SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakReceieved
		{
			get
			{
				// Reading a peak is destructive. The getter first copies the stored peak, then
				// lowers it to the current Receieved value, then returns the copy. For example, if
				// Receieved is set to 3, then 7, then 4, the first read returns 7 and leaves the
				// peak at 4. A second read with no set in between returns 4. Swapping the copy and
				// the reset would return the current value instead of the peak.
				int val = m_PeakReceieved;
				// Resetting to the current value rather than to zero keeps the rule that a peak is
				// never below its live value. The next interval's peak therefore starts from where
				// the count stands now.
				m_PeakReceieved = m_Receieved;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the ReceievedTime SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakReceievedTime
		{
			get
			{
				TimeSpan val = m_PeakReceievedTime;
				// The time peak resets to the current duration, not to TimeSpan.Zero. Two reads
				// with no set in between return the same span.
				m_PeakReceievedTime = m_ReceievedTime;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the closed SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakClosed
		{
			get
			{
				int val = m_PeakClosed;
				m_PeakClosed = m_Closed;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the ClosedTime SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakClosedTime
		{
			get
			{
				TimeSpan val = m_PeakClosedTime;
				m_PeakClosedTime = m_ClosedTime;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the EndInSystemProcessing SCT time
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakEndInSystemProcessing
		{
			get
			{
				int val = m_PeakEndInSystemProcessing;
				m_PeakEndInSystemProcessing = m_EndInSystemProcessing;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the EndInSystemProcessingTime SCT time
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakEndInSystemProcessingTime
		{
			get
			{
				TimeSpan val = m_PeakEndInSystemProcessingTime;
				m_PeakEndInSystemProcessingTime = m_EndInSystemProcessingTime;
				return val;
			}
		}

		///<summary>
		///
		///Gets the peak of the end in ivr SCT time
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakEndInIvr
		{
			get
			{
				int val = m_PeakEndInIvr;
				m_PeakEndInIvr = m_EndInIvr;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the end in ivr SCT time
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakEndInIvrTime
		{
			get
			{
				TimeSpan val = m_PeakEndInIvrTime;
				m_PeakEndInIvrTime = m_EndInIvrTime;
				return val;
			}
		}

		///<summary>
		///
		///Gets the peak of the finish in ivr SCT time
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakIvrFinish
		{
			get
			{
				int val = m_PeakIvrFinish;
				m_PeakIvrFinish = m_IvrFinish;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the finish in ivr SCT time
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakIvrFinishTime
		{
			get
			{
				TimeSpan val = m_PeakIvrFinishTime;
				m_PeakIvrFinishTime = m_IvrFinishTime;
				return val;
			}
		}

		///<summary>
		///
		///Gets the peak of the Ivr Abandon SCT time
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakIvrAbandon
		{
			get
			{
				int val = m_PeakIvrAbandon;
				m_PeakIvrAbandon = m_IvrAbandon;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the Ivr Abandon SCT time
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakIvrAbandonTime
		{
			get
			{
				TimeSpan val = m_PeakIvrAbandonTime;
				m_PeakIvrAbandonTime = m_IvrAbandonTime;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the abandoned SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakAbandoned
		{
			get
			{
				int val = m_PeakAbandoned;
				m_PeakAbandoned = m_Abandoned;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the AbandonedTime SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakAbandonedTime
		{
			get
			{
				TimeSpan val = m_PeakAbandonedTime;
				m_PeakAbandonedTime = m_AbandonedTime;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the HandledByAgent SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakHandledByAgent
		{
			get
			{
				int val = m_PeakHandledByAgent;
				// The peak is reset to the current HandledByAgent. If the count only grows between
				// reads, the read returns the same value as the count itself.
				m_PeakHandledByAgent = m_HandledByAgent;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the HandledByAgentTime SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakHandledByAgentTime
		{
			get
			{
				TimeSpan val = m_PeakHandledByAgentTime;
				m_PeakHandledByAgentTime = m_HandledByAgentTime;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the OverflowedCount SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakOverflowedCount
		{
			get
			{
				int val = m_PeakOverflowedCount;
				m_PeakOverflowedCount = m_OverflowedCount;
				// Same reset-on-read as the other peaks. Over an interval, OverflowedCount and
				// OverflowedContact are each tracked on their own, with no link between the two.
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the OverflowedContact SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakOverflowedContact
		{
			get
			{
				int val = m_PeakOverflowedContact;
				m_PeakOverflowedContact = m_OverflowedContact;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the waiting SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakWaiting
		{
			get
			{
				int val = m_PeakWaiting;
				m_PeakWaiting = m_Waiting;
				// Waiting may fall as contacts are taken, but the peak keeps the highest waiting
				// count since the last read. For example, waiting at 2, then 9, then 1 reads back
				// 9 once and then 1.
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the WaitingTime SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakWaitingTime
		{
			get
			{
				TimeSpan val = m_PeakWaitingTime;
				m_PeakWaitingTime = m_WaitingTime;
				// The longest WaitingTime set since the last read is returned once. After that the
				// peak equals the current WaitingTime.
				return val;
			}
		}

		///<summary>
		///
		///Gets the peak of the direct SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakDirect
		{
			get
			{
				int val = m_PeakDirect;
				m_PeakDirect = m_Direct;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the DirectTime SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakDirectTime
		{
			get
			{
				TimeSpan val = m_PeakDirectTime;
				m_PeakDirectTime = m_DirectTime;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the transfer SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakTransfer
		{
			get
			{
				int val = m_PeakTransfer;
				m_PeakTransfer = m_Transfer;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the TransferTime SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakTransferTime
		{
			get
			{
				TimeSpan val = m_PeakTransferTime;
				m_PeakTransferTime = m_TransferTime;
				return val;
			}
		}

		///<summary>
		///
		///Gets the peak of the MessageSend SCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakContactMsgSend
		{
			get
			{
				int val = m_PeakContactMsgSend;
				// Reading this consumes the peak of ContactMsgSend. The peak for
				// ContactMsgReceived is kept apart and is reset only by its own getter.
				m_PeakContactMsgSend = m_ContactMsgSend;
				return val;
			}
		}
		///<summary>
		///
		///Gets the peak of the PeakMessageReceivedSCT
		///
		///</summary>
		[DispatcherSerializableField(PeakValue = true)]
		public int PeakContactMsgReceived
		{
			get
			{
				int val = m_PeakContactMsgReceived;
				m_PeakContactMsgReceived = m_ContactMsgReceived;
				return val;
			}
		}
		// -------------

		///<summary>
		///Gets the peak Quality Indicator SLA -  Handled in the time ratio.
		///</summary>
		[DispatcherSerializableField]
		public int PeakSla_HandledInTime
		{
			get
			{
				// Same read-then-reset pattern as the other peaks. Any caller or serializer that
				// reads this property consumes the peak, so it should be read once per interval.
				int val = m_PeakSla_HandledInTime;
				m_PeakSla_HandledInTime = m_Sla_HandledInTime;
				return val;
			}
		}

		///<summary>
		///Gets the peak of Quality Indicator SLA -  Handled ratio.
		///</summary>
		[DispatcherSerializableField]
		public double PeakSla_RatioToHandle
		{
			get
			{
				// The peak is held as a double but is only ever raised from the int
				// Sla_RatioToHandle setter. So it always holds a whole number, and the reset
				// assigns the current int value converted to double.
				double val = m_PeakSla_RatioToHandle;
				m_PeakSla_RatioToHandle = m_Sla_RatioToHandle;
				return val;
			}
		}

		///<summary>
		///Gets the peak of Quality Indicator SLA -  Handled in the time ratio.
		///</summary>
		[DispatcherSerializableField]
		public double PeakSla_RatioHandledInTime
		{
			get
			{
				// As with PeakSla_RatioToHandle, this double peak is fed only from an int. For
				// example, a ratio set to 85 and then 80 reads back 85.0 once, then 80.0.
				double val = m_PeakSla_RatioHandledInTime;
				m_PeakSla_RatioHandledInTime = m_Sla_RatioHandledInTime;
				return val;
			}
		}
	}

	/// <summary>
	/// Holds the set of handled elements for the inbound activity. These are such things are,
	/// closed waiting transfer handled ...etc. 
	/// </summary>
	[Serializable(), DispatcherSerializable(KeyName = "@@Parameters")]
	public class Inbound : Activity						// INBOUND
	{
		/// <summary>
		/// Holds the Real time inbound elements
		/// </summary>
		private InboundRealTime m_RealTime;
		/// <summary>
		///  Holds the Histroy time inbound elements
		/// </summary>
		private InboundHistory m_History;

		/// <summary>
		/// Holds information relating to the agent work states for performance analysis.
		/// </summary>
		private Production _Production;


		/// <summary>
		/// Holds the Qulaity Indicator variable.
		/// </summary>
		private double m_Sla_PercentageHandledInTime = 0;
		/// <summary>
		/// Holds the Qulaity Indicator variable.
		/// </summary>
		private double m_Sla_PercentageToHandle = 0;
		/// <summary>
		/// Holds the Qulaity Indicator variable.
		/// </summary>
		private TimeSpan m_Sla_Time = TimeSpan.Zero;
		/// <summary>
		/// Holds the Qulaity Indicator variable.
		/// </summary>
		private bool m_Sla_IncludeOverflow = true;
		/// <summary>
		/// Holds the Qulaity Indicator variable.
		///  0-Average
		///  1-Activities
		///  2-Activities but once per contact
		/// </summary>
		private int m_Sla_Mode = 0;



		/// <summary>
		/// Initializes a new instance of the <see cref="Inbound"/> class.
		/// </summary>
		public Inbound()
		{
			// All three parts are created here, so a fresh Inbound never returns null from
			// RealTime, History or Production. The setters below accept any value without a check,
			// so that holds only until a caller assigns null.
			m_RealTime = new InboundRealTime();
			m_History = new InboundHistory();
			_Production = new Production();
		}

		/// <summary>
		/// Holds the Qulaity Indicator variable.
		/// </summary>
		public double Sla_PercentageHandledInTime
		{
			get
			{
				return m_Sla_PercentageHandledInTime;
			}
			set
			{
				// Doubles are compared exactly, so a value that differs only by rounding still
				// raises Update.
				if (m_Sla_PercentageHandledInTime != value)
					Update = true;
				m_Sla_PercentageHandledInTime = value;
			}
		}

		/// <summary>
		/// Holds the Qulaity Indicator variable.
		/// </summary>
		public double Sla_PercentageToHandle
		{
			get
			{
				return m_Sla_PercentageToHandle;
			}
			set
			{
				if (m_Sla_PercentageToHandle != value)
					Update = true;
				m_Sla_PercentageToHandle = value;
			}
		}

		/// <summary>
		/// Holds the Qulaity Indicator variable.
		/// </summary>
		public TimeSpan Sla_Time
		{
			get
			{
				return m_Sla_Time;
			}
			set
			{
				// Starts at TimeSpan.Zero. The setter stores any span, including zero or negative,
				// without validation.
				if (m_Sla_Time != value)
					Update = true;
				m_Sla_Time = value;
			}
		}

		/// <summary>
		/// Holds the Qulaity Indicator variable.
		///  0-Average 
		///  1-Activities 
		///  2-Activities once by contact 
		/// </summary>
		public int Sla_Mode
		{
			get
			{
				return m_Sla_Mode;
			}
			set
			{
				// Per the field comment, 0 means average, 1 means activities and 2 means
				// activities counted once per contact. The setter does not enforce that range, so
				// any int is stored.
				if (m_Sla_Mode != value)
					Update = true;
				m_Sla_Mode = value;
			}
		}

		/// <summary>
		/// Holds the Qulaity Indicator variable.
		/// </summary>
		public bool Sla_IncludeOverflow
		{
			get
			{
				return m_Sla_IncludeOverflow;
			}
			set
			{
				// The field starts as true, so overflowed contacts count toward the SLA unless
				// this is set to false.
				if (m_Sla_IncludeOverflow != value)
					Update = true;
				m_Sla_IncludeOverflow = value;
			}
		}

		/// <summary>
		/// Gets or sets the real-time inbound logged in (at the agent desktop) related event.
		/// </summary>
		public InboundRealTime RealTime
		{
			get
			{
				return m_RealTime;
			}
			set
			{
				// Replacing the part does not raise Update, unlike the SLA setters. The new object
				// also brings its own peaks, which are not reset.
				m_RealTime = value;
			}
		}

		/// <summary>
		/// Gets or sets the history inbound logged in (at the agent desktop) related event.
		/// </summary>
		public InboundHistory History
		{
			get
			{
				return m_History;
			}
			set
			{
				// Assigning a new InboundHistory discards the unread peaks held by the old one.
				m_History = value;
			}
		}

		/// <summary>
		/// Gets or sets the agent's productivity related event.
		/// </summary>
		public Production Production
		{
			get
			{
				return _Production;
			}
			set
			{
				_Production = value;
			}
		}

		protected string[] DipatcherValues()
		{
			string sKey;
			// Id is copied into sKey and used unchanged as the first element.
			sKey = Id;
			// The order of this array is fixed: Id, Description, GroupKey, CampaignId,
			// CampaignName. Anything reading it by position depends on that order, so new entries
			// belong at the end.
			return new string[] { sKey, Description, GroupKey, CampaignId, CampaignName };
		}

	}


}
