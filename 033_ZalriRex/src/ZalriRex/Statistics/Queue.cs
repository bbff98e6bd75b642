/*
 * Defines the statistics objects for one queue: a real-time snapshot, a history of counters and
 * durations, and a parameter object that owns one of each. Every tracked value follows the same
 * pattern. Its setter stores the value, sets the inherited Update flag only when the value
 * actually changes, and moves a companion peak field. Each peak getter then returns the stored
 * extreme and resets it to the current value. Reading a peak property therefore changes state, so
 * a caller that reads it twice in one cycle gets the peak the first time and only the live value
 * the second time.
 */
using System;
using ZalriRex.DatabaseReporting;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics {
	#region RealTime
	/// <summary>
	/// Queue Real Time data object
	/// </summary>
	[
		Serializable,
		DispatcherSerializable(KeyName = "@@RealTime", Prefix = "RealTime")
	]
	public class QueueRealTime : SupervisionBaseClass{
		/// <summary>
		/// Sets every live value and peak to its starting point. The oldest-enqueue pair starts at
		/// a very large sentinel instead of zero, because that pair tracks a minimum rather than a
		/// maximum.
		/// </summary>
		public QueueRealTime(){
			m_Waiting              = 0;
			// DateTime.MaxValue.Ticks divided by 10,000,000 ticks per second gives the latest
			// representable date in whole seconds, roughly 3.16e11. Any real enqueue time
			// expressed in seconds is lower than this.
			m_OldestEnqueue        = DateTime.MaxValue.Ticks / 10000000L;
			m_AgentInReady         = 0;
			//
			m_PeakWaiting          = 0;
			// The peak uses the same sentinel as the live value. The first real OldestEnqueue
			// assignment is then always lower, so the minimum-tracking setter replaces it.
			m_PeakOldestEnqueue    = DateTime.MaxValue.Ticks / 10000000L;
			m_PeakAgentInReady     = 0;
			//
			m_AlertLevel		   = 0;
			m_NumericCustom1       = 0;
			m_NumericCustom2       = 0;
			m_NumericCustom3       = 0;
			m_NumericCustom4       = 0;
			m_NumericCustom5       = 0;
			m_NumericCustom6       = 0;
			m_NumericCustom7       = 0;
			m_NumericCustom8       = 0;
			m_NumericCustom9       = 0;
			m_NumericCustom10      = 0;
			//
			m_PeakAlertLevel	   = 0;
			m_PeakNumericCustom1   = 0;
			m_PeakNumericCustom2   = 0;
			m_PeakNumericCustom3   = 0;
			m_PeakNumericCustom4   = 0;
			m_PeakNumericCustom5   = 0;
			m_PeakNumericCustom6   = 0;
			m_PeakNumericCustom7   = 0;
			m_PeakNumericCustom8   = 0;
			m_PeakNumericCustom9   = 0;
			m_PeakNumericCustom10   = 0;
		}

		#region Properties

		/// <summary>
		/// Setter pattern shared by the Int32 live values. It flags a change, stores the value, and
		/// raises the peak when the new value exceeds it. Lower values never lower the peak; only
		/// reading PeakWaiting does that.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 Waiting {
			get { return m_Waiting; }
			set {
				// The flag is only ever set to true here and never cleared. Assigning the same
				// value again leaves it as it was.
				if (m_Waiting != value) Update = true;
				m_Waiting = value;
				// The peak check runs whether or not the value changed. This is harmless, because
				// an equal value cannot exceed the peak.
				if (m_PeakWaiting < value) m_PeakWaiting = value;
			}
		}

		/// <summary>
		/// Unlike the other live values, this one has a peak that records the smallest value seen
		/// rather than the largest.
		/// </summary>
		[DispatcherSerializableField]
		public Int64 OldestEnqueue {
			get { return m_OldestEnqueue; }
			set {
				if (m_OldestEnqueue != value) Update = true;
				m_OldestEnqueue = value;
				// The comparison is reversed here. For example, setting 500, then 300, then 800
				// leaves the peak at 300.
				if (m_PeakOldestEnqueue > value) m_PeakOldestEnqueue = value;
			}
		}

		/// <summary>
		/// Same maximum-tracking pattern as Waiting.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 AgentInReady {
			get { return m_AgentInReady; }
			set {
				if (m_AgentInReady != value) Update = true;
				m_AgentInReady = value;
				if (m_PeakAgentInReady < value) m_PeakAgentInReady = value;
			}
		}

		/// <summary>
		/// Same maximum-tracking pattern. For example, raising the level from 1 to 3 and back to 2
		/// leaves PeakAlertLevel at 3 until it is read.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 AlertLevel {
			get { return m_AlertLevel; }
			set { 
				if (m_AlertLevel != value) Update = true;
				m_AlertLevel = value;
				if (m_PeakAlertLevel < value) m_PeakAlertLevel = value;
			}
		}

		/// <summary>
		/// NumericCustom1 through NumericCustom10 all repeat the maximum-tracking setter, each
		/// paired with its own peak field.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 NumericCustom1 {
			get { return m_NumericCustom1; }
			set { 
				if (m_NumericCustom1 != value) Update = true;
				m_NumericCustom1 = value;
				if (m_PeakNumericCustom1 < value) m_PeakNumericCustom1 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom2 {
			get { return m_NumericCustom2; }
			set {
				if (m_NumericCustom2 != value) Update = true;
				m_NumericCustom2 = value;
				if (m_PeakNumericCustom2 < value) m_PeakNumericCustom2 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom3 {
			get { return m_NumericCustom3; }
			set { 
				if (m_NumericCustom3 != value) Update = true;
				m_NumericCustom3 = value;
				if (m_PeakNumericCustom3 < value) m_PeakNumericCustom3 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom4 {
			get { return m_NumericCustom4; }
			set { 
				if (m_NumericCustom4 != value) Update = true;
				m_NumericCustom4 = value;
				if (m_PeakNumericCustom4 < value) m_PeakNumericCustom4 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom5 {
			get { return m_NumericCustom5; }
			set { 
				if (m_NumericCustom5 != value) Update = true;
				m_NumericCustom5 = value;
				if (m_PeakNumericCustom5 < value) m_PeakNumericCustom5 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom6 {
			get { return m_NumericCustom6; }
			set { 
				if (m_NumericCustom6 != value) Update = true;
				m_NumericCustom6 = value;
				if (m_PeakNumericCustom6 < value) m_PeakNumericCustom6 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom7 {
			get { return m_NumericCustom7; }
			set { 
				if (m_NumericCustom7 != value) Update = true;
				m_NumericCustom7 = value;
				if (m_PeakNumericCustom7 < value) m_PeakNumericCustom7 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom8 {
			get { return m_NumericCustom8; }
			set { 
				if (m_NumericCustom8 != value) Update = true;
				m_NumericCustom8 = value;
				if (m_PeakNumericCustom8 < value) m_PeakNumericCustom8 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom9 {
			get { return m_NumericCustom9; }
			set { 
				if (m_NumericCustom9 != value) Update = true;
				m_NumericCustom9 = value;
				if (m_PeakNumericCustom9 < value) m_PeakNumericCustom9 = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 NumericCustom10 {
			get { return m_NumericCustom10; }
			set { 
				if (m_NumericCustom10 != value) Update = true;
				m_NumericCustom10 = value;
				if (m_PeakNumericCustom10 < value) m_PeakNumericCustom10 = value;
			}
		}

		/// <summary>
		/// Read-and-reset peak. For example, setting Waiting to 3, then 7, then 2 makes this return
		/// 7 and reset the peak to 2. If Waiting is then set to 5, the next read returns 5.
		/// PeakValue = true marks the field for the dispatcher attribute.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakWaiting {
			get { 
				Int32 peakWaiting = m_PeakWaiting;
				// The peak resets to the current value, not to zero. A value that stays constant
				// across read cycles is therefore still reported as that cycle's peak.
				m_PeakWaiting = m_Waiting;
				return peakWaiting;
			}
		}

		/// <summary>
		/// Read-and-reset for the minimum-tracking pair. It returns the smallest OldestEnqueue
		/// since the last read, or the sentinel if nothing lower was ever set, and then resets to
		/// the current value.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int64 PeakOldestEnqueue {
			get {
				Int64 peakOldestEnqueue = m_PeakOldestEnqueue;
				m_PeakOldestEnqueue = m_OldestEnqueue;
				return peakOldestEnqueue;
			}
		}

		/// <summary>
		/// Returns the highest AgentInReady since the last read, then resets to the current value.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakAgentInReady {
			get { 
				Int32 peakAgentInReady = m_PeakAgentInReady;
				m_PeakAgentInReady = m_AgentInReady;
				return peakAgentInReady;
			}
		}

		/// <summary>
		/// Same read-and-reset for the alert level.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakAlertLevel {
			get { 
				Int32 peakAlertLevel = m_PeakAlertLevel;
				m_PeakAlertLevel = m_AlertLevel;
				return peakAlertLevel;
			}
		}

		/// <summary>
		/// Each custom peak getter is identical in shape: it copies the peak, resets it to the
		/// matching live value, and returns the copy.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom1 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom1;
				m_PeakNumericCustom1 = m_NumericCustom1;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom2 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom2;
				m_PeakNumericCustom2 = m_NumericCustom2;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom3 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom3;
				m_PeakNumericCustom3 = m_NumericCustom3;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom4 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom4;
				m_PeakNumericCustom4 = m_NumericCustom4;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom5 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom5;
				m_PeakNumericCustom5 = m_NumericCustom5;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom6 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom6;
				m_PeakNumericCustom6 = m_NumericCustom6;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom7 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom7;
				m_PeakNumericCustom7 = m_NumericCustom7;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom8 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom8;
				m_PeakNumericCustom8 = m_NumericCustom8;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom9 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom9;
				m_PeakNumericCustom9 = m_NumericCustom9;
				return peakNumericCustom;
			}
		}
		
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakNumericCustom10 {
			get { 
				Int32 peakNumericCustom = m_PeakNumericCustom10;
				m_PeakNumericCustom10 = m_NumericCustom10;
				return peakNumericCustom;
			}
		}

		#endregion
		
		/// <summary>
		/// Live values backing the setters. They are assigned in the constructor rather than by
		/// initializers.
		/// </summary>
		private Int32 m_Waiting;
		private Int64 m_OldestEnqueue;
		private Int32 m_AgentInReady;
		/// <summary>
		/// Peak companions, read and reset only through the Peak properties.
		/// </summary>
		private Int32 m_PeakWaiting;
		private Int64 m_PeakOldestEnqueue;
		private Int32 m_PeakAgentInReady;
		private Int32 m_AlertLevel;
		private Int32 m_NumericCustom1;
		private Int32 m_NumericCustom2;
		private Int32 m_NumericCustom3;
		private Int32 m_NumericCustom4;
		private Int32 m_NumericCustom5;
		private Int32 m_NumericCustom6;
		private Int32 m_NumericCustom7;
		private Int32 m_NumericCustom8;
		private Int32 m_NumericCustom9;
		private Int32 m_NumericCustom10;
		private Int32 m_PeakAlertLevel;
		private Int32 m_PeakNumericCustom1;
		private Int32 m_PeakNumericCustom2;
		private Int32 m_PeakNumericCustom3;
		private Int32 m_PeakNumericCustom4;
		private Int32 m_PeakNumericCustom5;
		private Int32 m_PeakNumericCustom6;
		private Int32 m_PeakNumericCustom7;
		private Int32 m_PeakNumericCustom8;
		private Int32 m_PeakNumericCustom9;
		private Int32 m_PeakNumericCustom10;
	}
	#endregion

	#region History
	/// <summary>
	/// Queue History data object
	/// </summary>
	[
		Serializable,
		DispatcherSerializable(KeyName = "@@History", Prefix = "History")
	]
	public class QueueHistory : SupervisionBaseClass{
		/// <summary>
		/// Empty because every field in this class has an inline initializer that sets it to zero
		/// or TimeSpan.Zero.
		/// </summary>
		public QueueHistory(){
		}

		#region Properties
		/// <summary>
		/// Uses the same maximum-tracking setter as the real-time class. The history peaks start at
		/// zero, so the first positive value becomes the peak.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 Received {
			get { return m_Received; }
			set { 
				if (m_Received != value) Update = true;
				m_Received = value;
				if (m_PeakReceived < value) m_PeakReceived = value;
			}
		}
		
		/// <summary>
		/// TimeSpan supports the same != and &lt; operators, so the duration properties follow the
		/// identical pattern. A negative TimeSpan never raises the peak above zero.
		/// </summary>
		[DispatcherSerializableField]
		public TimeSpan ReceivedTime {
			get { return m_ReceivedTime; }
			set { 
				if (m_ReceivedTime != value) Update = true;
				m_ReceivedTime = value;
				if (m_PeakReceivedTime < value) m_PeakReceivedTime = value;
			}
		}

		/// <summary>
		/// Same pattern for the processed count.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 Processed {
			get { return m_Processed; }
			set {
				if (m_Processed != value) Update = true;
				m_Processed = value;
				if (m_PeakProcessed < value) m_PeakProcessed = value;
			}
		}
		
		[DispatcherSerializableField]
		public TimeSpan ProcessedTime {
			get { return m_ProcessedTime; }
			set {
				if (m_ProcessedTime != value) Update = true;
				m_ProcessedTime = value;
				if (m_PeakProcessedTime < value) m_PeakProcessedTime = value;
			}
		}
		
		/// <summary>
		/// Same pattern for the direct-processed count and, below, its duration.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 ProcessedDirect {
			get { return m_ProcessedDirect; }
			set {
				if (m_ProcessedDirect != value) Update = true;
				m_ProcessedDirect = value;
				if (m_PeakProcessedDirect < value) m_PeakProcessedDirect = value;
			}
		}
		
		[DispatcherSerializableField]
		public TimeSpan ProcessedDirectTime {
			get { return m_ProcessedDirectTime; }
			set {
				if (m_ProcessedDirectTime != value) Update = true;
				m_ProcessedDirectTime = value;
				if (m_PeakProcessedDirectTime < value) m_PeakProcessedDirectTime = value;
			}
		}
		
		/// <summary>
		/// Same pattern for the waiting-processed count and its duration.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 ProcessedWaiting {
			get { return m_ProcessedWaiting; }
			set {
				if (m_ProcessedWaiting != value) Update = true;
				m_ProcessedWaiting= value;
				if (m_PeakProcessedWaiting < value) m_PeakProcessedWaiting = value;
			}
		}
		
		[DispatcherSerializableField]
		public TimeSpan ProcessedWaitingTime {
			get { return m_ProcessedWaitingTime; }
			set {
				if (m_ProcessedWaitingTime != value) Update = true;
				m_ProcessedWaitingTime = value;
				if (m_PeakProcessedWaitingTime < value) m_PeakProcessedWaitingTime = value;
			}
		}
		
		/// <summary>
		/// Same pattern for the overflow-processed count and its duration.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 ProcessedOverflow {
			get { return m_ProcessedOverflow; }
			set {
				if (m_ProcessedOverflow != value) Update = true;
				m_ProcessedOverflow = value;
				if (m_PeakProcessedOverflow < value) m_PeakProcessedOverflow = value;
			}
		}
		
		[DispatcherSerializableField]
		public TimeSpan ProcessedOverflowTime {
			get { return m_ProcessedOverflowTime; }
			set {
				if (m_ProcessedOverflowTime != value) Update = true;
				m_ProcessedOverflowTime = value;
				if (m_PeakProcessedOverflowTime < value) m_PeakProcessedOverflowTime = value;
			}
		}
		
		/// <summary>
		/// Same pattern for the abandoned count and its duration.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 Abandoned {
			get { return m_Abandoned; }
			set {
				if (m_Abandoned != value) Update = true;
				m_Abandoned = value;
				if (m_PeakAbandoned < value) m_PeakAbandoned = value;
			}
		}
		
		[DispatcherSerializableField]
		public TimeSpan AbandonedTime {
			get { return m_AbandonedTime; }
			set {
				if (m_AbandonedTime != value) Update = true;
				m_AbandonedTime = value;
				if (m_PeakAbandonedTime < value) m_PeakAbandonedTime = value;
			}
		}
		
		/// <summary>
		/// This value is itself a maximum, and it still has its own peak. The peak holds the
		/// largest MaxQueueSize assigned since the last PeakMaxQueueSize read.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 MaxQueueSize {
			get { return m_MaxQueueSize; }
			set {
				if (m_MaxQueueSize != value) Update = true;
				m_MaxQueueSize = value;
				if (m_PeakMaxQueueSize < value) m_PeakMaxQueueSize = value;
			}
		}
		
		/// <summary>
		/// Same layering as MaxQueueSize, applied to a duration.
		/// </summary>
		[DispatcherSerializableField]
		public TimeSpan MaxWaitingTime {
			get { return m_MaxWaitingTime; }
			set {
				if (m_MaxWaitingTime != value) Update = true;
				m_MaxWaitingTime = value;
				if (m_PeakMaxWaitingTime < value) m_PeakMaxWaitingTime = value;
			}
		}

		/// <summary>
		/// The three SLA values are Int32 like the other counters, and their setters track peaks
		/// the same way.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 Sla_HandledInTime {
			get { return m_Sla_HandledInTime; }
			set { 
				if (m_Sla_HandledInTime != value) Update = true;
				m_Sla_HandledInTime = value;
				if (m_PeakSla_HandledInTime < value) m_PeakSla_HandledInTime = value;
			}
		}
		
		/// <summary>
		/// The value is an Int32 but the peak field is a Double. The comparison and assignment
		/// widen the integer implicitly, so the peak always holds a whole number.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 Sla_RatioToHandle {
			get { return m_Sla_RatioToHandle; }
			set { 
				if (m_Sla_RatioToHandle != value) Update = true;
				m_Sla_RatioToHandle = value;
				if (m_PeakSla_RatioToHandle < value) m_PeakSla_RatioToHandle = value;
			}
		}
		
		[DispatcherSerializableField]
		public Int32 Sla_RatioHandledInTime {
			get { return m_Sla_RatioHandledInTime; }
			set { 
				if (m_Sla_RatioHandledInTime != value) Update = true;
				m_Sla_RatioHandledInTime = value;
				if (m_PeakSla_RatioHandledInTime < value) m_PeakSla_RatioHandledInTime = value;
			}
		}

		#region Peak Properties Received
		/// <summary>
		/// Read-and-reset peak for Received. For example, setting Received to 10 and then 4 makes
		/// this return 10 and leave the peak at 4.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakReceived { 
			get {
				Int32 peakValue = m_PeakReceived;
				m_PeakReceived = m_Received;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties Received Time
		/// <summary>
		/// Duration version of the same read-and-reset. It returns the longest ReceivedTime since
		/// the last read.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakReceivedTime { 
			get {
				TimeSpan peakValue = m_PeakReceivedTime;
				m_PeakReceivedTime = m_ReceivedTime;
				return peakValue;
			}
		}
		#endregion
		
		#region Peak Properties Processed
		/// <summary>
		/// Same read-and-reset as PeakReceived, for the processed count and, below, its duration.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakProcessed { 
			get {
				Int32 peakValue = m_PeakProcessed;
				m_PeakProcessed = m_Processed;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties Processed Time
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakProcessedTime { 
			get {
				TimeSpan peakValue = m_PeakProcessedTime;
				m_PeakProcessedTime = m_ProcessedTime;
				return peakValue;
			}
		}
		#endregion
		
		#region Peak Properties Processed Direct
		/// <summary>
		/// Same read-and-reset, for the direct-processed count and its duration.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakProcessedDirect { 
			get {
				Int32 peakValue = m_PeakProcessedDirect;
				m_PeakProcessedDirect = m_ProcessedDirect;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties Processed Direct Time
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakProcessedDirectTime { 
			get {
				TimeSpan peakValue = m_PeakProcessedDirectTime;
				m_PeakProcessedDirectTime = m_ProcessedDirectTime;
				return peakValue;
			}
		}
		#endregion
		
		#region Peak Properties Processed Waiting
		/// <summary>
		/// Same read-and-reset, for the waiting-processed count and its duration.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakProcessedWaiting { 
			get {
				Int32 peakValue = m_PeakProcessedWaiting;
				m_PeakProcessedWaiting = m_ProcessedWaiting;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties Processed Waiting Time
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakProcessedWaitingTime { 
			get {
				TimeSpan peakValue = m_PeakProcessedWaitingTime;
				m_PeakProcessedWaitingTime = m_ProcessedWaitingTime;
				return peakValue;
			}
		}
		#endregion
		
		#region Peak Properties Processed Overflow
		/// <summary>
		/// Same read-and-reset, for the overflow-processed count and its duration.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakProcessedOverflow { 
			get {
				Int32 peakValue = m_PeakProcessedOverflow;
				m_PeakProcessedOverflow = m_ProcessedOverflow;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties Processed Overflow Time
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakProcessedOverflowTime { 
			get {
				TimeSpan peakValue = m_PeakProcessedOverflowTime;
				m_PeakProcessedOverflowTime = m_ProcessedOverflowTime;
				return peakValue;
			}
		}
		#endregion
		
		#region Peak Properties Abandoned
		/// <summary>
		/// Same read-and-reset, for the abandoned count and its duration.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakAbandoned { 
			get {
				Int32 peakValue = m_PeakAbandoned;
				m_PeakAbandoned = m_Abandoned;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties Abandoned Time
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakAbandonedTime { 
			get {
				TimeSpan peakValue = m_PeakAbandonedTime;
				m_PeakAbandonedTime = m_AbandonedTime;
				return peakValue;
			}
		}
		#endregion
		
		#region Peak Properties Max Queue Size
		/// <summary>
		/// Returns the largest MaxQueueSize since the last read, then resets the peak to the
		/// current MaxQueueSize.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public Int32 PeakMaxQueueSize { 
			get {
				Int32 peakValue = m_PeakMaxQueueSize;
				m_PeakMaxQueueSize = m_MaxQueueSize;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties Max Waiting Time
		/// <summary>
		/// Same as PeakMaxQueueSize for the waiting-time maximum.
		/// </summary>
		[DispatcherSerializableField(PeakValue = true)]
		public TimeSpan PeakMaxWaitingTime { 
			get {
				TimeSpan peakValue = m_PeakMaxWaitingTime;
				m_PeakMaxWaitingTime = m_MaxWaitingTime;
				return peakValue;
			}
		}
		#endregion

		#region Peak Properties SLA - Handled In Time
		/// <summary>
		/// Resets on read like the other peaks. Its attribute carries no PeakValue setting, unlike
		/// the peak properties above.
		/// </summary>
		[DispatcherSerializableField]
		public Int32 PeakSla_HandledInTime {
			get { 
				Int32 peakValue = m_PeakSla_HandledInTime;
				m_PeakSla_HandledInTime = m_Sla_HandledInTime;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties SLA - Ratio To Handle
		/// <summary>
		/// Exposed as Double because the backing peak field is Double. The live value it resets to
		/// is an Int32, widened on assignment.
		/// </summary>
		[DispatcherSerializableField]
		public Double PeakSla_RatioToHandle {
			get { 
				Double peakValue = m_PeakSla_RatioToHandle;
				m_PeakSla_RatioToHandle = m_Sla_RatioToHandle;
				return peakValue;
			}
		}
		#endregion
		#region Peak Properties SLA - Ratio Handled In Time
		/// <summary>
		/// Same read-and-reset as PeakSla_RatioToHandle, returning a Double that holds a widened
		/// Int32 value.
		/// </summary>
		[DispatcherSerializableField]
		public Double PeakSla_RatioHandledInTime {
			get {
				Double peakValue = m_PeakSla_RatioHandledInTime;
				m_PeakSla_RatioHandledInTime = m_Sla_RatioHandledInTime;
				return peakValue;
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// Inline initializers give a new instance all-zero counters and durations. ResetStatistics
		/// relies on this when it builds a replacement.
		/// </summary>
		private Int32 m_Received					= 0;
		private TimeSpan m_ReceivedTime 			= TimeSpan.Zero;
		private Int32 m_Processed					= 0;
		private TimeSpan m_ProcessedTime 			= TimeSpan.Zero;
		private Int32 m_ProcessedDirect				= 0;
		private TimeSpan m_ProcessedDirectTime 		= TimeSpan.Zero;
		private Int32 m_ProcessedWaiting			= 0;
		private TimeSpan m_ProcessedWaitingTime 	= TimeSpan.Zero;
		private Int32 m_ProcessedOverflow			= 0;
		private TimeSpan m_ProcessedOverflowTime 	= TimeSpan.Zero;
		private Int32 m_Abandoned					= 0;
		private TimeSpan m_AbandonedTime 			= TimeSpan.Zero;
		private Int32 m_MaxQueueSize				= 0;
		private TimeSpan m_MaxWaitingTime 			= TimeSpan.Zero;

		/// <summary>
		/// The peaks start at zero as well, so the first value read reflects only what the setters
		/// have assigned since construction.
		/// </summary>
		private Int32 m_PeakReceived				= 0;
		private TimeSpan m_PeakReceivedTime 		= TimeSpan.Zero;
		private Int32 m_PeakProcessed				= 0;
		private TimeSpan m_PeakProcessedTime 		= TimeSpan.Zero;
		private Int32 m_PeakProcessedDirect			= 0;
		private TimeSpan m_PeakProcessedDirectTime 	= TimeSpan.Zero;
		private Int32 m_PeakProcessedWaiting		= 0;
		private TimeSpan m_PeakProcessedWaitingTime = TimeSpan.Zero;
		private Int32 m_PeakProcessedOverflow		= 0;
		private TimeSpan m_PeakProcessedOverflowTime= TimeSpan.Zero;
		private Int32 m_PeakAbandoned				= 0;
		private TimeSpan m_PeakAbandonedTime 		= TimeSpan.Zero;
		private Int32 m_PeakMaxQueueSize			= 0;
		private TimeSpan m_PeakMaxWaitingTime 		= TimeSpan.Zero;
		
		/// <summary>
		/// Live SLA values, all Int32.
		/// </summary>
		private Int32 m_Sla_HandledInTime 			= 0;
		private Int32 m_Sla_RatioToHandle 			= 0;
		private Int32 m_Sla_RatioHandledInTime 		= 0;

		/// <summary>
		/// Two of the SLA peaks are Double while their live values are Int32. See the setters above
		/// for how the values cross over.
		/// </summary>
		private Int32 m_PeakSla_HandledInTime 		= 0;
		private Double m_PeakSla_RatioToHandle 		= 0;
		private Double m_PeakSla_RatioHandledInTime = 0;
	}
	#endregion

	/// <summary>
	/// Queue data object
	/// </summary>
	[
		Serializable,
		DispatcherSerializable(KeyName = "@@Parameters")
	]
	public class Queue : SupervisionBaseClass
	{
		/// <summary>
		/// Creates both statistics objects up front, so RealTime and History are non-null unless a
		/// caller later assigns null through their setters.
		/// </summary>
		public Queue(){
			m_RealTime = new QueueRealTime();
			m_History = new QueueHistory();
		}

		#region Properties

		/// <summary>
		/// The parameter setters flag changes the same way as the statistics, but they have no peak
		/// tracking.
		/// </summary>
		[DispatcherSerializableField]
		public String Id {
			get { return m_Id; }
			set { 
				// String != compares by value in C#. Reassigning an equal string does not set the
				// flag, while a change to or from null does.
				if (m_Id != value) Update = true;
				m_Id = value;
			}
		}

		/// <summary>
		/// The id a targeted state machine reset names.
		/// </summary>
		public String Sup_Id {
			// Read-only alias that returns the same backing field as Id.
			get { return m_Id; }
		}

		[DispatcherSerializableField]
		public String Description {
			get { return m_Description; }
			set { 
				if (m_Description != value) Update = true;
				m_Description = value;
			}
		}

		/// <summary>
		/// Same change-flag pattern as Id and Description.
		/// </summary>
		[DispatcherSerializableField]
		public String GroupKey {
			get { return m_GroupKey; }
			set { 
				if (m_GroupKey != value) Update = true;
				m_GroupKey = value;
			}
		}

		/// <summary>
		/// Enum comparison. The flag is set only when the assigned member differs from the stored
		/// one.
		/// </summary>
		[DispatcherSerializableField]
		public ZalriRex.Data.QueueType Type {
			get { return m_Type; }
			set { 
				if (m_Type != value) Update = true;
				m_Type = value;
			}
		}
		
		/// <summary>
		/// Replacing RealTime or History does not set this object's Update flag. Only the replaced
		/// object carries its own flag.
		/// </summary>
		public QueueRealTime RealTime {
			get { return m_RealTime; }
			set { m_RealTime = value; }
		}

		/// <summary>
		/// Same as RealTime: assigning here never sets Update on the Queue.
		/// </summary>
		public QueueHistory History {
			get { return m_History; }
			set { m_History = value; }
		}

		/// <summary>
		/// Swaps in fresh instances, so every live value, peak and child Update flag returns to its
		/// constructor state. Any caller still holding the old RealTime or History objects keeps
		/// the old values, because those objects are not cleared, only detached.
		/// </summary>
		internal void ResetStatistics()
		{
			m_RealTime = new QueueRealTime();
			m_History = new QueueHistory();
		}
		#endregion

		private String m_Id;
		private String m_Description;
		private String m_GroupKey;
		/// <summary>
		/// A new Queue starts as Standard, and the Type setter flags a change only when moved away
		/// from that value.
		/// </summary>
		private ZalriRex.Data.QueueType m_Type = ZalriRex.Data.QueueType.Standard;
		private QueueRealTime m_RealTime;
		private QueueHistory m_History;
	}
}
