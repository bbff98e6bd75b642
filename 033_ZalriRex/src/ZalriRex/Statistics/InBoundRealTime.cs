/*
 * Holds a live set of inbound counters, each paired with a peak, for the dispatcher serializer to
 * publish under the "RealTime" prefix. Each setter stores the new value and raises the inherited
 * Update flag only when the value changes. It then moves the matching peak up to the value if the
 * value is higher. OldestEnqueue is the exception: its peak follows the lowest value instead.
 * Every Peak getter returns the stored peak and resets it to the current value, so each read
 * starts a fresh window. Callers should therefore set values during a cycle and read each peak
 * once when reporting it.
 */
using System;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics
{

    /// <summary>
    /// Real-time CTI link state information class
    /// </summary>
    [Serializable]
    [DispatcherSerializable(KeyName="@@RealTime", Prefix="RealTime")]
    public class InboundRealTime : SupervisionBaseClass	{

        /// <summary>
        /// Current values as last assigned through the properties. Each one is overwritten on every
        /// set, so only the latest figure is kept.
        /// </summary>
        private int m_ActiveContacts;
        private int m_SystemPreprocessing;
        private int m_Closing;
        private int m_Ivr;
        private int m_Waiting;
        private int m_Online;
        private int m_WrapUp;
        private int m_Transfer;
        private int m_Overflowing;
        private int m_AlertLevel;
        private int m_NumericCustom1;
        private int m_NumericCustom2;
        private int m_NumericCustom3;
        private int m_NumericCustom4;
        private int m_NumericCustom5;
        private int m_NumericCustom6;
        private int m_NumericCustom7;
        private int m_NumericCustom8;
        private int m_NumericCustom9;
        private int m_NumericCustom10;
        private int m_PeakAlertLevel;
        private int m_PeakNumericCustom1;
        private int m_PeakNumericCustom2;
        private int m_PeakNumericCustom3;
        private int m_PeakNumericCustom4;
        private int m_PeakNumericCustom5;
        private int m_PeakNumericCustom6;
        private int m_PeakNumericCustom7;
        private int m_PeakNumericCustom8;
        private int m_PeakNumericCustom9;
        private int m_PeakNumericCustom10;
        /// <summary>
        /// Held as a whole count of seconds, the same unit the constructor uses for its starting
        /// value.
        /// </summary>
        private long m_OldestEnqueue;
        private int m_AgentInReady;
        private int m_ContactMsgSend;
        private int m_ContactMsgReceived;

        /// <summary>
        /// Extremes reached since the matching Peak property was last read. Each one is reset by
        /// that read, not by a timer.
        /// </summary>
        private int m_PeakActiveContacts;
        private int m_PeakSystemPreprocessing;
        private int m_PeakClosing;
        private int m_PeakIvr;
        private int m_PeakWaiting;
        private int m_PeakOnline;
        private int m_PeakWrapUp;
        private int m_PeakTransfer;
        private int m_PeakOverflowing;
        /// <summary>
        /// This is a low-water mark, unlike the other peaks: it only moves down, towards earlier or
        /// smaller values.
        /// </summary>
        private long m_PeakOldestEnqueue;
        private int m_PeakAgentInReady;
        private int m_PeakContactMsgSend;
        private int m_PeakContactMsgReceived;

        /***************************************************
			 * Constructor.
			 ***************************************************/
        public InboundRealTime()		{
            // Counters start at zero, so the first positive assignment raises both the value and
            // its peak. A negative assignment leaves a peak of zero unchanged.
            m_ActiveContacts=0;
            m_SystemPreprocessing=0;
            m_Closing=0;
            m_Ivr=0;
            m_Waiting=0;
            m_Online=0;
            m_WrapUp=0;
            m_Transfer=0;
            m_Overflowing=0;
            m_AlertLevel=0;
            m_NumericCustom1=0;
            m_NumericCustom2=0;
            m_NumericCustom3=0;
            m_NumericCustom4=0;
            m_NumericCustom5=0;
            m_NumericCustom6=0;
            m_NumericCustom7=0;
            m_NumericCustom8=0;
            m_NumericCustom9=0;
            m_NumericCustom10=0;

            // Peaks for the alert level and custom counters start from the same zero baseline as
            // their current values.
            m_PeakAlertLevel=0;
            m_PeakNumericCustom1=0;
            m_PeakNumericCustom2=0;
            m_PeakNumericCustom3=0;
            m_PeakNumericCustom4=0;
            m_PeakNumericCustom5=0;
            m_PeakNumericCustom6=0;
            m_PeakNumericCustom7=0;
            m_PeakNumericCustom8=0;
            m_PeakNumericCustom9=0;
            m_PeakNumericCustom10=0;

            // DateTime.MaxValue.Ticks divided by TimeSpan.TicksPerSecond gives 315537897599. This
            // is the largest whole-second count a DateTime can hold, so any real assignment is
            // lower and replaces it.
            m_OldestEnqueue=DateTime.MaxValue.Ticks/TimeSpan.TicksPerSecond;
            m_AgentInReady=0;
            m_ContactMsgSend=0;
            m_ContactMsgReceived=0;

            // Peaks for the fixed counters start equal to their current values, so a Peak read
            // before any set returns 0.
            m_PeakActiveContacts=0;
            m_PeakSystemPreprocessing=0;
            m_PeakClosing=0;
            m_PeakIvr=0;
            m_PeakWaiting=0;
            m_PeakOnline=0;
            m_PeakWrapUp=0;
            m_PeakTransfer=0;
            m_PeakOverflowing=0;
            // Starts at the same large count as m_OldestEnqueue, so the first assignment to
            // OldestEnqueue always lowers this low-water mark.
            m_PeakOldestEnqueue=DateTime.MaxValue.Ticks/TimeSpan.TicksPerSecond;
            m_PeakAgentInReady=0;
            m_PeakContactMsgSend=0;
            m_PeakContactMsgReceived=0;
        }

        /***********************************************
			 *	PROPERTIES
			 ************************************************/

        [DispatcherSerializableField]
        public int ActiveContacts {
            get { return m_ActiveContacts; }
            set {
                // Update is set only when the value differs. Assigning the same value again leaves
                // Update as it was and does not clear it.
                if (m_ActiveContacts!=value) Update=true;
                m_ActiveContacts=value;
                // The peak is compared against the new value after storing it. With a peak of 5,
                // setting 3 keeps 5, while setting 8 moves the peak to 8.
                if(m_PeakActiveContacts<value) m_PeakActiveContacts=value;
            }
        }
        /// <summary>
        /// Same pattern as ActiveContacts: flag on change, store, then raise the peak if exceeded.
        /// </summary>
        [DispatcherSerializableField]
        public int SystemPreprocessing {
            get { return m_SystemPreprocessing; }
            set {
                if (m_SystemPreprocessing!=value) Update=true;
                m_SystemPreprocessing=value;
                if(m_PeakSystemPreprocessing<value) m_PeakSystemPreprocessing=value;
            }
        }
        [DispatcherSerializableField]
        public int Closing {
            get { return m_Closing; }
            // The peak check does not depend on the Update test, so a repeated value is still
            // compared, though it cannot raise the peak.
            set {
                if (m_Closing!=value) Update=true;
                m_Closing=value;
                if(m_PeakClosing<value) m_PeakClosing=value;
            }
        }
        [DispatcherSerializableField]
        public int Ivr {
            get { return m_Ivr; }
            set {
                if (m_Ivr!=value) Update=true;
                m_Ivr=value;
                if(m_PeakIvr<value) m_PeakIvr=value;
            }
        }
        [DispatcherSerializableField]
        public int Waiting {
            get { return m_Waiting; }
            set {
                // A drop in Waiting still sets Update, because any difference counts, but the peak
                // stays where it was.
                if (m_Waiting!=value) Update=true;
                m_Waiting=value;
                if(m_PeakWaiting<value) m_PeakWaiting=value;
            }
        }
        [DispatcherSerializableField]
        public int Online {
            get { return m_Online; }
            set {
                if (m_Online!=value) Update=true;
                m_Online=value;
                if(m_PeakOnline<value) m_PeakOnline=value;
            }
        }
        [DispatcherSerializableField]
        public int WrapUp {
            get { return m_WrapUp; }
            set {
                if (m_WrapUp!=value) Update=true;
                m_WrapUp=value;
                if(m_PeakWrapUp<value) m_PeakWrapUp=value;
            }
        }
        /// <summary>
        /// Overflowing follows the same change-flag and high-water rule as the other integer
        /// counters.
        /// </summary>
        [DispatcherSerializableField]
        public int Overflowing {
            get { return m_Overflowing; }
            set {
                if (m_Overflowing!=value) Update=true;
                m_Overflowing=value;
                if(m_PeakOverflowing<value) m_PeakOverflowing=value;
            }
        }
        [DispatcherSerializableField]
        public int Transfer {
            get { return m_Transfer; }
            set {
                if (m_Transfer!=value) Update=true;
                m_Transfer=value;
                if(m_PeakTransfer<value) m_PeakTransfer=value;
            }
        }
        [DispatcherSerializableField]
        public long OldestEnqueue {
            // The getter returns the stored seconds count unchanged. Until a value is assigned,
            // that is the 315537897599 starting count.
            get { return m_OldestEnqueue; }
            set {
                if (m_OldestEnqueue!=value) Update=true;
                m_OldestEnqueue=value;
                // The comparison is reversed here, so the peak tracks the smallest value. With a
                // peak of 1000, setting 900 lowers it to 900, and a later 1200 leaves it at 900.
                if(m_PeakOldestEnqueue>value) m_PeakOldestEnqueue=value;
            }
        }
        /// <summary>
        /// AgentInReady keeps a high-water peak like the contact counters.
        /// </summary>
        [DispatcherSerializableField]
        public int AgentInReady {
            get { return m_AgentInReady; }
            set {
                if (m_AgentInReady!=value) Update=true;
                m_AgentInReady=value;
                if(m_PeakAgentInReady<value) m_PeakAgentInReady=value;
            }
        }
        [DispatcherSerializableField]
        public int ContactMsgSend		{
            get { return m_ContactMsgSend; }
            set {
                if (m_ContactMsgSend!=value) Update=true;
                m_ContactMsgSend=value;
                if(m_PeakContactMsgSend<value) m_PeakContactMsgSend=value;
            }
        }
        [DispatcherSerializableField]
        public int ContactMsgReceived {
            get { return m_ContactMsgReceived; }
            set {
                if (m_ContactMsgReceived!=value) Update=true;
                m_ContactMsgReceived=value;
                if(m_PeakContactMsgReceived<value) m_PeakContactMsgReceived=value;
            }
        }
        [DispatcherSerializableField]
        public int AlertLevel {
            // AlertLevel's peak holds the highest level assigned since the last PeakAlertLevel
            // read.
            get { return m_AlertLevel; }
            set {
                if (m_AlertLevel!=value) Update=true;
                m_AlertLevel=value;
                if(m_PeakAlertLevel<value) m_PeakAlertLevel=value;
            }
        }
        [DispatcherSerializableField]
        public int NumericCustom1 {
            get { return m_NumericCustom1; }
            set {
                // The custom counters keep a peak and raise Update the same way as the fixed
                // figures.
                if (m_NumericCustom1!=value) Update=true;
                m_NumericCustom1 = value;
                if(m_PeakNumericCustom1<value) m_PeakNumericCustom1=value;			}
        }
        /// <summary>
        /// Same pattern as NumericCustom1, for the second custom slot.
        /// </summary>
        [DispatcherSerializableField]
        public int NumericCustom2 {
            get { return m_NumericCustom2; }
            set {
                if (m_NumericCustom2!=value) Update=true;
                m_NumericCustom2 = value;
                if(m_PeakNumericCustom2<value) m_PeakNumericCustom2=value;
            }
        }
        [DispatcherSerializableField]
        public int NumericCustom3 {
            get { return m_NumericCustom3; }
            set {
                if (m_NumericCustom3!=value) Update=true;
                m_NumericCustom3 = value;
                if(m_PeakNumericCustom3<value) m_PeakNumericCustom3=value;
            }
        }
        [DispatcherSerializableField]
        public int NumericCustom4 {
            get { return m_NumericCustom4; }
            set {
                if (m_NumericCustom4!=value) Update=true;
                m_NumericCustom4 = value;
                if(m_PeakNumericCustom4<value) m_PeakNumericCustom4=value;
            }
        }
        [DispatcherSerializableField]
        public int NumericCustom5 {
            get { return m_NumericCustom5; }
            set {
                if (m_NumericCustom5!=value) Update=true;
                m_NumericCustom5 = value;
                if(m_PeakNumericCustom5<value) m_PeakNumericCustom5=value;
            }
        }
        /// <summary>
        /// Each custom slot has its own value and peak field, and no slot affects another.
        /// </summary>
        [DispatcherSerializableField]
        public int NumericCustom6 {
            get { return m_NumericCustom6; }
            set {
                if (m_NumericCustom6!=value) Update=true;
                m_NumericCustom6 = value;
                if(m_PeakNumericCustom6<value) m_PeakNumericCustom6=value;
            }
        }
        [DispatcherSerializableField]
        public int NumericCustom7 {
            get { return m_NumericCustom7; }
            set {
                if (m_NumericCustom7!=value) Update=true;
                m_NumericCustom7 = value;
                if(m_PeakNumericCustom7<value) m_PeakNumericCustom7=value;
            }
        }
        [DispatcherSerializableField]
        public int NumericCustom8 {
            get { return m_NumericCustom8; }
            set {
                if (m_NumericCustom8!=value) Update=true;
                m_NumericCustom8 = value;
                if(m_PeakNumericCustom8<value) m_PeakNumericCustom8=value;
            }
        }
        [DispatcherSerializableField]
        public int NumericCustom9 {
            get { return m_NumericCustom9; }
            set {
                if (m_NumericCustom9!=value) Update=true;
                m_NumericCustom9 = value;
                if(m_PeakNumericCustom9<value) m_PeakNumericCustom9=value;
            }
        }
        /// <summary>
        /// The last custom slot follows the same flag-and-peak rule.
        /// </summary>
        [DispatcherSerializableField]
        public int NumericCustom10 {
            get { return m_NumericCustom10; }
            set {
                if (m_NumericCustom10!=value) Update=true;
                m_NumericCustom10 = value;
                if(m_PeakNumericCustom10<value) m_PeakNumericCustom10=value;
            }
        }

        /* PEAKS. */
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakActiveContacts {
            // With m_ActiveContacts at 3 and the peak at 7, a read returns 7 and sets the peak to
            // 3. A second read with no set in between returns 3.
            get {
                int temp=m_PeakActiveContacts;
                m_PeakActiveContacts=m_ActiveContacts;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakSystemPreprocessing {
            // Returns the maximum since the previous read, then rebases on the present level. A
            // value that stays high is still reported in the next window.
            get {
                int temp=m_PeakSystemPreprocessing;
                m_PeakSystemPreprocessing=m_SystemPreprocessing;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakClosing {
            // Rebasing on the current value, rather than zero, keeps a peak from ever reading
            // below the level in force when the window opened.
            get {
                int temp=m_PeakClosing;
                m_PeakClosing=m_Closing;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakIvr {
            get {
                int temp=m_PeakIvr;
                m_PeakIvr=m_Ivr;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakWaiting {
            // Reading PeakWaiting does not touch m_Waiting or the Update flag. Only the peak field
            // changes.
            get {
                int temp=m_PeakWaiting;
                m_PeakWaiting=m_Waiting;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakOnline {
            get {
                int temp=m_PeakOnline;
                m_PeakOnline=m_Online;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakWrapUp {
            get {
                int temp=m_PeakWrapUp;
                m_PeakWrapUp=m_WrapUp;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakOverflowing {
            // Two readers sharing one instance split the peak between them: whichever reads first
            // gets the maximum, and the other sees the rebased value.
            get {
                int temp=m_PeakOverflowing;
                m_PeakOverflowing=m_Overflowing;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakTransfer {
            // Same return-then-rebase rule for the transfer peak.
            get {
                int temp=m_PeakTransfer;
                m_PeakTransfer=m_Transfer;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public long PeakOldestEnqueue {
            // Returns the earliest, or smallest, value seen since the last read, then resets it to
            // the current OldestEnqueue. If nothing was assigned, both are 315537897599.
            get {
                long temp=m_PeakOldestEnqueue;
                m_PeakOldestEnqueue=m_OldestEnqueue;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakAgentInReady {
            // Same return-then-rebase rule for the ready-agent peak.
            get {
                int temp=m_PeakAgentInReady;
                m_PeakAgentInReady=m_AgentInReady;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakContactMsgSend {
            // The sent and received message peaks are read and reset independently of each other.
            get {
                int temp=m_PeakContactMsgSend;
                m_PeakContactMsgSend=m_ContactMsgSend;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakContactMsgReceived {
            get {
                int temp=m_PeakContactMsgReceived;
                m_PeakContactMsgReceived=m_ContactMsgReceived;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakAlertLevel {
            // After this read, PeakAlertLevel only rises again when AlertLevel is set above the
            // level current at the time of the read.
            get {
                int temp=m_PeakAlertLevel;
                m_PeakAlertLevel=m_AlertLevel;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom1 {
            // The custom-slot peaks reset the same way as the fixed ones, each against its own
            // slot's current value.
            get {
                int temp=m_PeakNumericCustom1;
                m_PeakNumericCustom1=m_NumericCustom1;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom2 {
            get {
                int temp=m_PeakNumericCustom2;
                m_PeakNumericCustom2=m_NumericCustom2;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom3 {
            get {
                int temp=m_PeakNumericCustom3;
                m_PeakNumericCustom3=m_NumericCustom3;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom4 {
            get {
                int temp=m_PeakNumericCustom4;
                m_PeakNumericCustom4=m_NumericCustom4;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom5 {
            // Rebases slot 5's peak to the current NumericCustom5 after returning the old peak.
            get {
                int temp=m_PeakNumericCustom5;
                m_PeakNumericCustom5=m_NumericCustom5;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom6 {
            get {
                int temp=m_PeakNumericCustom6;
                m_PeakNumericCustom6=m_NumericCustom6;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom7 {
            get {
                int temp=m_PeakNumericCustom7;
                m_PeakNumericCustom7=m_NumericCustom7;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom8 {
            get {
                int temp=m_PeakNumericCustom8;
                m_PeakNumericCustom8=m_NumericCustom8;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom9 {
            get {
                int temp=m_PeakNumericCustom9;
                m_PeakNumericCustom9=m_NumericCustom9;
                return temp;
            }
        }
        [DispatcherSerializableField(PeakValue=true)]
        public int PeakNumericCustom10 {
            // The final custom peak. Like every property in this block, it returns the old peak
            // and rebases on NumericCustom10.
            get {
                int temp=m_PeakNumericCustom10;
                m_PeakNumericCustom10=m_NumericCustom10;
                return temp;
            }
        }
    }
}
