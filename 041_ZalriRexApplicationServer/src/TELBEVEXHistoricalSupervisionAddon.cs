/*
 * Registers a factory with the application server so that it can create an HTTP application
 * serving snapshots of historical statistics. The host calls the add-on's OnLoad to register the
 * factory, then creates the application through CreateInstance and runs Load and Start on it. Load
 * and Start resolve the main, reporting and admin database connections and read SQL templates from
 * an XML config file. Each request finds the latest state machine reset after a start time and
 * looks up or creates a TimeKeys row for that range. A newly created row triggers building five
 * tables from the templates, and all five tables are returned as comma-separated text.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.IO;
using System.Text;
using System.Collections.Generic;

using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Data;
using ZalriRex.Admin;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// OnLoad registers the factory under "TELBEVEXHistoricalSupervisionApp" and OnStop unregisters
    /// it by that same string, so the two literals must stay identical.
    /// </summary>
    public class TELBEVEXHistoricalSupervisionAddon : IApplicationServerAddOn
    {
        static IMonitoring Monitoring;

        /// <summary>
        /// Reads the shared monitor from the AppDomain data slot "Monitoring"; if the slot is
        /// absent or holds another type, the field stays null because any failure is swallowed
        /// here.
        /// </summary>
        static TELBEVEXHistoricalSupervisionAddon()
        {
            try
            {
                Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            }
            catch
            {
            }
        }

        private string m_SettingsFile;

        public void OnLoad(IApplicationServer mainApplication, string[] args, string settings)
        {
            mainApplication.RegisterTypeFactory("TELBEVEXHistoricalSupervisionApp", new TELBEVEXHistoricalSupervisionTypeFactory());
            m_SettingsFile = settings;
        }

        public void OnStart(IApplicationServer mainApplication)
        {
            // Only fills in a default path, beside the entry assembly, when OnLoad received null
            // settings.
            if (m_SettingsFile == null)
                m_SettingsFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ixlavel.config");
        }

        public void OnStop(IApplicationServer mainApplication)
        {
            mainApplication.UnregisterTypeFactory("TELBEVEXHistoricalSupervisionApp");
        }
    }
    public class TELBEVEXHistoricalSupervisionTypeFactory : IApplicationServerTypeFactory
    {
        public Type GetRealType()
        {
            return typeof(TELBEVEXHistoricalSupervisionHttpApplication);
        }

        public object CreateInstance(object[] activationData)
        {
            // The activation data must hold at least two elements, an IDomain at index 0 and
            // HttpDomainSettings at index 1; a shorter array throws, and an element of the wrong
            // type arrives as null because of the `as` casts.
            return new TELBEVEXHistoricalSupervisionHttpApplication(activationData[0] as IDomain, activationData[1] as HttpDomainSettings);
        }
    }

    /// <summary>
    /// Serves one HTTP endpoint. Its lifetime runs Load, then Start, then ProcessRequest for each
    /// call, and the connection properties and SQL templates held in the fields below are refreshed
    /// whenever the application settings change.
    /// </summary>
    public class TELBEVEXHistoricalSupervisionHttpApplication : BaseApplication
    {
        private string m_SettingsFile;
        private IApplicationDefinition m_AppDefinition;
        private HttpDomainSettings m_DomainSettings;
        private AdminAccess m_AdminAccess;
        private DBConnectionProperties m_ReportingConnectionProperties;
        private DBConnectionProperties m_MainConnectionProperties;
        private DBConnectionProperties m_AdminConnectionProperties;
        /// <summary>
        /// This default is also restored by SettingsChanged whenever the "ConfigFile" setting is
        /// empty; a relative name is resolved by XmlDocument.Load, so it depends on the process's
        /// working directory.
        /// </summary>
        private string m_ConfigFile = "TELBEVEXHistoricalSupervision.config"; 
       
        private String m_AgentTable;
        private String m_AgentQuery;
        private String m_QueueTable;
        private String m_QueueQuery;
        private String m_InboundTable;
        private String m_InboundQuery;
        private String m_OutboundTable;
        private String m_OutboundQuery; 
        private String m_CampaignTable;
        private String m_CampaignQuery;

        public TELBEVEXHistoricalSupervisionHttpApplication(IDomain domain, HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }

        /// <summary>
        /// Separators for splitting the raw query string by hand; values are not URL-decoded.
        /// </summary>
        static private char[] QuerySeparator = new char[] { '&' };
        static private char[] ValueSeparator = new char[] { '=' };

        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            if (base.Load(appID, appDefinition))
            {
          
                m_AppDefinition = appDefinition;
                m_SettingsFile = appDefinition.Settings["settingsFile"];
                // Must run before the stored procedure below, because it sets
                // m_ReportingConnectionProperties, whose catalog name is written into the
                // procedure text; this only happens when appDefinition is an
                // HttpApplicationSettings.
                SettingsChanged((BaseSettings)appDefinition);                 
                m_MainConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, appDefinition, "connectionString");
                 
                // The DataManager is given the TimeKey type, whose attributes describe the
                // TimeKeys table that ProcessRequest selects from and inserts into.
                DataManager dataManager = new DataManager(DatabasePurpose.Statistics, m_DomainSettings.DbManagementAddon, m_MainConnectionProperties, typeof(TimeKey));
                dataManager.VerifyAndUpdateStructure();

                // The procedure returns the latest StateMachineReset log time strictly after
                // @start from the reporting catalog; when no such row exists, MAX still yields one
                // row holding NULL, which ProcessRequest turns into a "-" reply.
                dataManager.CreateOrAlter(SqlObjectType.SqlStoredProcedure, "GetLastResetTime", String.Format(@" 
                    @start datetime
                    as
                    begin
	                    select  max(DateTimeValue) from [{0}]..[LogEvent] where LogId = 'StateMachineReset' and DateTimeValue > @start
                    end", m_ReportingConnectionProperties.GetInitialCatalog()), DbRole.All, DbPermission.Execute);
                return true;
            }
            return false;
        }

        public override bool Start()
        {
            if (!base.Start())
                return false;            

            // Without an AdminAccess entry in the domain, the start fails after logging.
            m_AdminAccess = Domain["AdminAccess"] as AdminAccess;
            if (m_AdminAccess == null)
            {
                Monitoring.Log("Could not start TELBEVEXHistoricalSupervision application because there is no available admin access module", "TELBEVEXHistoricalSupervision");
                return false;
            }

            Monitoring.Log(String.Format("Starting...({0})", m_SettingsFile), "TELBEVEXHistoricalSupervision");                        

            // Added, changed and removed settings all route to SettingsChanged, which recomputes
            // both connections and rereads the config file. The extra direct call means the config
            // file is read a second time at startup, after Load's call.
            if (m_AppDefinition is BaseSettings)
            {
                ((BaseSettings)m_AppDefinition).SettingsAdded += new SettingsChangedDelegate(SettingsChanged);
                ((BaseSettings)m_AppDefinition).SettingsChanged += new SettingsChangedDelegate(SettingsChanged);
                ((BaseSettings)m_AppDefinition).SettingsRemoved += new SettingsChangedDelegate(SettingsChanged);
                SettingsChanged((BaseSettings)m_AppDefinition);
            }

            return true;
        }

        /// <summary>
        /// Ignores any settings object that is not HttpApplicationSettings. For each connection,
        /// when this application's own setting is empty, it borrows from the application registered
        /// under service id "statistics" (reporting) or "admin" (admin). The borrowing branch
        /// passes that application's ID and the setting's value, while the other branches pass this
        /// definition and the setting key.
        /// </summary>
        private void SettingsChanged(BaseSettings settings)
        {
            if (settings is HttpApplicationSettings)
            {
                HttpApplicationSettings _definition = (HttpApplicationSettings)settings;
                HttpApplicationSettings _otherDefinition;
                m_ConfigFile = _definition.Settings["ConfigFile"];
                if (String.IsNullOrEmpty(m_ConfigFile))
                    m_ConfigFile = "TELBEVEXHistoricalSupervision.config";

                string connectionString = _definition.Settings["ReportingDatabaseConnectionString"];
                if (String.IsNullOrEmpty(connectionString))
                {
                    _otherDefinition = m_DomainSettings.GetApplicationSettingsByServiceId("statistics");
                    if (_otherDefinition != null)
                    {
                        m_ReportingConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(_otherDefinition.DomainSettings, _otherDefinition.ApplicationID, _otherDefinition.Settings["ReportingDatabaseConnectionString"]);
                    }
                    else
                    {
                        m_ReportingConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "ReportingDatabaseConnectionString");
                    }
                }else
                {
				    m_ReportingConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "ReportingDatabaseConnectionString");
                }

                connectionString = _definition.Settings["AdminDatabaseConnectionString"];
                if (String.IsNullOrEmpty(connectionString))
                {
                    _otherDefinition = m_DomainSettings.GetApplicationSettingsByServiceId("admin");
                    if (_otherDefinition != null)
                    {
                        // The admin application's connection is read from its "connection"
                        // setting, not from a setting named like the one checked above.
                        m_AdminConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(_otherDefinition.DomainSettings, _otherDefinition.ApplicationID, _otherDefinition.Settings["connection"]);
                    }
                    else
                    {
                        m_AdminConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "AdminDatabaseConnectionString");
                    }
                }else
                {
				    m_AdminConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "AdminDatabaseConnectionString");
                }
                LoadConfigFile();
            }
        }

        /// <summary>
        /// Expects XML shaped as settings/add elements with key and value attributes. A missing
        /// file or bad XML is logged. A missing key makes SelectSingleNode return null and throw at
        /// .Value, so fields assigned before that key hold the new values and later ones keep their
        /// previous values.
        /// </summary>
        private void LoadConfigFile()
        {
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(m_ConfigFile);

                m_AgentTable = doc.SelectSingleNode("/settings/add[@key='AgentTable']/@value").Value;
                m_AgentQuery = doc.SelectSingleNode("/settings/add[@key='AgentQuery']/@value").Value;
                m_QueueTable = doc.SelectSingleNode("/settings/add[@key='QueueTable']/@value").Value;
                m_QueueQuery = doc.SelectSingleNode("/settings/add[@key='QueueQuery']/@value").Value;
                m_InboundTable = doc.SelectSingleNode("/settings/add[@key='InboundTable']/@value").Value;
                m_InboundQuery = doc.SelectSingleNode("/settings/add[@key='InboundQuery']/@value").Value;
                m_OutboundTable = doc.SelectSingleNode("/settings/add[@key='OutboundTable']/@value").Value;
                m_OutboundQuery = doc.SelectSingleNode("/settings/add[@key='OutboundQuery']/@value").Value;
                m_CampaignTable = doc.SelectSingleNode("/settings/add[@key='CampaignTable']/@value").Value;
                m_CampaignQuery = doc.SelectSingleNode("/settings/add[@key='CampaignQuery']/@value").Value;

            }
            catch(Exception x)
            {
                Monitoring.Log(x.ToString(), "TELBEVEXHistoricalSupervision");
            }
        }

        /// <summary>
        /// Only forwards the base result; no state of its own is released.
        /// </summary>
        public override bool Unload()
        {
            if (base.Unload())
            {
                return true;
            }

            return false;
        }

        public override void ProcessRequest(IHttpRequest request)
        {
			
            try
            {
                // The expires header repeats the date, and with no-cache this keeps clients from
                // reusing an earlier snapshot.
                string dateString = DateTime.Now.ToString("r");
                request.Response.Headers.Add("date", dateString);
                request.Response.Headers.Add("cache-control", "no-cache");
                request.Response.Headers.Add("expires", dateString);

                string fromString = null;
                bool getHistory = false;                
                // Strips the leading '?', drops empty pieces, and splits each piece at its first
                // '=' only. Names are lowercased but values are not, so "action=Reload" matches
                // neither action. For example, "?Action=reload&x" gives action→reload and x→null.
                // A repeated name makes Add throw, and the outer catch sends the exception text
                // back.
                if (request.Url.Query.Length > 0)
                {
                    string[] _parameterList = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
                    SortedDictionary<string, string> _parameters = new SortedDictionary<string, string>();

                    foreach (string _parameter in _parameterList)
                    {
                        string[] _parameterValue = _parameter.Split(ValueSeparator, 2);
                        if (_parameterValue.Length > 1)
                            _parameters.Add(_parameterValue[0].ToLowerInvariant(), _parameterValue[1]);
                        else
                            _parameters.Add(_parameterValue[0].ToLowerInvariant(), null);
                    }
                    // A reload rereads the templates and replies with a confirmation only; no data
                    // is queried.
                    if (_parameters.ContainsKey("action") && _parameters["action"] == "reload")
                    {
                        LoadConfigFile();
                        request.Response.SendText(string.Format("'{0}' file reloaded.", m_ConfigFile));
                        return;
                    }

                    if (_parameters.ContainsKey("action") && _parameters["action"] == "getrange")
                    {
                        getHistory = true;
                    }                    

                    if (_parameters.ContainsKey("from"))
                    {   
                        fromString = _parameters["from"];
                    }
                }

                StringBuilder histories = new StringBuilder();
                try
                {         
                    // Without "from", the range starts at midnight of the current UTC day. "from"
                    // is read at fixed positions: year at 0–3, month at 4–5, day at 6–7, hour at
                    // 8–9, minute at 10–11 and second at 12–13. A shorter or non-numeric value
                    // throws into the inner catch, which logs it, and the reply is empty text.
                    DateTime toDate = DateTime.UtcNow;
                    DateTime rangeStart = new DateTime(toDate.Year, toDate.Month, toDate.Day,0,0,0);
                    if(fromString != null)
                    {
                        rangeStart = new DateTime(int.Parse(fromString.Substring(0, 4)), int.Parse(fromString.Substring(4, 2)), int.Parse(fromString.Substring(6, 2)), int.Parse(fromString.Substring(8, 2)), int.Parse(fromString.Substring(10, 2)), int.Parse(fromString.Substring(12, 2)));
                    }
                    // rangeEnd starts as the current UTC time but is replaced by the last reset
                    // time found after rangeStart, so a snapshot always ends at a reset.
                    DateTime rangeEnd = toDate;
                    using (SqlConnection sqlConnection = m_MainConnectionProperties.CreateConnection())
                    {
                        
                        SqlConnectionExtension.MonitorConnection(sqlConnection);
                        sqlConnection.Open();

                        SqlCommand sqlCommand = sqlConnection.CreateCommand();

                        sqlCommand.CommandType = System.Data.CommandType.StoredProcedure;
                        sqlCommand.CommandText = "GetLastResetTime";
                        sqlCommand.Parameters.AddWithValue("@start", rangeStart);
                        var resultSet = sqlCommand.ExecuteReader();

                        if (resultSet.Read())
                        {
                            // A NULL maximum means no reset followed rangeStart, so the reply is
                            // just "-" and no tables are touched.
                            if (resultSet.IsDBNull(0)) 
                            {
                                request.Response.SendText("-");
                                return;
                            }                               

                            rangeEnd = resultSet.GetDateTime(0);                                
                            // For action=getrange, the reply is only the "start - end" line, sent
                            // right after the connection closes.
                            if (getHistory) histories.AppendLine(string.Format("{0} - {1}", rangeStart, rangeEnd));                                
                        }                            

                        sqlConnection.Close();
                    }

                    if (getHistory)
                    {
                        request.Response.SendText(histories.ToString(), ".txt");
                        return;
                    }

                    // The exact (rangeStart, rangeEnd) pair is looked up first. An existing row
                    // reuses the tables already built under its StorageIndex, so repeated requests
                    // for the same range skip rebuilding them.
                    object storageIndex = null;
                    TransactedConnection transactedConnection = m_MainConnectionProperties.GetTransactedOpenedDesignConnection();
                    try
                    {                            
                        SqlCommand command = transactedConnection.CreateCommand(); 
                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = "Select [StorageIndex] from [TimeKeys] where [RangeStart] = @rangeStart and [RangeEnd] = @rangeEnd";
                        command.Parameters.AddWithValue("@rangeStart", rangeStart);
                        command.Parameters.AddWithValue("@rangeEnd", rangeEnd);
                        storageIndex = command.ExecuteScalar();

                        // A new range gets a TimeKeys row whose identity comes back through the
                        // @identity output parameter. That number suffixes the five table names,
                        // such as Users7 or Queues7 for index 7, and the tables are created and
                        // filled inside the same transaction.
                        if (storageIndex == null || storageIndex == DBNull.Value)
                        {
                            command = transactedConnection.CreateCommand();
                            command.CommandType = System.Data.CommandType.Text;
                            command.CommandText = "INSERT INTO [TimeKeys] ([RangeStart], [RangeEnd]) values (@rangeStart, @rangeEnd); set @identity = SCOPE_IDENTITY()";
                            command.Parameters.AddWithValue("@rangeStart", rangeStart);
                            command.Parameters.AddWithValue("@rangeEnd", rangeEnd);
                            SqlParameter p = command.CreateParameter();
                            p.ParameterName = "@identity";
                            p.SqlDbType = System.Data.SqlDbType.Int;
                            p.Direction = System.Data.ParameterDirection.Output;
                            command.Parameters.Add(p);                                
                            command.ExecuteNonQuery();

                            storageIndex = p.Value;
                            CreateStorageAndFill(transactedConnection, String.Format("Users{0}", storageIndex), m_AgentTable, m_AgentQuery, rangeStart, rangeEnd);
                            CreateStorageAndFill(transactedConnection, String.Format("Queues{0}", storageIndex), m_QueueTable, m_QueueQuery, rangeStart, rangeEnd);
                            CreateStorageAndFill(transactedConnection, String.Format("Inbounds{0}", storageIndex), m_InboundTable, m_InboundQuery, rangeStart, rangeEnd);
                            CreateStorageAndFill(transactedConnection, String.Format("Outbounds{0}", storageIndex), m_OutboundTable, m_OutboundQuery, rangeStart, rangeEnd);
                            CreateStorageAndFill(transactedConnection, String.Format("Campaigns{0}", storageIndex), m_CampaignTable, m_CampaignQuery, rangeStart, rangeEnd);
                        }

                        // Committing before extraction matters because ExtractData reads over
                        // separate connections. On any failure the transaction is rolled back, and
                        // extraction still runs with whatever storageIndex holds; a table that
                        // does not exist is logged by ExtractData and its section stays empty.
                        m_MainConnectionProperties.CommitTransactedOpenedDesignConnection();

                    }catch(Exception fillException)
                    {
                        Monitoring.Log(fillException.ToString(), "TELBEVEXHistoricalSupervision");
                        m_MainConnectionProperties.RollbackTransactedOpenedDesignConnection();
                    }

                    // The reply lists five sections in a fixed order, users, queues, inbounds,
                    // outbounds and campaigns, each followed by a "-" line that a reader can split
                    // on.
                    ExtractData(string.Format("Users{0}", storageIndex), histories);
                    histories.AppendLine("-");
                    ExtractData(string.Format("Queues{0}", storageIndex), histories);
                    histories.AppendLine("-");
                    ExtractData(string.Format("Inbounds{0}", storageIndex), histories);
                    histories.AppendLine("-");
                    ExtractData(string.Format("Outbounds{0}", storageIndex), histories);
                    histories.AppendLine("-");
                    ExtractData(string.Format("Campaigns{0}", storageIndex), histories);
                    histories.AppendLine("-");
                }
                catch (Exception sqlException)
                {
                    Monitoring.Log(sqlException.ToString(), "TELBEVEXHistoricalSupervision");                        
                }

                // This is also reached after the inner catch, so a logged failure yields whatever
                // text was gathered before it, possibly empty.
                request.Response.SendText(histories.ToString(), ".txt");

            }
            catch (Exception e)
            {
                request.Response.SendText(e.ToString());
            }
        }

        /// <summary>
        /// Skips the table entirely when its creation template is empty, and runs the fill only
        /// when a fill template exists, so a table can be created but left empty.
        /// </summary>
        private void CreateStorageAndFill(TransactedConnection transactedConnection, String tableName, String tableCreation, String fillQuery, DateTime startDate, DateTime endDate)
        {
            if (!String.IsNullOrEmpty(tableCreation))
            {
                SqlCommand creationCommand = transactedConnection.CreateCommand();
                creationCommand.CommandType = System.Data.CommandType.Text;
                // Only {0} is substituted here; for example, tableName "Users7" replaces {0} in
                // the creation template.
                creationCommand.CommandText = String.Format(tableCreation, tableName);
                creationCommand.ExecuteNonQuery();

                if (!String.IsNullOrEmpty(fillQuery))
                {
                    creationCommand = transactedConnection.CreateCommand();
                    creationCommand.CommandType = System.Data.CommandType.Text;
                    creationCommand.CommandText = String.Format(fillQuery, m_ReportingConnectionProperties.GetInitialCatalog(), tableName, m_AdminConnectionProperties.GetInitialCatalog());
                    creationCommand.Parameters.AddWithValue("@rangeStart", startDate);
                    creationCommand.Parameters.AddWithValue("@rangeEnd", endDate);
                    creationCommand.ExecuteNonQuery();
                }
            }
        }
        
        /// <summary>
        /// Appends a header line of quoted column names and then one line per row. String-typed
        /// columns are wrapped in double quotes and other types use ToString, so DBNull becomes an
        /// empty field. For example, columns Name and Calls give "Name","Calls" followed by "A",3.
        /// Rows appended before a failure stay in the builder, and the error is only logged.
        /// </summary>
        private void ExtractData(string tableName, StringBuilder builder)
        {
            try
            {
                using(SqlConnection sqlConnection = m_MainConnectionProperties.CreateConnection())
                {
                    SqlConnectionExtension.MonitorConnection(sqlConnection);
                    sqlConnection.Open();                    

                    SqlCommand sqlCommand = sqlConnection.CreateCommand();
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = String.Format("select * from {0}", tableName);
                    var resultSet = sqlCommand.ExecuteReader();
                    List<String> values = new List<String>();
                    for (int i = 0; i < resultSet.FieldCount; i++)
                    {
                        values.Add("\"" + resultSet.GetName(i) + "\"");
                    }

                    builder.AppendLine(String.Join(",", values));
                    while (resultSet.Read())
                    {
                        values.Clear();
                        for (int i = 0; i < resultSet.FieldCount; i++)
                        {
                            if (resultSet.GetFieldType(i) == typeof(String))
                                values.Add("\"" + resultSet.GetValue(i) + "\"");
                            else
                                values.Add(resultSet.GetValue(i).ToString());
                        }
                        builder.AppendLine(String.Join(",", values));
                    }
                    sqlConnection.Close();
                }

            }catch(Exception extractException)
            {
                Monitoring.Log(extractException.ToString(), "TELBEVEXHistoricalSupervision");
            }
        }

    }

    /// <summary>
    /// Maps the TimeKeys table. Its composite key (RangeStart, RangeEnd) matches the lookup in
    /// ProcessRequest, and the identity StorageIndex numbers the snapshot tables built for that
    /// range.
    /// </summary>
    [DBSerializable(TableName = "TimeKeys")]
    public class TimeKey
    {
        [DBSerializableField(Nullable = false)]
        [DBPrimaryKeyField(Ordinal = 0)]
        public DateTime RangeStart { get; set; }

        [DBSerializableField(Nullable = false)]
        [DBPrimaryKeyField(Ordinal = 1)]
        public DateTime RangeEnd { get; set; }

        [DBSerializableField(Nullable = false)]
        [DBIdentityField]
        public int StorageIndex { get; set; }
    }
}
