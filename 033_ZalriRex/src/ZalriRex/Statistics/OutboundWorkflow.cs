/*
 * Keeps the outbound activity's statistics as in-memory counters: current per-state counts in
 * OutboundRealTime, cumulative counts and TimeSpan totals in OutboundHistory, and the activity's
 * own mode and running flag in Outbound. Each setter that has a paired peak field stores the new
 * value and raises that peak whenever the value exceeds it. Most setters also set the inherited
 * Update flag when the value actually changes. Each Peak property is read-and-reset: it returns
 * the highest value seen since the previous read, then lowers the peak to the current value, so
 * consecutive readings cover consecutive intervals. Outbound's constructor creates one
 * OutboundRealTime, one OutboundHistory and one Production and exposes them as replaceable
 * properties.
 */
using System;

using ZalriRex.Supervision;
using CREventsLink;

namespace ZalriRex.Statistics
{
    /// <summary>
    /// Current counters, each paired with a peak field. The nine state counters and AlertLevel
    /// raise Update on change. The ten NumericCustom values do not raise Update.
    /// ActiveTargetedCallbacks raises Update but keeps no peak.
    /// </summary>
    [Serializable, DispatcherSerializable(KeyName = "@@RealTime", Prefix = "RealTime")]
    public class OutboundRealTime : SupervisionBaseClass
    {
        /// <summary>
        /// Current values, written only through the setters below. All start at 0, so a fresh
        /// instance reports zero in every state until something assigns them.
        /// </summary>
        private int m_SystemPreprocessing = 0;
        private int m_Closing = 0;
        private int m_Ivr = 0;
        private int m_Waiting = 0;
        private int m_Online = 0;
        private int m_Wrapup = 0;
        private int m_Transfer = 0;
        private int m_Overflowing = 0;
        private int m_Preview = 0;

        /// <summary>
        /// Highest value seen since the matching Peak property was last read. A setter can only
        /// raise it, and a Peak getter moves it to the current value. Because it starts at 0, a
        /// counter that is only ever given negative values leaves its peak at 0 until the first
        /// read.
        /// </summary>
        private int m_PeakSystemPreprocessing = 0;
        private int m_PeakClosing = 0;
        private int m_PeakIvr = 0;
        private int m_PeakWaiting = 0;
        private int m_PeakOnline = 0;
        private int m_PeakWrapup = 0;
        private int m_PeakTransfer = 0;
        private int m_PeakOverflowing = 0;
        private int m_PeakPreview = 0;

        /// <summary>
        /// AlertLevel and the ten NumericCustom values follow the same current-plus-peak pattern as
        /// the state counters above.
        /// </summary>
        private int m_AlertLevel = 0;
        private int m_NumericCustom1 = 0;
        private int m_NumericCustom2 = 0;
        private int m_NumericCustom3 = 0;
        private int m_NumericCustom4 = 0;
        private int m_NumericCustom5 = 0;
        private int m_NumericCustom6 = 0;
        private int m_NumericCustom7 = 0;
        private int m_NumericCustom8 = 0;
        private int m_NumericCustom9 = 0;
        private int m_NumericCustom10 = 0;

        /// <summary>
        /// Peak partners of the fields above. Each is handed out and reset by PeakAlertLevel or the
        /// matching PeakNumericCustom getter.
        /// </summary>
        private int m_PeakAlertLevel = 0;
        private int m_PeakNumericCustom1 = 0;
        private int m_PeakNumericCustom2 = 0;
        private int m_PeakNumericCustom3 = 0;
        private int m_PeakNumericCustom4 = 0;
        private int m_PeakNumericCustom5 = 0;
        private int m_PeakNumericCustom6 = 0;
        private int m_PeakNumericCustom7 = 0;
        private int m_PeakNumericCustom8 = 0;
        private int m_PeakNumericCustom9 = 0;
        private int m_PeakNumericCustom10 = 0;

        /// <summary>
        /// Has no peak partner and no Peak property, so only its current value is ever exposed.
        /// </summary>
        private int m_ActiveTargetedCallbacks = 0;

        /// <summary>
        /// Only calls the base constructor, so every counter and peak keeps its zero initializer.
        /// </summary>
        public OutboundRealTime() : base() { }

