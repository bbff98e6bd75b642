using System;
using System.Threading;

namespace ZalriRex.Tools.Diagnostics
{
    /// <summary>
    /// While Enabled, reads the power status once a minute and hands it to ProvideFeedback.
    /// </summary>
    public static class PowerStatusMonitoring
    {
        public delegate void PowerStatusFeedback(SystemPowerStatus status);

        public static event PowerStatusFeedback ProvideFeedback;

        private const int FeedbackInterval = 60000;
        private static Timer m_Timer;
        private static readonly object m_Sync = new object();

        public static bool Enabled
        {
            get
            {
                lock (m_Sync)
                    return m_Timer != null;
            }
            set
            {
                lock (m_Sync)
                {
                    if (value && m_Timer == null)
                        m_Timer = new Timer(OnTimer, null, FeedbackInterval, FeedbackInterval);
                    else if (!value && m_Timer != null)
                    {
                        m_Timer.Dispose();
                        m_Timer = null;
                    }
                }
            }
        }

        private static void OnTimer(object state)
        {
            PowerStatusFeedback feedback = ProvideFeedback;
            if (feedback != null)
            {
                try
                {
                    feedback(new SystemPowerStatus());
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.ToString(), "PowerStatusMonitoring");
                }
            }
        }
    }
}
