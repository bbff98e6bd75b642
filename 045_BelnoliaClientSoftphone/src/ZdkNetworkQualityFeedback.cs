/*
 * Gathers network quality samples for one session and exposes averages, peaks and a quality level
 * for binding. UpdateDetails adds a sample to running totals and maxima without notifying anyone.
 * UpdateQualityLevel stores the level and raises PropertyChanged for all displayed statistics, so
 * bound views refresh only after that call. Reset clears the statistics but keeps the quality
 * level and the session id.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using ZDK_NET;

namespace Belnolia.Client.Softphone
{
    public class ZdkNetworkQualityFeedback : INetworkQualityFeedback, INotifyPropertyChanged
    {
        /// <summary>
        /// Divisor shared by the four averages; while it is zero they all report 0.
        /// </summary>
        private int m_Samples = 0;

        public NetworkQualityLevel QualityLevel
        {
            get { return m_QualityLevel; }
            internal set { m_QualityLevel = value; }
        }
        private NetworkQualityLevel m_QualityLevel = NetworkQualityLevel.Invalid;

        public int AvgInputBitRate
        {
            get
            {
                // Integer division truncates: totals of 1000 over 3 samples give 333.
                if (m_Samples > 0)
                    return (int)(m_TotalInputBitRate / m_Samples);
                return 0;
            }
        }
        /// <summary>
        /// The totals are long so that summing many int samples does not overflow; each average
        /// fits back into an int.
        /// </summary>
        private long m_TotalInputBitRate = 0;

        public int AvgOutputBitRate
        {
            get
            {
                if (m_Samples > 0)
                    return (int)(m_TotalOutputBitRate / m_Samples);
                return 0;
            }
        }
        private long m_TotalOutputBitRate = 0;

        public int AvgJitter
        {
            get
            {
                if (m_Samples > 0)
                    return (int)(m_TotalJitter / m_Samples);
                return 0;
            }
        }
        private long m_TotalJitter = 0;

        public int AvgLoss
        {
            get
            {
                if (m_Samples > 0)
                    return (int)(m_TotalLoss / m_Samples);
                return 0;
            }
        }
        private long m_TotalLoss = 0;

        public int MaxJitter
        {
            get { return m_MaxJitter; }
        }
        /// <summary>
        /// Starts at 0, so a negative sample never becomes the maximum.
        /// </summary>
        private int m_MaxJitter = 0;

        public int MaxLoss
        {
            get { return m_MaxLoss; }
        }
        private int m_MaxLoss = 0;

        public bool Intermediate
        {
            get { return m_Intermediate; }
            set { m_Intermediate = value; }
        }
        private bool m_Intermediate = false;

        public string SessionId
        {
            get { return m_SessionId; }
        }
        /// <summary>
        /// Created once per instance as 32 hex digits with no dashes; Reset does not change it.
        /// </summary>
        private string m_SessionId = Guid.NewGuid().ToString("N");

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void FirePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Raises no change notification, so views keep the old figures until the next
        /// UpdateQualityLevel.
        /// </summary>
        internal void Reset()
        {
            m_Samples = 0;
            m_TotalInputBitRate = 0;
            m_TotalOutputBitRate = 0;
            m_TotalJitter = 0;
            m_TotalLoss = 0;
            m_MaxJitter = 0;
            m_MaxLoss = 0;
        }

        internal void UpdateDetails(int inputBitRate, int outputBitRate, int jitter, int loss)
        {
            try
            {
                // Counted before the totals are added, so every accumulated sample is included in
                // the averages.
                m_Samples++;

                m_TotalInputBitRate += inputBitRate;
                m_TotalOutputBitRate += outputBitRate;
                m_TotalJitter += jitter;
                m_TotalLoss += loss;

                if (jitter > m_MaxJitter)
                    m_MaxJitter = jitter;
                if (loss > m_MaxLoss)
                    m_MaxLoss = loss;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "ZdkControl");
            }

        }

        /// <summary>
        /// Raises change notifications for every derived statistic, not only QualityLevel, because
        /// UpdateDetails raises none of its own.
        /// </summary>
        internal void UpdateQualityLevel(NetworkQualityLevel qualityLevel)
        {
            try
            {
            m_QualityLevel = qualityLevel;
            FirePropertyChanged("QualityLevel");
            FirePropertyChanged("AvgInputBitRate");
            FirePropertyChanged("AvgOutputBitRate");
            FirePropertyChanged("AvgJitter");
            FirePropertyChanged("AvgLoss");
            FirePropertyChanged("MaxJitter");
            FirePropertyChanged("MaxLoss");
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "ZdkControl");
                
            }
        }
    }
}
