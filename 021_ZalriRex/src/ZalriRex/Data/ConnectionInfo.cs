namespace ZalriRex.Data
{
    /// <summary>
    /// One events database the event server writes to, as the settings file describes it: the
    /// primary one or a numbered secondary one.
    /// </summary>
    public class ConnectionInfo
    {
        private DBConnectionProperties m_ConnectionProperties;
        private string m_DbType;
        private bool m_IsPrimary;
        private bool m_MultiTable;
        private int m_Timeout;
        private bool m_Update;

        public ConnectionInfo(DBConnectionProperties connectionProperties, string dbType, bool isPrimary, bool multiTable, int timeout, bool update)
        {
            m_ConnectionProperties = connectionProperties;
            m_DbType = dbType;
            m_IsPrimary = isPrimary;
            m_MultiTable = multiTable;
            m_Timeout = timeout;
            m_Update = update;
        }

        public DBConnectionProperties ConnectionProperties
        {
            get { return m_ConnectionProperties; }
        }

        public string DbType
        {
            get { return m_DbType; }
        }

        public bool IsPrimary
        {
            get { return m_IsPrimary; }
        }

        public bool MultiTable
        {
            get { return m_MultiTable; }
        }

        public int Timeout
        {
            get { return m_Timeout; }
        }

        public bool Update
        {
            get { return m_Update; }
        }
    }
}
