using System;
using System.Threading;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Tools.Threading
{
    /// <summary>
    /// Body of a <see cref="ControlledThread"/>; it receives its owner and loops while
    /// owner.Wait(...) returns true.
    /// </summary>
    public delegate void ControlledThreadStart(ControlledThread owner);

    /// <summary>
    /// A named background thread that can be asked to stop. The body polls Wait, which sleeps for
    /// the given time and returns false as soon as Stop has been called.
    /// </summary>
    public class ControlledThread
    {
        /// <summary>
        /// Receives the exceptions escaping thread bodies; Trace is used while it is null.
        /// </summary>
        public static IMonitoring Monitoring;

        private readonly ControlledThreadStart m_Start;
        private readonly string m_Name;
        private readonly ThreadPriority m_Priority;
        private readonly ManualResetEvent m_StopEvent = new ManualResetEvent(false);
        private Thread m_Thread;

        public ControlledThread(ControlledThreadStart start, string name)
            : this(start, name, ThreadPriority.Normal)
        {
        }

        public ControlledThread(ControlledThreadStart start, string name, ThreadPriority priority)
        {
            m_Start = start;
            m_Name = name;
            m_Priority = priority;
        }

        public string Name
        { get { return m_Name; } }

        /// <summary>
        /// Starts the thread (once) and returns this instance.
        /// </summary>
        public ControlledThread Start()
        {
            lock (this)
            {
                if (m_Thread == null || !m_Thread.IsAlive)
                {
                    m_StopEvent.Reset();
                    m_Thread = new Thread(Run);
                    m_Thread.Name = m_Name;
                    m_Thread.Priority = m_Priority;
                    m_Thread.IsBackground = true;
                    m_Thread.Start();
                }
            }
            return this;
        }

        private void Run()
        {
            try
            {
                m_Start(this);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                Report(m_Name, ex);
            }
        }

        internal static void Report(string name, Exception ex)
        {
            if (Monitoring != null)
                Monitoring.Log(ex, name, MonitoringLevel.Error);
            else
                System.Diagnostics.Trace.WriteLine(ex.ToString(), name);
        }

        /// <summary>
        /// Waits up to the given time; returns false when the thread has been asked to stop.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            return !m_StopEvent.WaitOne(milliseconds);
        }

        /// <summary>
        /// Asks the thread to stop and waits up to timeout ms for it to end; a thread still
        /// running then is aborted. Returns true when the thread ended by itself.
        /// </summary>
        public bool Stop(int timeout)
        {
            Thread thread;
            lock (this)
                thread = m_Thread;
            m_StopEvent.Set();
            if (thread == null || thread == Thread.CurrentThread)
                return true;
            if (thread.Join(timeout))
                return true;
            try
            {
                thread.Abort();
            }
            catch
            {
            }
            return false;
        }
    }
}
