using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Threading;

namespace ZalriRex.Data
{
    /// <summary>
    /// The event server's writer: the events EventShipping hands to its "EventQueue" are queued
    /// here and written, one by one, to the primary events database and to each secondary one.
    /// Once SetSerializationToFile is called, the events still queued go to that text writer
    /// instead (one line each), so a stopping server keeps them.
    /// </summary>
    public class EventProcessing
    {
        private IMonitoring m_Monitoring;
        private List<EventsDatabase> m_Databases = new List<EventsDatabase>();
        private QueueProcessingPool m_ProcessingPool;
        private TextWriter m_SerializationWriter;
        private bool m_DebugActive = true;
        private bool m_DebugDatabaseActive = true;

        public EventProcessing(IDbManagementAddon dbManagementAddon, ConnectionInfo primary, List<ConnectionInfo> secondaries)
        {
            m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            List<ConnectionInfo> connections = new List<ConnectionInfo>();
            if (primary != null)
                connections.Add(primary);
            if (secondaries != null)
                connections.AddRange(secondaries);
            foreach (ConnectionInfo info in connections)
            {
                // A database whose connection string did not resolve is left out.
                if (info.ConnectionProperties == null)
                    continue;
                try
                {
                    EventsDatabase database = new EventsDatabase(dbManagementAddon, info.DbType, info.ConnectionProperties, info.Timeout, info.Update);
                    database.MultiTable = info.MultiTable;
                    m_Databases.Add(database);
                }
                catch (Exception e)
                {
                    Log("Events database not available: " + e.ToString(), MonitoringLevel.Error);
                }
            }
            m_ProcessingPool = new QueueProcessingPool(1, new WaitCallback(Process), "Event processing", ThreadPriority.Normal);
        }

        public QueueProcessingPool ProcessingPool
        {
            get { return m_ProcessingPool; }
        }

        public bool DebugActive
        {
            get { return m_DebugActive; }
            set { m_DebugActive = value; }
        }

        public bool DebugDatabaseActive
        {
            get { return m_DebugDatabaseActive; }
            set
            {
                m_DebugDatabaseActive = value;
                foreach (EventsDatabase database in m_Databases)
                    database.DebugActive = value;
            }
        }

        /// <summary>
        /// Callback of the "EventQueue" of EventShipping.
        /// </summary>
        public void Enqueue(object info)
        {
            m_ProcessingPool.Enqueue(info);
        }

        public void SetSerializationToFile(TextWriter writer)
        {
            m_SerializationWriter = writer;
        }

        private void Process(object state)
        {
            Events info = state as Events;
            if (info == null)
                return;
            TextWriter writer = m_SerializationWriter;
            if (writer != null)
            {
                try
                {
                    lock (writer)
                    {
                        writer.WriteLine("{0}\t{1:o}\t{2}\t{3}\t{4}\t{5}", info.GetType().Name, info.UTCDateTime, (int)info.TimezoneOffset.TotalMinutes, info.SiteId, info.ServerId, info.EncodeParameter());
                    }
                }
                catch (Exception e)
                {
                    Log("Event not serialized: " + e.ToString(), MonitoringLevel.Error);
                }
                return;
            }
            if (m_DebugActive)
                Log("Event " + info.GetType().Name, MonitoringLevel.Debug);
            foreach (EventsDatabase database in m_Databases)
            {
                try
                {
                    database.Write(info);
                }
                catch (Exception e)
                {
                    Log("Event not written: " + e.ToString(), MonitoringLevel.Error);
                }
            }
        }

        private void Log(string text, MonitoringLevel level)
        {
            if (m_Monitoring != null)
                m_Monitoring.Log(text, "EventProcessing", level);
        }
    }
}
