using System;
using System.Data;
using System.Data.SqlClient;

using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Data
{
    /// <summary>
    /// The events table: the event server writes each event as one row (its class number, time,
    /// timezone offset in minutes, site, server and EncodeParameter text) and EventImport reads
    /// the rows back in Ident order.
    /// </summary>
    public class EventsDatabase
    {
        /// <summary>
        /// One row of the events table, mapped through DataManager.
        /// </summary>
        [DBSerializable(TableName = "Events")]
        public class EventRecord
        {
            [DBSerializableField(Nullable = false)]
            [DBIdentityField]
            [DBPrimaryKeyField(Ordinal = 0)]
            public long Ident { get; set; }

            [DBSerializableField(Nullable = false)]
            public short EventId { get; set; }

            [DBSerializableField(Nullable = false)]
            public DateTime UTCDateTime { get; set; }

            [DBSerializableField(Nullable = false)]
            public int TimezoneOffset { get; set; }

            [DBSerializableField(Length = 50)]
            public string SiteId { get; set; }

            [DBSerializableField(Length = 50)]
            public string ServerId { get; set; }

            [DBSerializableField(Length = -1)]
            public string Parameters { get; set; }
        }

        private IMonitoring m_Monitoring;
        private DBConnectionProperties m_ConnectionProperties;
        private string m_DbType;
        private int m_TimeOut;
        private bool m_DatabaseUpdate;
        private bool m_MultiTable;
        private bool m_DebugActive = true;
        private DataManager m_Manager;

        public EventsDatabase(IDbManagementAddon dbManagementAddon, string dbType, DBConnectionProperties connectionProperties, int timeOut, bool databaseUpdate)
        {
            m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            m_DbType = dbType;
            m_ConnectionProperties = connectionProperties;
            m_TimeOut = timeOut;
            m_DatabaseUpdate = databaseUpdate;
            m_Manager = new DataManager(DatabasePurpose.Reporting, dbManagementAddon, connectionProperties, typeof(EventRecord), timeOut);
            // The table is created or brought up to date only when the settings allow updates.
            if (databaseUpdate)
                m_Manager.VerifyAndUpdateStructure();
        }

        /// <summary>
        /// Set from the settings (EventsDatabaseMultiTable): the events of this build all go to
        /// the one table.
        /// </summary>
        public bool MultiTable
        {
            get { return m_MultiTable; }
            set { m_MultiTable = value; }
        }

        public bool DebugActive
        {
            get { return m_DebugActive; }
            set { m_DebugActive = value; }
        }

        public string DbType
        {
            get { return m_DbType; }
        }

        /// <summary>
        /// Writes one event. Returns the number of rows written: 0 when the settings forbid
        /// database updates.
        /// </summary>
        public int Write(Events info)
        {
            if (!m_DatabaseUpdate)
                return 0;
            EventRecord record = new EventRecord();
            record.EventId = (short)(EventClassNames)Enum.Parse(typeof(EventClassNames), info.GetType().Name);
            record.UTCDateTime = info.UTCDateTime;
            record.TimezoneOffset = (int)info.TimezoneOffset.TotalMinutes;
            record.SiteId = info.SiteId;
            record.ServerId = info.ServerId;
            record.Parameters = info.EncodeParameter();
            if (m_DebugActive && m_Monitoring != null)
                m_Monitoring.Log(string.Format("Write {0}: {1}", info.GetType().Name, record.Parameters), "EventsDatabase", MonitoringLevel.Debug);
            AddManager add = m_Manager.CreateAddManager();
            add.SetObject(record);
            return add.Execute();
        }

        public IDataReader Read(long lastEventId)
        {
            return Read(lastEventId, 0);
        }

        /// <summary>
        /// The rows after lastEventId in Ident order, at most amount of them (all when amount is 0
        /// or less); null when there is none. Closing the reader closes its connection.
        /// </summary>
        public IDataReader Read(long lastEventId, int amount)
        {
            SqlConnection connection = m_ConnectionProperties.CreateConnection();
            try
            {
                SqlCommand command = connection.CreateCommand();
                command.CommandTimeout = m_TimeOut;
                command.CommandText = (amount > 0 ? "SELECT TOP (@Amount) " : "SELECT ")
                    + "Ident, EventId, UTCDateTime, TimezoneOffset, SiteId, ServerId, Parameters FROM Events WHERE Ident > @Ident ORDER BY Ident";
                command.Parameters.AddWithValue("@Ident", lastEventId);
                if (amount > 0)
                    command.Parameters.AddWithValue("@Amount", amount);
                connection.Open();
                SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                if (reader.HasRows)
                    return reader;
                reader.Close();
                return null;
            }
            catch
            {
                connection.Close();
                throw;
            }
        }
    }
}
