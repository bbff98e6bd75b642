using System;
using System.Collections.Generic;
using System.Threading;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Threading;

namespace ZalriRex.Supervision
{
    /// <summary>
    /// Publishes the supervision items to the dispatcher, one DispatcherPublisherArg at a time on
    /// its own thread, in the order they were queued: Add creates the item and sets its keys,
    /// Update sets the keys, Remove deletes the item. What is queued before StartProcessing waits
    /// until then; nothing is queued while DispatchEvents is off.
    /// </summary>
    public class DispatcherPublisher
    {
        private IDispatcherClient m_DispatcherClient;
        private QueueProcessingPool m_QueueProcessing;
        private List<DispatcherPublisherArg> m_Pending = new List<DispatcherPublisherArg>();
        private bool m_Started;
        private bool m_DispatchEvents = true;
        private bool m_DebugActive;
        private IMonitoring m_Monitoring;

        public DispatcherPublisher(IDispatcherClient dispatcherClient)
        {
            m_DispatcherClient = dispatcherClient;
            m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            m_QueueProcessing = new QueueProcessingPool(1, new WaitCallback(Publish), "Supervision dispatcher publisher", ThreadPriority.Normal);
        }

        public QueueProcessingPool QueueProcessing
        {
            get { return m_QueueProcessing; }
        }

        public bool DispatchEvents
        {
            get { return m_DispatchEvents; }
            set { m_DispatchEvents = value; }
        }

        public bool DebugActive
        {
            get { return m_DebugActive; }
            set { m_DebugActive = value; }
        }

        public int GetQueueCount()
        {
            lock (m_Pending)
            {
                return m_QueueProcessing.Count + m_Pending.Count;
            }
        }

        /// <summary>
        /// Queues one publication; false when publishing is off.
        /// </summary>
        public bool AddToQueue(DispatcherPublisherArg arg)
        {
            if (!m_DispatchEvents || arg == null)
                return false;
            lock (m_Pending)
            {
                if (!m_Started)
                {
                    m_Pending.Add(arg);
                    return true;
                }
            }
            m_QueueProcessing.Enqueue(arg);
            return true;
        }

        public void StartProcessing()
        {
            lock (m_Pending)
            {
                m_Started = true;
                foreach (DispatcherPublisherArg arg in m_Pending)
                    m_QueueProcessing.Enqueue(arg);
                m_Pending.Clear();
            }
        }

        private void Publish(object state)
        {
            DispatcherPublisherArg arg = state as DispatcherPublisherArg;
            if (arg == null || m_DispatcherClient == null)
                return;
            try
            {
                bool result = true;
                switch (arg.Action)
                {
                    case DisptacherAction.Add:
                        result = m_DispatcherClient.AddItem(arg.DispatcherItemTypes, arg.Identifier);
                        if (arg.Keys != null && arg.Keys.Length > 0)
                            result = SetData(arg) && result;
                        break;
                    case DisptacherAction.Update:
                        // a keyless update (the supervisor's timer item, queued last in each round) marks the end of the buffer
                        result = arg.Keys == null ? m_DispatcherClient.TriggerItem(arg.DispatcherItemTypes, arg.Identifier, "@@BufferDispatched", null) : SetData(arg);
                        break;
                    case DisptacherAction.Remove:
                        result = m_DispatcherClient.RemoveItem(arg.DispatcherItemTypes, arg.Identifier);
                        break;
                }
                if (m_DebugActive)
                    Log(string.Format("{0} {1} {2}: {3}", arg.Action, arg.DispatcherItemTypes, arg.Identifier, arg.Keys == null ? "" : string.Join(",", arg.Keys)), MonitoringLevel.Debug);
                if (!result && arg.CheckResult)
                    Log(string.Format("Dispatcher refused {0} of {1} {2}", arg.Action, arg.DispatcherItemTypes, arg.Identifier), MonitoringLevel.Error);
                if (arg.ItemDelay > 0)
                    Thread.Sleep(arg.ItemDelay);
            }
            catch (Exception e)
            {
                Log(e.ToString(), MonitoringLevel.Error);
            }
        }

        private bool SetData(DispatcherPublisherArg arg)
        {
            if (arg.Type == DispatcherType.SingleValue)
                return m_DispatcherClient.SetItemData(arg.DispatcherItemTypes, arg.Identifier, arg.Keys[0], arg.Values[0]);
            return m_DispatcherClient.SetItemData(arg.DispatcherItemTypes, arg.Identifier, arg.Keys, arg.Values);
        }

        private void Log(string text, MonitoringLevel level)
        {
            if (m_Monitoring != null)
                m_Monitoring.Log(text, "DispatcherPublisher", level);
        }
    }
}