        /// <summary>
        /// Setter order matters. The change test compares against the old value, so it must run
        /// before the store, and the peak test runs after it. Example: with current 2 and peak 5,
        /// assigning 7 sets Update, current 7 and peak 7. Assigning 7 again changes nothing and
        /// leaves Update as it was.
        /// </summary>
        [DispatcherSerializableField]
        public int SystemPreprocessing
        {
            get { return m_SystemPreprocessing; }
            set
            {
                // Update is only ever set to true here, never cleared, so an unchanged assignment
                // keeps whatever state the flag already had.
                if (m_SystemPreprocessing != value) Update = true;
                m_SystemPreprocessing = value;
                // The test is strictly greater. A value equal to or below the peak leaves it
                // alone, so when the counter falls from 9 to 3 the peak stays 9 until
                // PeakSystemPreprocessing is read.
                if (m_PeakSystemPreprocessing < value) m_PeakSystemPreprocessing = value;
            }
        }

        /// <summary>
        /// Same pattern as SystemPreprocessing. The peak kept here is reported and reset by
        /// PeakClosing.
        /// </summary>
        [DispatcherSerializableField]
        public int Closing
        {
            get { return m_Closing; }
            set
            {
                if (m_Closing != value) Update = true;
                m_Closing = value;
                if (m_PeakClosing < value) m_PeakClosing = value;
            }
        }

        /// <summary>
        /// Same pattern. Lowering Ivr never lowers its peak; only a read of PeakIvr does.
        /// </summary>
        [DispatcherSerializableField]
        public int Ivr
        {
            get { return m_Ivr; }
            set
            {
                if (m_Ivr != value) Update = true;
                m_Ivr = value;
                if (m_PeakIvr < value) m_PeakIvr = value;
            }
        }

        /// <summary>
        /// Example: assigning 3, then 7, then 4 leaves Waiting at 4 and the peak at 7. The next
        /// read of PeakWaiting returns 7 and drops the peak to 4.
        /// </summary>
        [DispatcherSerializableField]
        public int Waiting
        {
            get { return m_Waiting; }
            set
            {
                if (m_Waiting != value) Update = true;
                m_Waiting = value;
                if (m_PeakWaiting < value) m_PeakWaiting = value;
            }
        }

        /// <summary>
        /// The setter replaces the count rather than adding to it, so whatever value is assigned
        /// becomes the new Online count and the candidate for its peak.
        /// </summary>
        [DispatcherSerializableField]
        public int Online
        {
            get { return m_Online; }
            set
            {
                if (m_Online != value) Update = true;
                m_Online = value;
                if (m_PeakOnline < value) m_PeakOnline = value;
            }
        }

        /// <summary>
        /// The property is spelled WrapUp while its fields use m_Wrapup. PeakWrapUp reads the same
        /// m_PeakWrapup field.
        /// </summary>
        [DispatcherSerializableField]
        public int WrapUp
        {
            get { return m_Wrapup; }
            set
            {
                if (m_Wrapup != value) Update = true;
                m_Wrapup = value;
                if (m_PeakWrapup < value) m_PeakWrapup = value;
            }
        }

        /// <summary>
        /// Same pattern. Its peak is reported by PeakTransfer.
        /// </summary>
        [DispatcherSerializableField]
        public int Transfer
        {
            get { return m_Transfer; }
            set
            {
                if (m_Transfer != value) Update = true;
                m_Transfer = value;
                if (m_PeakTransfer < value) m_PeakTransfer = value;
            }
        }

        /// <summary>
        /// Same pattern. Its peak is reported by PeakOverflowing.
        /// </summary>
        [DispatcherSerializableField]
        public int Overflowing
        {
            get { return m_Overflowing; }
            set
            {
                if (m_Overflowing != value) Update = true;
                m_Overflowing = value;
                if (m_PeakOverflowing < value) m_PeakOverflowing = value;
            }
        }

        /// <summary>
        /// Same pattern. Its peak is reported by PeakPreview.
        /// </summary>
        [DispatcherSerializableField]
        public int Preview
        {
            get { return m_Preview; }
            set
            {
                if (m_Preview != value) Update = true;
                m_Preview = value;
                if (m_PeakPreview < value) m_PeakPreview = value;
            }
        }

