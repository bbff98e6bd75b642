/*
 * Sets up a SQL Server contact provider for one activity. It reads options from extraData, builds
 * the request texts, creates a set of SqlCommands each on a SqlConnection of its own, and then
 * writes the retrieval queries to the database as stored procedures. Both Initialize overloads
 * keep one order: option fields, base.Initialize, the Initialize* request builders, the commands,
 * and last the Persist* methods, which read the finished commands' parameters and text. When
 * UseConnectionPool is on, the connection helpers strip the initial catalog from each connection
 * and record it in m_DatabaseChange. The Persist* methods bake current parameter values into the
 * procedure body as literals and only trace failures.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
    public partial class SqlContactsProvider : BaseDBContactsDataSource8
    {
        private void InitializeVerifyMissed()
        {
            // The SET clause is passed in as the literal text "{0}", so the stored request still
            // holds a {0} placeholder where the assignments belong and must be filled in before
            // the batch can run; only the table name is filled in here.
            this.m_VerifyMissedRequest = string.Format("DECLARE @T TABLE (handler char(32)); update top (@count) {0} set {1} output deleted.targethandler INTO @T where state = 15 and @now > dialenddate and LastDialStatusCount>=@consecutiveness; SELECT * FROM @T ", this.m_SystemDataTable, "{0}");
        }

        private void InitializeSetStatus()
        {
            // The command text is a procedure name rather than a query, and Initialize marks
            // m_SetStatusCommand as StoredProcedure. A campaign id of 12 gives
            // InternalSetStatus12, and a null campaign id gives plain InternalSetStatus.
            this.m_BaseSetStatusRequest = string.Format("InternalSetStatus{0}", m_CampaignId);
        }

        private void InitializeSetQualification()
        {
            // Same naming as the status procedure: campaign 12 gives InternalSetQualification12,
            // run as a stored procedure.
            this.m_BaseSetQualificationRequest = string.Format("InternalSetQualification{0}", m_CampaignId);
        }

        /// <summary>
        /// Prepares a value for placement between single quotes in generated T-SQL by doubling
        /// every quote, so O'Brien becomes O''Brien. The value goes through Convert.ToString first,
        /// which turns null into an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// With pooling enabled, the Initial Catalog entry is removed from the string and its value
        /// is kept in m_DatabaseChange. For example, "Data Source=srv;Initial
        /// Catalog=Dialer;Integrated Security=true" yields a connection on "Data
        /// Source=srv;Integrated Security=true" with m_DatabaseChange set to Dialer.
        /// </summary>
        private SqlConnection CreateConnection(string connection)
        {
            // This is reset on every call, so m_DatabaseChange describes the most recently created
            // connection. It stays null when pooling is off or the string is null.
            this.m_DatabaseChange = null;
            if (connection != null && this.UseConnectionPool)
            {
                List<String> list = new List<string>();
                string[] conns = connection.Split(';');
                foreach (string c in conns)
                {
                    // The match ignores case but must be at the very start of the segment, so a
                    // segment with spaces before the key is passed through unchanged.
                    if(c.StartsWith("Initial Catalog=", StringComparison.OrdinalIgnoreCase))
                    {
                        // If the string has several Initial Catalog entries, the last one wins.
                        this.m_DatabaseChange = c.Substring("Initial Catalog=".Length);
                    }
                    else
                        list.Add(c);
                }
                // The remaining segments are rejoined with ';' in their original order.
                return new SqlConnection(string.Join(";", list.ToArray()));
            }
            else
                return new SqlConnection(connection);
        }

        /// <summary>
        /// Same split as the string overload, except that the catalog name comes from
        /// GetInitialCatalog and the catalog-free connection from CreateConnectionNoInitialCatalog.
        /// </summary>
        private SqlConnection CreateConnection(DBConnectionProperties connectionProperties)
        {
            this.m_DatabaseChange = null;
            if(connectionProperties != null && this.UseConnectionPool)
            {
                this.m_DatabaseChange = connectionProperties.GetInitialCatalog((string)null);
                return connectionProperties.CreateConnectionNoInitialCatalog((string)null);
            }
            else
                return connectionProperties.CreateConnection((string) null, new bool?());
        }

        /// <summary>
        /// Design-time counterpart used by the Persist* methods to get the connection on which
        /// stored procedures are written. It also resets m_DatabaseChange, so after a Persist call
        /// with properties the field holds the design catalog, or null with pooling off.
        /// </summary>
        private SqlConnection CreateDesignConnection(DBConnectionProperties connectionProperties)
        {
            this.m_DatabaseChange = null;
            if (connectionProperties != null && this.UseConnectionPool)
            {
                this.m_DatabaseChange = connectionProperties.GetDesignInitialCatalog((string)null);
                return connectionProperties.CreateDesignConnectionNoInitialCatalog((string)null);
            }
            else
                return connectionProperties.CreateDesignConnection((string)null, new bool?());
        }

        /// <summary>
        /// This is the connection-string entry point. PersistRetrieval and
        /// PersistTargetedCallbacksRetrieval come last because they read m_RetrievalCommand and
        /// m_RetrievalTargetedCallbacksCommand, which must already exist.
        /// </summary>
        public override void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData)
        {
            // Only this field is cleared first. If extraData is null, every read below throws and
            // is swallowed, which leaves this field null and the other option fields at the values
            // they already held.
            m_AppointmentsContext = null;
            // A missing key makes the NameValueCollection indexer return null rather than throw,
            // so this try/catch only matters when extraData itself is null.
            try { m_AppointmentsContext = extraData["AppointmentsContext"]; }
            catch { }
            try { m_SystemDataTable = extraData["SystemTable"]; }
            catch { }
            try { m_QuotasTable = extraData["QuotasTable"]; }
            catch { }
            try { m_CampaignId = extraData["CampaignId"]; }
            catch { }
            // bool.Parse throws on a missing or unrecognised value; the exception is swallowed and
            // the flag keeps its previous value.
            try { m_QuotasTimeRelatedFieldIsNow = bool.Parse(extraData["QuotasTimeRelatedFieldIsNow"]); }
            catch { }
            try
            {
                // The raw value is stored first. If the parsing below throws, this raw text stays
                // in the field and the @now override is skipped.
                m_QuotasTimerelatedField = extraData["QuotasTimeRelatedField"];
                if (m_QuotasTimerelatedField != null)
                {
                    // A value starting with the marker prefix names a system field by number: the
                    // suffix is parsed as an int and cast to SystemFieldMeanings, and the enum
                    // name becomes a column of alias SD. Anything else becomes a column of alias
                    // CD. An undefined number prints as digits, so a suffix of 999 with no such
                    // member gives SD.[999].
                    if (m_QuotasTimerelatedField.StartsWith("z10000000000000000000000000001"))
                        m_QuotasTimerelatedField = "SD.["+ ( (SystemFieldMeanings) int.Parse(m_QuotasTimerelatedField.Substring("z10000000000000000000000000001".Length))).ToString()+"]";
                    else
                        m_QuotasTimerelatedField = "CD.[" + m_QuotasTimerelatedField + "]";
                    // The override runs after the mapping, so when QuotasTimeRelatedFieldIsNow is
                    // true the configured field is parsed and then replaced by the @now parameter.
                    if (m_QuotasTimeRelatedFieldIsNow)
                        m_QuotasTimerelatedField = "@now";
                }

            }
            catch { }
            // A missing or non-numeric granularity leaves m_QuotasGranularity unchanged.
            try { m_QuotasGranularity = int.Parse(extraData["QuotasGranularity"]); }
            catch { }
            // Granularity 0 overrides everything above, @now included, with the SQL text null.
            // This check runs whether or not the parse succeeded.
            if (m_QuotasGranularity == 0)
                m_QuotasTimerelatedField = "null";
            // Both delays keep their previous values when the key is missing or not a whole
            // number.
            try { m_QuotasMinimumDelay = int.Parse(extraData["QuotasMinimumDelay"]); }
            catch { }
            try { m_QuotasMaximumDelay = int.Parse(extraData["QuotasMaximumDelay"]); }
            catch { }

            // A context of Sales becomes Agenda_Sales; a null or empty context is left as it is.
            if(!string.IsNullOrEmpty(m_AppointmentsContext))
            {
                m_AppointmentsContext = string.Format("Agenda_{0}", m_AppointmentsContext);
            }

            // Called only after the provider's own option fields are set, so those values are in
            // place for anything base.Initialize or the request builders read.
            base.Initialize(id, connection, dataSource, configuration, extraData);
            string rowCountPart = this.BaseRetrievalRowCountPart();
            string selectFromPart = this.BaseRetrievalSelectPart(dataSource);
            string wherePart = this.BaseRetrievalFilterPart();
            string retrievalRequest;
            // WHERE (0=0) is always true, so the retrieval request keeps the same "... WHERE (...)
            // " shape with or without a configured filter. Text appended later therefore follows a
            // WHERE clause in both cases.
            if (!string.IsNullOrEmpty(wherePart))
                retrievalRequest = string.Format("{0};{1} WHERE ({2}) ", rowCountPart, selectFromPart, wherePart);
            else
                retrievalRequest = string.Format("{0};{1} WHERE (0=0) ", rowCountPart, selectFromPart);
            // The same sort order is given to the retrieval, progressive, non-targeted and
            // targeted callbacks builders.
            string sortOrder = this.BaseSortOrder();

            // Lookups by id and by customer id receive the row-count and select parts with no
            // WHERE clause, so the configured filter is not passed to them.
            this.InitializeRetrievalById(string.Format("{0};{1}", rowCountPart, selectFromPart));
            this.InitializeRetrievalByCustomerId(string.Format("{0};{1}", rowCountPart, selectFromPart));

            this.InitializeRetrieval(retrievalRequest, sortOrder);
            // This builder receives the bare filter rather than the finished retrieval request.
            this.InitializeGetSystemDataInformation(dataSource, wherePart);
            this.InitializeProgressiveRetrieval(retrievalRequest, sortOrder);
            this.InitializeNonTargetedCallbacksRetrieval(retrievalRequest, sortOrder);
            this.InitializeLockCommand();
            this.InitializeUnlockCommand();
            this.InitializeSetNewActivity();
            this.InitializeCallbackRequest();
            this.InitializeRetryAtRequest();
            this.InitializeRetryNotBeforeRequest();
            this.InitializeDoNotRetryRequest();
            this.InitializeSetStatus();
            this.InitializeSetQualification();
            // Targeted callbacks start from the select part alone, without the row-count part or
            // the filter.
            this.InitializeTargetedCallbacksRetrieval(selectFromPart, sortOrder);
            this.InitializeVerifyMissed();

            // Each command gets its own SqlConnection from CreateConnection, so no two commands
            // share a connection object and each can be opened and closed on its own.
            this.m_RetrievalByCustomerIdCommand = new SqlCommand(this.m_BaseRetrievalByCustomerIdCommandRequest, CreateConnection(connection));
            this.m_RetrievalByIdCommand = new SqlCommand(this.m_BaseRetrievalByIdCommandRequest, CreateConnection(connection));
            // m_RetrievalCommand and the two dialable-count commands start with identical text
            // (request plus suffix) and differ here only in their connection objects.
            this.m_RetrievalCommand = new SqlCommand(this.m_BaseRetrievalCommandRequest + this.m_BaseRetrievalCommandRequestSuffix, CreateConnection(connection));
            this.m_DialiableNowCountCmd = new SqlCommand(this.m_BaseRetrievalCommandRequest + this.m_BaseRetrievalCommandRequestSuffix, CreateConnection(connection));
            this.m_DialiableNextHourCountCmd = new SqlCommand(this.m_BaseRetrievalCommandRequest + this.m_BaseRetrievalCommandRequestSuffix, CreateConnection(connection));
            this.m_RetrievalProgressiveCommand = new SqlCommand(this.m_BaseProgressiveRetrievalCommandRequest + this.m_BaseProgressiveRetrievalCommandRequestSuffix, CreateConnection(connection));
            this.m_RetrievalNonTargetedCallbacksCommand = new SqlCommand(this.m_BaseNonTargetedCallbacksRetrievalCommandRequest + this.m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix, CreateConnection(connection));
            // No command is built for the single targeted callback here; the field is only
            // cleared.
            this.m_RetrievalTargetedCallbackCommand = null;
            this.m_RetrievalTargetedCallbacksCommand = new SqlCommand(this.m_BaseTargetedCallbacksRetrievalCommandRequest + this.m_BaseTargetedCallbacksRetrievalCommandRequestSuffix, CreateConnection(connection));
            this.m_LockCommand = new SqlCommand(this.m_BaseLockCommandRequest, CreateConnection(connection));
            this.m_UnlockCommand = new SqlCommand(this.m_BaseUnlockCommandRequest, CreateConnection(connection));
            this.m_SetNewActivityCommand = new SqlCommand(this.m_BaseSetNewActivityRequest, CreateConnection(connection));
            this.m_SetCallbackCommand = new SqlCommand(this.m_BaseSetCallbackRequest, CreateConnection(connection));
            this.m_SetRetryAtCommand = new SqlCommand(this.m_BaseSetRetryAtRequest, CreateConnection(connection));
            this.m_SetRetryNotBeforeCommand = new SqlCommand(this.m_BaseSetRetryNotBeforeRequest, CreateConnection(connection));
            this.m_SetDoNotRetryCommand = new SqlCommand(this.m_BaseSetDoNotRetryRequest, CreateConnection(connection));
            this.m_SetDoNotRetryAgentCommand = new SqlCommand(this.m_BaseSetDoNotRetryAgentRequest, CreateConnection(connection));
            this.m_SetStatusCommand = new SqlCommand(this.m_BaseSetStatusRequest, CreateConnection(connection));
            this.m_SetQualificationCommand = new SqlCommand(this.m_BaseSetQualificationRequest, CreateConnection(connection));
            this.m_GetSystemDataInformationCommand = new SqlCommand(this.m_GetSystemDataInformationRequest, CreateConnection(connection));
            // This command is created with a connection but no command text.
            this.m_DBActionCommand = new SqlCommand();
            this.m_DBActionCommand.Connection = CreateConnection(connection);
            this.m_VerifyMissedCommand = new SqlCommand(this.m_VerifyMissedRequest, CreateConnection(connection));
            // Exactly these eight commands are switched to StoredProcedure; every other command
            // created here keeps the default CommandType.Text.
            this.m_SetCallbackCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetDoNotRetryAgentCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetDoNotRetryCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetNewActivityCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetQualificationCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetRetryAtCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetRetryNotBeforeCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetStatusCommand.CommandType = System.Data.CommandType.StoredProcedure;

            // This must follow command creation, because PersistRetrieval reads
            // m_RetrievalCommand's parameters and text. Without connection properties, it writes
            // the procedure through that command's own connection.
            this.PersistRetrieval();
            this.PersistTargetedCallbacksRetrieval();
        }

        /// <summary>
        /// Same sequence as the connection-string overload, with connections built from
        /// DBConnectionProperties. It passes the properties on so the Persist* methods write over a
        /// design connection. It also calls PersistTargetedCallbacksRetrievalEx, which the string
        /// overload does not.
        /// </summary>
        public override void Initialize(string id, DBConnectionProperties connectionProperties, string dataSource, XmlNodeList configuration, NameValueCollection extraData)
        {
            m_AppointmentsContext = null;
            try { m_AppointmentsContext = extraData["AppointmentsContext"]; }
            catch { }
            try { m_SystemDataTable = extraData["SystemTable"]; }
            catch { }
            try { m_QuotasTable = extraData["QuotasTable"]; }
            catch { }
            try { m_QuotasTimeRelatedFieldIsNow = bool.Parse(extraData["QuotasTimeRelatedFieldIsNow"]); }
            catch { }
            try
            {
                m_QuotasTimerelatedField = extraData["QuotasTimeRelatedField"];
                if (m_QuotasTimerelatedField != null)
                {
                    if (m_QuotasTimerelatedField.StartsWith("z10000000000000000000000000001"))
                        m_QuotasTimerelatedField = "SD.[" + ((SystemFieldMeanings)int.Parse(m_QuotasTimerelatedField.Substring("z10000000000000000000000000001".Length))).ToString() + "]";
                    else
                        m_QuotasTimerelatedField = "CD.[" + m_QuotasTimerelatedField + "]";
                    if(m_QuotasTimeRelatedFieldIsNow)
                        m_QuotasTimerelatedField = "@now";
                }

            }
            catch { }
            try { m_QuotasGranularity = int.Parse(extraData["QuotasGranularity"]); }
            catch { }
            if (m_QuotasGranularity == 0)
                m_QuotasTimerelatedField = "null";
            try { m_QuotasMinimumDelay = int.Parse(extraData["QuotasMinimumDelay"]); }
            catch { }
            try { m_QuotasMaximumDelay = int.Parse(extraData["QuotasMaximumDelay"]); }
            catch { }
            // CampaignId is read last in this overload, but still before InitializeSetStatus and
            // InitializeSetQualification use it to name their procedures.
            try { m_CampaignId = extraData["CampaignId"]; }
            catch { }

            if (!string.IsNullOrEmpty(m_AppointmentsContext))
            {
                m_AppointmentsContext = string.Format("Agenda_{0}", m_AppointmentsContext);
            }

            base.Initialize(id, connectionProperties, dataSource, configuration, extraData);

            string rowCountPart = this.BaseRetrievalRowCountPart();
            string selectFromPart = this.BaseRetrievalSelectPart(dataSource);
            string wherePart = this.BaseRetrievalFilterPart();
            string retrievalRequest;
            if (!string.IsNullOrEmpty(wherePart))
                retrievalRequest = string.Format("{0};{1} WHERE ({2}) ", rowCountPart, selectFromPart, wherePart);
            else
                retrievalRequest = string.Format("{0};{1} WHERE (0=0) ", rowCountPart, selectFromPart);
            string sortOrder = this.BaseSortOrder();

            this.InitializeRetrievalById(string.Format("{0};{1}", rowCountPart, selectFromPart));
            this.InitializeRetrievalByCustomerId(string.Format("{0};{1}", rowCountPart, selectFromPart));

            this.InitializeRetrieval(retrievalRequest, sortOrder);
            this.InitializeGetSystemDataInformation(dataSource, wherePart);
            this.InitializeProgressiveRetrieval(retrievalRequest, sortOrder);
            this.InitializeNonTargetedCallbacksRetrieval(retrievalRequest, sortOrder);
            this.InitializeLockCommand();
            this.InitializeUnlockCommand();
            this.InitializeSetNewActivity();
            this.InitializeCallbackRequest();
            this.InitializeRetryAtRequest();
            this.InitializeRetryNotBeforeRequest();
            this.InitializeDoNotRetryRequest();
            this.InitializeSetStatus();
            this.InitializeSetQualification();
            this.InitializeTargetedCallbacksRetrieval(selectFromPart, sortOrder);
            this.InitializeVerifyMissed();

            // As in the other overload, each command gets a separate connection, here created from
            // the properties.
            this.m_RetrievalByCustomerIdCommand = new SqlCommand(this.m_BaseRetrievalByCustomerIdCommandRequest, CreateConnection(connectionProperties));
            this.m_RetrievalByIdCommand = new SqlCommand(this.m_BaseRetrievalByIdCommandRequest, CreateConnection(connectionProperties));
            this.m_RetrievalCommand = new SqlCommand(this.m_BaseRetrievalCommandRequest + this.m_BaseRetrievalCommandRequestSuffix, CreateConnection(connectionProperties));
            this.m_DialiableNowCountCmd = new SqlCommand(this.m_BaseRetrievalCommandRequest + this.m_BaseRetrievalCommandRequestSuffix, CreateConnection(connectionProperties));
            this.m_DialiableNextHourCountCmd = new SqlCommand(this.m_BaseRetrievalCommandRequest + this.m_BaseRetrievalCommandRequestSuffix, CreateConnection(connectionProperties));
            this.m_RetrievalProgressiveCommand = new SqlCommand(this.m_BaseProgressiveRetrievalCommandRequest + this.m_BaseProgressiveRetrievalCommandRequestSuffix, CreateConnection(connectionProperties));
            this.m_RetrievalNonTargetedCallbacksCommand = new SqlCommand(this.m_BaseNonTargetedCallbacksRetrievalCommandRequest + this.m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix, CreateConnection(connectionProperties));
            this.m_RetrievalTargetedCallbackCommand = null;
            this.m_RetrievalTargetedCallbacksCommand = new SqlCommand(this.m_BaseTargetedCallbacksRetrievalCommandRequest + this.m_BaseTargetedCallbacksRetrievalCommandRequestSuffix, CreateConnection(connectionProperties));
            this.m_LockCommand = new SqlCommand(this.m_BaseLockCommandRequest, CreateConnection(connectionProperties));
            this.m_UnlockCommand = new SqlCommand(this.m_BaseUnlockCommandRequest, CreateConnection(connectionProperties));
            this.m_SetNewActivityCommand = new SqlCommand(this.m_BaseSetNewActivityRequest, CreateConnection(connectionProperties));
            this.m_SetCallbackCommand = new SqlCommand(this.m_BaseSetCallbackRequest, CreateConnection(connectionProperties));
            this.m_SetRetryAtCommand = new SqlCommand(this.m_BaseSetRetryAtRequest, CreateConnection(connectionProperties));
            this.m_SetRetryNotBeforeCommand = new SqlCommand(this.m_BaseSetRetryNotBeforeRequest, CreateConnection(connectionProperties));
            this.m_SetDoNotRetryCommand = new SqlCommand(this.m_BaseSetDoNotRetryRequest, CreateConnection(connectionProperties));
            this.m_SetDoNotRetryAgentCommand = new SqlCommand(this.m_BaseSetDoNotRetryAgentRequest, CreateConnection(connectionProperties));
            this.m_SetStatusCommand = new SqlCommand(this.m_BaseSetStatusRequest, CreateConnection(connectionProperties));
            this.m_SetQualificationCommand = new SqlCommand(this.m_BaseSetQualificationRequest, CreateConnection(connectionProperties));
            this.m_GetSystemDataInformationCommand = new SqlCommand(this.m_GetSystemDataInformationRequest, CreateConnection(connectionProperties));
            this.m_DBActionCommand = new SqlCommand();
            this.m_DBActionCommand.Connection = CreateConnection(connectionProperties);
            this.m_VerifyMissedCommand = new SqlCommand(this.m_VerifyMissedRequest, CreateConnection(connectionProperties));
            this.m_SetCallbackCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetDoNotRetryAgentCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetDoNotRetryCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetNewActivityCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetQualificationCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetRetryAtCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetRetryNotBeforeCommand.CommandType = System.Data.CommandType.StoredProcedure;
            this.m_SetStatusCommand.CommandType = System.Data.CommandType.StoredProcedure;

            // Runs after the commands exist, since each Persist* method reads its command's
            // parameters and text.
            this.PersistRetrieval(connectionProperties);
            this.PersistTargetedCallbacksRetrieval(connectionProperties);
            this.PersistTargetedCallbacksRetrievalEx(connectionProperties);
        }

        /// <summary>
        /// With null properties, PersistRetrieval takes its else branch and writes through
        /// m_RetrievalCommand's own connection.
        /// </summary>
        protected void PersistRetrieval()
        {
            this.PersistRetrieval((DBConnectionProperties)null);
        }

        protected void PersistRetrieval(DBConnectionProperties connectionProperties)
        {
            try
            {
                this.PrepareRetrieval(0, MediaType.Telephone, this.Id);
                StringBuilder sb = new StringBuilder(512);
                // Declarations go straight into sb while the matching set statements collect in
                // list. The body is therefore the parameter list, every declare, every set, and
                // then the query.
                List<string> list = new List<string>();
                // The text starts at the parameter list; the procedure name is passed separately
                // to CreateOrAlter.
                sb.AppendLine("(@number int,@now datetime) as begin");
                foreach (SqlParameter param in m_RetrievalCommand.Parameters)
                {
                    if (param.ParameterName.Equals("@now"))
                        continue;
                    else if (param.ParameterName.Equals("@number"))
                        continue;
                    else if (param.ParameterName.Equals("@currentActivity"))
                    {
                        // @currentActivity is set from this.Id whatever the parameter currently
                        // holds; an id of A'1 is written as set @currentActivity ='A''1';.
                        sb.AppendFormat("declare @currentActivity char(32);\n");
                        list.Add(string.Format("set @currentActivity ='{0}';", EscapeSqlLiteral(this.Id)));
                        continue;
                    }
                    switch (param.SqlDbType)
                    {
                        // Numeric values go in unquoted, bit values are quoted, and text values are
                        // quoted with embedded quotes doubled. A null value formats as an empty string, which
                        // leaves "set @x = ;" and makes CreateOrAlter fail; the catch below then
                        // only traces the error.
                        case SqlDbType.Bit:
                            sb.AppendFormat("declare {0} bit;\n", param.ParameterName);
                            // A SqlBoolean prints as True or False, giving set @p = 'True'; which
                            // SQL Server converts to 1.
                            list.Add(string.Format("set {0} = '{1}';", param.ParameterName, param.SqlValue));
                            break;
                        case SqlDbType.Char:
                            // The declared length follows param.Size. With a Size of 32 and the
                            // value ab'c this yields declare @p char(32); and set @p = 'ab''c';.
                            sb.AppendFormat("declare {0} char({1});\n", param.ParameterName, param.Size);
                            list.Add(string.Format("set {0} = '{1}';", param.ParameterName, EscapeSqlLiteral(param.SqlValue)));
                            break;
                        // The datetime literal is written in ISO 8601 form with the invariant
                        // culture, so the server's language and date format settings do not change
                        // how it is read.
                        case SqlDbType.DateTime:
                            sb.AppendFormat("declare {0} datetime;\n", param.ParameterName);
                            list.Add(string.Format(CultureInfo.InvariantCulture, "set {0} = '{1:yyyy-MM-dd'T'HH:mm:ss.fff}';", param.ParameterName, param.Value));
                            break;
                        case SqlDbType.Decimal:
                            sb.AppendFormat("declare {0} decimal;\n", param.ParameterName);
                            // Decimal, float and int values are written unquoted with their
                            // current-culture ToString; an int of 5 gives set @p = 5;.
                            list.Add(string.Format("set {0} = {1};", param.ParameterName, param.SqlValue));
                            break;
                        case SqlDbType.Float:
                            sb.AppendFormat("declare {0} float;\n", param.ParameterName);
                            list.Add(string.Format("set {0} = {1};", param.ParameterName, param.SqlValue));
                            break;
                        case SqlDbType.Int:
                            sb.AppendFormat("declare {0} int;\n", param.ParameterName);
                            list.Add(string.Format("set {0} = {1};", param.ParameterName, param.SqlValue));
                            break;
                        case SqlDbType.VarChar:
                            // varchar and nvarchar take their declared length from param.Size, and
                            // their values are escaped the same way as char.
                            sb.AppendFormat("declare {0} varchar({1});\n", param.ParameterName, param.Size);
                            list.Add(string.Format("set {0} = '{1}';", param.ParameterName, EscapeSqlLiteral(param.SqlValue)));
                            break;
                        case SqlDbType.NVarChar:
                            sb.AppendFormat("declare {0} nvarchar({1});\n", param.ParameterName, param.Size);
                            list.Add(string.Format("set {0} = '{1}';", param.ParameterName, EscapeSqlLiteral(param.SqlValue)));
                            break;
                        // Image, Money, NChar and NText parameters, and any type not listed, get
                        // neither a declaration nor a value.
                        case SqlDbType.Image:
                            break;
                        case SqlDbType.Money:
                            break;
                        case SqlDbType.NChar:
                            break;
                        case SqlDbType.NText:
                            break;
                    }
                }
                foreach(string item in list)
                    sb.AppendLine(item);
                // The query text is appended unchanged after the set statements, so it reads the
                // local variables under the same names the parameters had.
                sb.Append(m_RetrievalCommand.CommandText);
                sb.Append(" end");
                // With connection properties, the procedure is written over a separate design
                // connection that the using block disposes. Otherwise m_RetrievalCommand's own
                // connection is opened and used.
                if(connectionProperties!=null)
                {
                    using(SqlConnection sqlConnection = this.CreateDesignConnection(connectionProperties))
                    {
                        this.OpenConnection(sqlConnection);
                        // The procedure is named GetNextContacts plus the activity id and is
                        // passed with DbRole.sysadmin and DbPermission.execute.
                        DataManager.CreateOrAlter(sqlConnection, SqlObjectType.SqlStoredProcedure, "GetNextContacts" + this.Id, sb.ToString(), DbRole.sysadmin, DbPermission.execute);
                    }
                }
                else
                {
                    this.OpenConnection(m_RetrievalCommand.Connection);
                    DataManager.CreateOrAlter(m_RetrievalCommand.Connection as SqlConnection, SqlObjectType.SqlStoredProcedure, "GetNextContacts" + this.Id, sb.ToString(), DbRole.sysadmin, DbPermission.execute);
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced, so Initialize completes even when the procedure could
                // not be written.
                Trace.WriteLine(ex.ToString());
            }
            finally
            {
                try
                {
                    // This closes the command's own connection in both branches, even when the
                    // design connection was used, and ignores any error from closing.
                    m_RetrievalCommand.Connection.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds GetTargetedCallbacksEx plus the activity id from the targeted-callbacks query,
        /// the same way PersistRetrieval builds GetNextContacts. It then rewrites the text so the
        /// procedure selects over a time window and can include other activities and filter by
        /// agent. Each Replace is an exact, case-sensitive text match; a pattern the query lacks is
        /// left alone without error.
        /// </summary>
        protected void PersistTargetedCallbacksRetrievalEx(DBConnectionProperties connectionProperties)
        {
            try
            {
                // Fills the command's parameters for telephone media and this activity before they
                // are copied into the body.
                this.PrepareGetTargetedCallbacksRetrieval(MediaType.Telephone, this.Id);
                StringBuilder sb = new StringBuilder(512);
                List<string> list = new List<string>();
                // Only @now is declared here; the first Replace below swaps this exact text for
                // the four new parameters.
                sb.AppendLine("(@now datetime) as begin");
                foreach (SqlParameter param in m_RetrievalTargetedCallbacksCommand.Parameters)
                {
                    if (param.ParameterName.Equals("@now"))
                        continue;
                    else if (param.ParameterName.Equals("@number"))
                        continue;
                    else if (param.ParameterName.Equals("@currentActivity"))
                    {
                        sb.AppendFormat("declare @currentActivity char(32);\n");
                        list.Add(string.Format("set @currentActivity ='{0}';", EscapeSqlLiteral(this.Id)));
                        continue;
                    }
                    switch (param.SqlDbType)
                    { 
                        case SqlDbType.Bit:
                            sb.AppendFormat("declare {0} bit;\n", param.ParameterName);
                            list.Add(string.Format( "set {0} = '{1}';", param.ParameterName, param.SqlValue));
                            break;
                        case SqlDbType.Char:
                            sb.AppendFormat("declare {0} char({1});\n", param.ParameterName, param.Size);
                            list.Add(string.Format("set {0} = '{1}';", param.ParameterName, EscapeSqlLiteral(param.SqlValue)));
                            break;
                        case SqlDbType.DateTime:
                            sb.AppendFormat("declare {0} datetime;\n", param.ParameterName);
                            list.Add(string.Format(CultureInfo.InvariantCulture, "set {0} = '{1:yyyy-MM-dd'T'HH:mm:ss.fff}';", param.ParameterName, param.Value));
                            break;
                        case SqlDbType.Decimal:
                            sb.AppendFormat("declare {0} decimal;\n", param.ParameterName);
                            list.Add(string.Format("set {0} = {1};", param.ParameterName, param.SqlValue));
                            break;
                        case SqlDbType.Float:
                            sb.AppendFormat("declare {0} float;\n", param.ParameterName);
                            list.Add(string.Format("set {0} = {1};", param.ParameterName, param.SqlValue));
                            break;
                        case SqlDbType.Int:
                            sb.AppendFormat("declare {0} int;\n", param.ParameterName);
                            list.Add(string.Format("set {0} = {1};", param.ParameterName, param.SqlValue));
                            break;
                        case SqlDbType.VarChar:
                            sb.AppendFormat("declare {0} varchar({1});\n", param.ParameterName, param.Size);
                            list.Add(string.Format("set {0} = '{1}';", param.ParameterName, EscapeSqlLiteral(param.SqlValue)));
                            break;
                        case SqlDbType.NVarChar:
                            sb.AppendFormat("declare {0} nvarchar({1});\n", param.ParameterName, param.Size);
                            list.Add(string.Format("set {0} = '{1}';", param.ParameterName, EscapeSqlLiteral(param.SqlValue)));
                            break;
                        case SqlDbType.Image:
                            break;
                        case SqlDbType.Money:
                            break;
                        case SqlDbType.NChar:
                            break;
                        case SqlDbType.NText:
                            break;
                    }
                }
                foreach (string item in list)
                    sb.AppendLine(item);
                sb.Append(m_RetrievalTargetedCallbacksCommand.CommandText);
                sb.Append(" end");
                var roleSql = sb.ToString();
                // Replaces the single @now parameter with @start, @end, @includeAllActivities and
                // @agent.
                roleSql = roleSql.Replace("(@now datetime)", "(@start datetime, @end datetime, @includeAllActivities bit, @agent nvarchar(32))");
                // Together with the next replacement, the dial window test becomes DialStartDate >
                // @start and DialStartDate < @end. A callback with a DialStartDate of 10:30 is
                // kept for @start 10:00 and @end 11:00, and dropped for @start 10:30 because both
                // bounds are exclusive.
                roleSql = roleSql.Replace("SD.DialStartDate<@now", "SD.DialStartDate<@end");
                roleSql = roleSql.Replace("SD.DialEndDate>@now", "SD.DialStartDate>@start");
                // This and the next two lines switch each listed use of @now to @start.
                roleSql = roleSql.Replace("@now, @minDate, @maxDate", "@start, @minDate, @maxDate");
                roleSql = roleSql.Replace("WHEN @now is null", "WHEN @start is null");
                roleSql = roleSql.Replace("dbo.GetTimeSequence(@now,", "dbo.GetTimeSequence(@start,");
                // With @includeAllActivities = 1, rows held by any activity whose id does not
                // begin with an underscore also qualify. With 0 or null, only the original test
                // for this activity or no activity applies.
                roleSql = roleSql.Replace("(SD.CurrentActivity=@currentActivity OR SD.CurrentActivity is null)", "(SD.CurrentActivity=@currentActivity OR SD.CurrentActivity is null OR (@includeAllActivities=1 AND SUBSTRING(SD.CurrentActivity,1,1)<>'_' ))");
                // A null @agent keeps every targeted row; otherwise only rows whose TargetHandler
                // equals @agent remain.
                roleSql = roleSql.Replace("SD.TargetHandler is not null", "(SD.TargetHandler is not null AND (SD.TargetHandler = @agent OR @agent is null))");
                // Adds the dial start date to the result as SDDialStartDate, next to
                // SDDialEndDate.
                roleSql = roleSql.Replace("SD.DialEndDate as SDDialEndDate", "SD.DialEndDate as SDDialEndDate, SD.DialStartDate as SDDialStartDate");

                // Same connection choice as PersistRetrieval: a design connection when properties
                // are given, otherwise the command's own connection.
                if(connectionProperties!=null)
                {
                    using (SqlConnection sqlConnection = this.CreateDesignConnection(connectionProperties))
                    {
                        this.OpenConnection(sqlConnection);
                        DataManager.CreateOrAlter(sqlConnection, SqlObjectType.SqlStoredProcedure, "GetTargetedCallbacksEx" + this.Id, roleSql, DbRole.sysadmin, DbPermission.execute);
                    }
                }
                else
                {
                    this.OpenConnection(m_RetrievalTargetedCallbacksCommand.Connection);
                    DataManager.CreateOrAlter(m_RetrievalTargetedCallbacksCommand.Connection as SqlConnection, SqlObjectType.SqlStoredProcedure, "GetTargetedCallbacksEx" + this.Id, roleSql.ToString(), DbRole.sysadmin, DbPermission.execute);
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and swallowed, as in PersistRetrieval, and the finally block
                // closes the command's own connection.
                Trace.WriteLine(ex.ToString());
            }
            finally
            {
                try
                {
                    m_RetrievalTargetedCallbacksCommand.Connection.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Passes null connection properties, as the connection-string Initialize does.
        /// </summary>
        protected void PersistTargetedCallbacksRetrieval()
        {
            this.PersistTargetedCallbacksRetrieval((DBConnectionProperties)null);
        }
    }
}