        /// <summary>
        /// Tracked like the state counters, including Update on change. Its peak is reported by
        /// PeakAlertLevel.
        /// </summary>
        [DispatcherSerializableField]
        public int AlertLevel
        {
            get { return m_AlertLevel; }
            set
            {
                if (m_AlertLevel != value) Update = true;
                m_AlertLevel = value;
                if (m_PeakAlertLevel < value) m_PeakAlertLevel = value;
            }
        }

        /// <summary>
        /// Unlike the state counters, this setter never touches Update, so changing only
        /// NumericCustom values leaves the flag as it was. The peak is still raised and is read
        /// through PeakNumericCustom1. NumericCustom2 to NumericCustom10 behave the same way.
        /// </summary>
        [DispatcherSerializableField]
        public int NumericCustom1
        {
            get { return m_NumericCustom1; }
            set
            {
                m_NumericCustom1 = value;
                if (m_PeakNumericCustom1 < value) m_PeakNumericCustom1 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom2
        {
            get { return m_NumericCustom2; }
            set
            {
                m_NumericCustom2 = value;
                if (m_PeakNumericCustom2 < value) m_PeakNumericCustom2 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom3
        {
            get { return m_NumericCustom3; }
            set
            {
                m_NumericCustom3 = value;
                if (m_PeakNumericCustom3 < value) m_PeakNumericCustom3 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom4
        {
            get { return m_NumericCustom4; }
            set
            {
                m_NumericCustom4 = value;
                if (m_PeakNumericCustom4 < value) m_PeakNumericCustom4 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom5
        {
            get { return m_NumericCustom5; }
            set
            {
                m_NumericCustom5 = value;
                if (m_PeakNumericCustom5 < value) m_PeakNumericCustom5 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom6
        {
            get { return m_NumericCustom6; }
            set
            {
                m_NumericCustom6 = value;
                if (m_PeakNumericCustom6 < value) m_PeakNumericCustom6 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom7
        {
            get { return m_NumericCustom7; }
            set
            {
                m_NumericCustom7 = value;
                if (m_PeakNumericCustom7 < value) m_PeakNumericCustom7 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom8
        {
            get { return m_NumericCustom8; }
            set
            {
                m_NumericCustom8 = value;
                if (m_PeakNumericCustom8 < value) m_PeakNumericCustom8 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom9
        {
            get { return m_NumericCustom9; }
            set
            {
                m_NumericCustom9 = value;
                if (m_PeakNumericCustom9 < value) m_PeakNumericCustom9 = value;
            }
        }

        [DispatcherSerializableField]
        public int NumericCustom10
        {
            get { return m_NumericCustom10; }
            set
            {
                m_NumericCustom10 = value;
                if (m_PeakNumericCustom10 < value) m_PeakNumericCustom10 = value;
            }
        }

        /// <summary>
        /// Raises Update on change but records no peak, so a spike between two readings is not kept
        /// anywhere.
        /// </summary>
        [DispatcherSerializableField]
        public int ActiveTargetedCallbacks
        {
            get { return m_ActiveTargetedCallbacks; }
            set
            {
                if (m_ActiveTargetedCallbacks != value) Update = true;
                m_ActiveTargetedCallbacks = value;
            }
        }

        /// <summary>
        /// Read-and-reset. The getter returns the highest value since the previous read, then
        /// lowers the peak to the current value rather than to 0, so the next interval starts from
        /// the present count. Two reads in a row can give different answers, and any reader, a
        /// debugger watch included, consumes the peak.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakSystemPreprocessing
        {
            get
            {
                // The peak must be copied before the reset below, or the getter would return the
                // current value. Example: with current 4 and peak 9, the getter returns 9 and
                // leaves the peak at 4.
                var result = m_PeakSystemPreprocessing;
                m_PeakSystemPreprocessing = m_SystemPreprocessing;
                return result;
            }
        }

        /// <summary>
        /// With no assignments since the last read, this returns the current Closing value, because
        /// the previous read set the peak to exactly that.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakClosing
        {
            get
            {
                var result = m_PeakClosing;
                m_PeakClosing = m_Closing;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to the current Ivr.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakIvr
        {
            get
            {
                var result = m_PeakIvr;
                m_PeakIvr = m_Ivr;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakWaiting
        {
            get
            {
                var result = m_PeakWaiting;
                m_PeakWaiting = m_Waiting;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule. A count that stays high is reported again at the next read,
        /// because the reset keeps it.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakOnline
        {
            get
            {
                var result = m_PeakOnline;
                m_PeakOnline = m_Online;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakWrapUp
        {
            get
            {
                var result = m_PeakWrapup;
                m_PeakWrapup = m_Wrapup;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to the current Transfer.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakTransfer
        {
            get
            {
                var result = m_PeakTransfer;
                m_PeakTransfer = m_Transfer;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to the current Overflowing.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakOverflowing
        {
            get
            {
                var result = m_PeakOverflowing;
                m_PeakOverflowing = m_Overflowing;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to the current Preview.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakPreview
        {
            get
            {
                var result = m_PeakPreview;
                m_PeakPreview = m_Preview;
                return result;
            }
        }

        /// <summary>
        /// Reset to the current AlertLevel, so a level that is still raised is reported again at
        /// the next read.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakAlertLevel
        {
            get
            {
                var result = m_PeakAlertLevel;
                m_PeakAlertLevel = m_AlertLevel;
                return result;
            }
        }

        /// <summary>
        /// Resets its peak on read like the others, even though the NumericCustom setters never
        /// raise Update.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom1
        {
            get
            {
                var result = m_PeakNumericCustom1;
                m_PeakNumericCustom1 = m_NumericCustom1;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom2
        {
            get
            {
                var result = m_PeakNumericCustom2;
                m_PeakNumericCustom2 = m_NumericCustom2;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom3
        {
            get
            {
                var result = m_PeakNumericCustom3;
                m_PeakNumericCustom3 = m_NumericCustom3;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom4
        {
            get
            {
                var result = m_PeakNumericCustom4;
                m_PeakNumericCustom4 = m_NumericCustom4;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom5
        {
            get
            {
                var result = m_PeakNumericCustom5;
                m_PeakNumericCustom5 = m_NumericCustom5;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom6
        {
            get
            {
                var result = m_PeakNumericCustom6;
                m_PeakNumericCustom6 = m_NumericCustom6;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom7
        {
            get
            {
                var result = m_PeakNumericCustom7;
                m_PeakNumericCustom7 = m_NumericCustom7;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom8
        {
            get
            {
                var result = m_PeakNumericCustom8;
                m_PeakNumericCustom8 = m_NumericCustom8;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom9
        {
            get
            {
                var result = m_PeakNumericCustom9;
                m_PeakNumericCustom9 = m_NumericCustom9;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakNumericCustom10
        {
            get
            {
                var result = m_PeakNumericCustom10;
                m_PeakNumericCustom10 = m_NumericCustom10;
                return result;
            }
        }
    }

    /// <summary>
    /// Counts and matching TimeSpan totals, each with a peak. Every setter in this class raises
    /// Update on change and raises its peak. OverflowedCount and OverflowedContact are the only
    /// counts with no TimeSpan partner.
    /// </summary>
    [Serializable, DispatcherSerializable(KeyName = "@@History", Prefix = "History")]
    public class OutboundHistory : SupervisionBaseClass
    {
        /// <summary>
        /// Each count is paired with a TimeSpan in the next field. default(TimeSpan) is
        /// TimeSpan.Zero, so durations start at zero just like the counts.
        /// </summary>
        private int m_Dialed = 0;
        private TimeSpan m_DialedTime = default(TimeSpan);

        private int m_EndInSystemProcessing = 0;
        private TimeSpan m_EndInSystemProcessingTime = default(TimeSpan);

        private int m_EndInIvr = 0;
        private TimeSpan m_EndInIvrTime = default(TimeSpan);

        private int m_IvrFinish = 0;
        private TimeSpan m_IvrFinishTime = default(TimeSpan);

        private int m_IvrAbandon = 0;
        private TimeSpan m_IvrAbandonTime = default(TimeSpan);

        private int m_Abandoned = 0;
        private TimeSpan m_AbandonedTime = default(TimeSpan);

        /// <summary>
        /// Two separate counts with no duration fields.
        /// </summary>
        private int m_OverflowedCount = 0;
        private int m_OverflowedContact = 0;

        private int m_ToAgent = 0;
        private TimeSpan m_ToAgentTime = default(TimeSpan);

        private int m_Direct = 0;
        private TimeSpan m_DirectTime = default(TimeSpan);

        private int m_Waiting = 0;
        private TimeSpan m_WaitingTime = default(TimeSpan);

        private int m_Transfer = 0;
        private TimeSpan m_TransferTime = default(TimeSpan);

        /// <summary>
        /// Peak fields mirror the current fields one for one. Setters raise them, and the Peak
        /// getters reset them to the current value.
        /// </summary>
        private int m_PeakDialed = 0;
        private TimeSpan m_PeakDialedTime = default(TimeSpan);

        private int m_PeakEndInSystemProcessing = 0;
        private TimeSpan m_PeakEndInSystemProcessingTime = default(TimeSpan);

        private int m_PeakEndInIvr = 0;
        private TimeSpan m_PeakEndInIvrTime = default(TimeSpan);

        private int m_PeakIvrFinish = 0;
        private TimeSpan m_PeakIvrFinishTime = default(TimeSpan);

        private int m_PeakIvrAbandon = 0;
        private TimeSpan m_PeakIvrAbandonTime = default(TimeSpan);

        private int m_PeakAbandoned = 0;
        private TimeSpan m_PeakAbandonedTime = default(TimeSpan);

        private int m_PeakOverflowedCount = 0;
        private int m_PeakOverflowedContact = 0;

        private int m_PeakToAgent = 0;
        private TimeSpan m_PeakToAgentTime = default(TimeSpan);

        private int m_PeakDirect = 0;
        private TimeSpan m_PeakDirectTime = default(TimeSpan);

        private int m_PeakWaiting = 0;
        private TimeSpan m_PeakWaitingTime = default(TimeSpan);

        private int m_PeakTransfer = 0;
        private TimeSpan m_PeakTransferTime = default(TimeSpan);

        /// <summary>
        /// Only the base constructor runs, so all counts and durations keep their zero
        /// initializers.
        /// </summary>
        public OutboundHistory() : base() { }

        /// <summary>
        /// The setter stores what it is given rather than adding to the previous count, so a caller
        /// must pass the full total. Assigning a lower total does not lower the peak until
        /// PeakDialed is read.
        /// </summary>
        [DispatcherSerializableField]
        public int Dialed
        {
            get { return m_Dialed; }
            set
            {
                if (m_Dialed != value) Update = true;
                m_Dialed = value;
                if (m_PeakDialed < value) m_PeakDialed = value;
            }
        }

        /// <summary>
        /// TimeSpan comparison orders by ticks, so the peak is the longest duration assigned since
        /// the last read. A negative TimeSpan never replaces a zero peak.
        /// </summary>
        [DispatcherSerializableField]
        public TimeSpan DialedTime
        {
            get { return m_DialedTime; }
            set
            {
                if (m_DialedTime != value) Update = true;
                m_DialedTime = value;
                if (m_PeakDialedTime < value) m_PeakDialedTime = value;
            }
        }

        /// <summary>
        /// Same count pattern as Dialed. Its peak is reported by PeakEndInSystemProcessing.
        /// </summary>
        [DispatcherSerializableField]
        public int EndInSystemProcessing
        {
            get { return m_EndInSystemProcessing; }
            set
            {
                if (m_EndInSystemProcessing != value) Update = true;
                m_EndInSystemProcessing = value;
                if (m_PeakEndInSystemProcessing < value) m_PeakEndInSystemProcessing = value;
            }
        }

        [DispatcherSerializableField]
        public TimeSpan EndInSystemProcessingTime
        {
            get { return m_EndInSystemProcessingTime; }
            set
            {
                if (m_EndInSystemProcessingTime != value) Update = true;
                m_EndInSystemProcessingTime = value;
                if (m_PeakEndInSystemProcessingTime < value) m_PeakEndInSystemProcessingTime = value;
            }
        }

        /// <summary>
        /// Same count pattern. Its duration partner is EndInIvrTime, and each keeps its own peak.
        /// </summary>
        [DispatcherSerializableField]
        public int EndInIvr
        {
            get { return m_EndInIvr; }
            set
            {
                if (m_EndInIvr != value) Update = true;
                m_EndInIvr = value;
                if (m_PeakEndInIvr < value) m_PeakEndInIvr = value;
            }
        }

        [DispatcherSerializableField]
        public TimeSpan EndInIvrTime
        {
            get { return m_EndInIvrTime; }
            set
            {
                if (m_EndInIvrTime != value) Update = true;
                m_EndInIvrTime = value;
                if (m_PeakEndInIvrTime < value) m_PeakEndInIvrTime = value;
            }
        }

        /// <summary>
        /// Same count pattern. Its peak is reported by PeakIvrFinish.
        /// </summary>
        [DispatcherSerializableField]
        public int IvrFinish
        {
            get { return m_IvrFinish; }
            set
            {
                if (m_IvrFinish != value) Update = true;
                m_IvrFinish = value;
                if (m_PeakIvrFinish < value) m_PeakIvrFinish = value;
            }
        }

        [DispatcherSerializableField]
        public TimeSpan IvrFinishTime
        {
            get { return m_IvrFinishTime; }
            set
            {
                if (m_IvrFinishTime != value) Update = true;
                m_IvrFinishTime = value;
                if (m_PeakIvrFinishTime < value) m_PeakIvrFinishTime = value;
            }
        }

        /// <summary>
        /// Same count pattern. Its duration partner is IvrAbandonTime.
        /// </summary>
        [DispatcherSerializableField]
        public int IvrAbandon
        {
            get { return m_IvrAbandon; }
            set
            {
                if (m_IvrAbandon != value) Update = true;
                m_IvrAbandon = value;
                if (m_PeakIvrAbandon < value) m_PeakIvrAbandon = value;
            }
        }

        [DispatcherSerializableField]
        public TimeSpan IvrAbandonTime
        {
            get { return m_IvrAbandonTime; }
            set
            {
                if (m_IvrAbandonTime != value) Update = true;
                m_IvrAbandonTime = value;
                if (m_PeakIvrAbandonTime < value) m_PeakIvrAbandonTime = value;
            }
        }

        /// <summary>
        /// Same count pattern. Its peak is reported by PeakAbandoned.
        /// </summary>
        [DispatcherSerializableField]
        public int Abandoned
        {
            get { return m_Abandoned; }
            set
            {
                if (m_Abandoned != value) Update = true;
                m_Abandoned = value;
                if (m_PeakAbandoned < value) m_PeakAbandoned = value;
            }
        }

        [DispatcherSerializableField]
        public TimeSpan AbandonedTime
        {
            get { return m_AbandonedTime; }
            set
            {
                if (m_AbandonedTime != value) Update = true;
                m_AbandonedTime = value;
                if (m_PeakAbandonedTime < value) m_PeakAbandonedTime = value;
            }
        }

        /// <summary>
        /// Tracked separately from OverflowedContact. Each has its own peak and raises Update on
        /// its own.
        /// </summary>
        [DispatcherSerializableField]
        public int OverflowedCount
        {
            get { return m_OverflowedCount; }
            set
            {
                if (m_OverflowedCount != value) Update = true;
                m_OverflowedCount = value;
                if (m_PeakOverflowedCount < value) m_PeakOverflowedCount = value;
            }
        }

        [DispatcherSerializableField]
        public int OverflowedContact
        {
            get { return m_OverflowedContact; }
            set
            {
                if (m_OverflowedContact != value) Update = true;
                m_OverflowedContact = value;
                if (m_PeakOverflowedContact < value) m_PeakOverflowedContact = value;
            }
        }

        /// <summary>
        /// Same count pattern. Its duration partner is ToAgentTime.
        /// </summary>
        [DispatcherSerializableField]
        public int ToAgent
        {
            get { return m_ToAgent; }
            set
            {
                if (m_ToAgent != value) Update = true;
                m_ToAgent = value;
                if (m_PeakToAgent < value) m_PeakToAgent = value;
            }
        }

        [DispatcherSerializableField]
        public TimeSpan ToAgentTime
        {
            get { return m_ToAgentTime; }
            set
            {
                if (m_ToAgentTime != value) Update = true;
                m_ToAgentTime = value;
                if (m_PeakToAgentTime < value) m_PeakToAgentTime = value;
            }
        }

        /// <summary>
        /// Same count pattern. Its duration partner is DirectTime.
        /// </summary>
        [DispatcherSerializableField]
        public int Direct
        {
            get { return m_Direct; }
            set
            {
                if (m_Direct != value) Update = true;
                m_Direct = value;
                if (m_PeakDirect < value) m_PeakDirect = value;
            }
        }

        [DispatcherSerializableField]
        public TimeSpan DirectTime
        {
            get { return m_DirectTime; }
            set
            {
                if (m_DirectTime != value) Update = true;
                m_DirectTime = value;
                if (m_PeakDirectTime < value) m_PeakDirectTime = value;
            }
        }

        /// <summary>
        /// Separate from OutboundRealTime.Waiting. This class keeps its own fields and its own
        /// peak.
        /// </summary>
        [DispatcherSerializableField]
        public int Waiting
        {
            get { return m_Waiting; }
            set
            {
                if (m_Waiting != value) Update = true;
                m_Waiting = value;
                if (m_PeakWaiting < value) m_PeakWaiting = value;
            }
        }

        [DispatcherSerializableField]
        public TimeSpan WaitingTime
        {
            get { return m_WaitingTime; }
            set
            {
                if (m_WaitingTime != value) Update = true;
                m_WaitingTime = value;
                if (m_PeakWaitingTime < value) m_PeakWaitingTime = value;
            }
        }

        /// <summary>
        /// Same count pattern. Its duration partner is TransferTime.
        /// </summary>
        [DispatcherSerializableField]
        public int Transfer
        {
            get { return m_Transfer; }
            set
            {
                if (m_Transfer != value) Update = true;
                m_Transfer = value;
                if (m_PeakTransfer < value) m_PeakTransfer = value;
            }
        }

        /// <summary>
        /// Last duration setter. The TimeSpan peak rule is the same as for DialedTime.
        /// </summary>
        [DispatcherSerializableField]
        public TimeSpan TransferTime
        {
            get { return m_TransferTime; }
            set
            {
                if (m_TransferTime != value) Update = true;
                m_TransferTime = value;
                if (m_PeakTransferTime < value) m_PeakTransferTime = value;
            }
        }

        /// <summary>
        /// Returns the highest Dialed value since the last read and resets the peak to the current
        /// Dialed. Example: with Dialed set to 10, then 15, then 12, the read returns 15 and leaves
        /// the peak at 12.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakDialed
        {
            get
            {
                var result = m_PeakDialed;
                m_PeakDialed = m_Dialed;
                return result;
            }
        }

        /// <summary>
        /// Read-and-reset for durations. If DialedTime moves from two minutes to five and back to
        /// three, the read returns five minutes and the peak becomes three.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakDialedTime
        {
            get
            {
                var result = m_PeakDialedTime;
                m_PeakDialedTime = m_DialedTime;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakEndInSystemProcessing
        {
            get
            {
                var result = m_PeakEndInSystemProcessing;
                m_PeakEndInSystemProcessing = m_EndInSystemProcessing;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakEndInSystemProcessingTime
        {
            get
            {
                var result = m_PeakEndInSystemProcessingTime;
                m_PeakEndInSystemProcessingTime = m_EndInSystemProcessingTime;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakEndInIvr
        {
            get
            {
                var result = m_PeakEndInIvr;
                m_PeakEndInIvr = m_EndInIvr;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakEndInIvrTime
        {
            get
            {
                // Copied first so the reset on the next statement cannot change what is returned.
                var result = m_PeakEndInIvrTime;

                m_PeakEndInIvrTime = m_EndInIvrTime;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakIvrFinish
        {
            get
            {
                var result = m_PeakIvrFinish;
                m_PeakIvrFinish = m_IvrFinish;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakIvrFinishTime
        {
            get
            {
                var result = m_PeakIvrFinishTime;
                m_PeakIvrFinishTime = m_IvrFinishTime;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakIvrAbandon
        {
            get
            {
                var result = m_PeakIvrAbandon;
                m_PeakIvrAbandon = m_IvrAbandon;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakIvrAbandonTime
        {
            get
            {
                var result = m_PeakIvrAbandonTime;
                m_PeakIvrAbandonTime = m_IvrAbandonTime;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakAbandoned
        {
            get
            {
                var result = m_PeakAbandoned;
                m_PeakAbandoned = m_Abandoned;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakAbandonedTime
        {
            get
            {
                var result = m_PeakAbandonedTime;
                m_PeakAbandonedTime = m_AbandonedTime;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to the current OverflowedCount, independently of
        /// PeakOverflowedContact.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakOverflowedCount
        {
            get
            {
                var result = m_PeakOverflowedCount;
                m_PeakOverflowedCount = m_OverflowedCount;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public int PeakOverflowedContact
        {
            get
            {
                var result = m_PeakOverflowedContact;
                m_PeakOverflowedContact = m_OverflowedContact;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to the current ToAgent.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakToAgent
        {
            get
            {
                var result = m_PeakToAgent;
                m_PeakToAgent = m_ToAgent;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakToAgentTime
        {
            get
            {
                var result = m_PeakToAgentTime;
                m_PeakToAgentTime = m_ToAgentTime;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to the current Direct.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakDirect
        {
            get
            {
                var result = m_PeakDirect;
                m_PeakDirect = m_Direct;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakDirectTime
        {
            get
            {
                var result = m_PeakDirectTime;
                m_PeakDirectTime = m_DirectTime;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to this class's Waiting count.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakWaiting
        {
            get
            {
                var result = m_PeakWaiting;
                m_PeakWaiting = m_Waiting;
                return result;
            }
        }

        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakWaitingTime
        {
            get
            {
                var result = m_PeakWaitingTime;
                m_PeakWaitingTime = m_WaitingTime;
                return result;
            }
        }

        /// <summary>
        /// Same read-and-reset rule, reset to the current Transfer count.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public int PeakTransfer
        {
            get
            {
                var result = m_PeakTransfer;
                m_PeakTransfer = m_Transfer;
                return result;
            }
        }

        /// <summary>
        /// The final duration peak. Like the others, reading it consumes the peak since the
        /// previous read.
        /// </summary>
        [DispatcherSerializableField(PeakValue = true)]
        public TimeSpan PeakTransferTime
        {
            get
            {
                var result = m_PeakTransferTime;
                m_PeakTransferTime = m_TransferTime;
                return result;
            }
        }
    }

    /// <summary>
    /// Activity-level settings plus the statistics objects. Only Mode and Running carry
    /// DispatcherSerializableField here, while RealTime, History and Production are plain
    /// properties.
    /// </summary>
    [Serializable, DispatcherSerializable(KeyName = "@@Parameters")]
    public class Outbound : Activity
    {
        /// <summary>
        /// Set to OutboundMode.None by the constructor. m_Running is left at its default of false.
        /// </summary>
        private ZalriRex.Data.OutboundMode m_Mode;
        private bool m_Running;

        private OutboundRealTime m_RealTime;
        private OutboundHistory m_History;

        private Production _Production;

        /// <summary>
        /// Creates fresh statistics and production objects so all three properties are non-null
        /// right after construction.
        /// </summary>
        public Outbound() : base()
        {
            m_Mode = ZalriRex.Data.OutboundMode.None;

            m_RealTime = new OutboundRealTime();
            m_History = new OutboundHistory();

            _Production = new Production();
        }

        /// <summary>
        /// Raises Update only when the mode actually changes. Assigning the same mode leaves the
        /// flag alone.
        /// </summary>
        [DispatcherSerializableField]
        public ZalriRex.Data.OutboundMode Mode
        {
            get { return m_Mode; }
            set
            {
                if (m_Mode != value) Update = true;
                m_Mode = value;
            }
        }

        /// <summary>
        /// Same change-only Update rule as Mode.
        /// </summary>
        [DispatcherSerializableField]
        public bool Running
        {
            get { return m_Running; }
            set
            {
                if (m_Running != value) Update = true;
                m_Running = value;
            }
        }

        // non-serialized
        public OutboundRealTime RealTime
        {
            // Replaces the whole instance, null included, without raising Update. Readers then see
            // the new object's counters and peaks.
            get { return m_RealTime; }
            set { m_RealTime = value; }
        }

        // non-serialized
        public OutboundHistory History
        {
            // Same plain replacement as RealTime. The old instance and its unread peaks are no
            // longer reachable through this property.
            get { return m_History; }
            set { m_History = value; }
        }

        /// <summary>
        /// Same plain get and set as RealTime and History. It holds the Production created in the
        /// constructor until it is replaced.
        /// </summary>
        public Production Production
        {
            get { return _Production; }
            set { _Production = value; }
        }
    }
}
