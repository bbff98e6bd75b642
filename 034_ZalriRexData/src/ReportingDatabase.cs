/*
 * Creates, seeds and writes to a set of reporting tables for contacts, queues, topics, consults,
 * IVR sessions, agents, overflow, logs and recordings. Construction reads the monitoring sink from
 * AppDomain data and fills in the base table names and the per-channel name prefixes. Init may
 * then build or update every table through DataManager, load the lookup tables and install
 * versioned SQL scripts, and after that it creates the IDatalink by reflection and hands it the
 * connection string. The public Add/New/Update methods map a ContactExternalTypes value to a
 * prefix by array index, join it to a base name, and write through that one shared datalink. Every
 * insert method retries after a fixed sleep until the datalink returns a non-negative result,
 * while the two update methods make a single attempt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using System.Data.SqlTypes;

using ZalriRex;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data.Scripts;
using ZalriRex.Data.Tables;

namespace ZalriRex.Data
{
    public class ReportingDatabase
    {
        /// <summary>
        /// Created only by Init through reflection from _datalinkType. Every data method,
        /// DebugActive and both transaction calls go through it, so Init must have run successfully
        /// before any of them is used. After the parameterless constructor it stays null until
        /// DbType and ConnectionProperties are set and Init is called.
        /// </summary>
        private IDatalink _datalink;
        /// <summary>
        /// Assigned only in Init_Database. Every data method and every catch block in this class
        /// logs through it, so nothing here works without it.
        /// </summary>
        private ApplicationServer.Diagnostics.IMonitoring _monitoringClass;
        /// <summary>
        /// Read in two ways: DataManager gets the whole object during table verification, and the
        /// datalink gets only the string from GetConnectionString.
        /// </summary>
        private DBConnectionProperties _connectionProperties;
        /// <summary>
        /// Passed unchanged to every DataManager this class creates. Only the six-argument
        /// constructor sets it, so it is null after the parameterless one.
        /// </summary>
        private IDbManagementAddon _dbManagementAddon;
        /// <summary>
        /// Has two roles in Init. It is the type name resolved by Type.GetType, and it is matched
        /// exactly against two literal names to decide whether verification runs at all.
        /// </summary>
        private string _datalinkType;
        /// <summary>
        /// Base table names. Per-channel tables are built as a prefix from _extensions followed by
        /// one of these names. Agent, overflow, log, recording and user-data tables use the base
        /// name alone.
        /// </summary>
        private TableNames _tableNames;
        /// <summary>
        /// Table-name prefixes indexed by (int)ContactExternalTypes in the data methods. Slot 0 is
        /// empty and is never used to create a table.
        /// </summary>
        private string[] _extensions;
        /// <summary>
        /// Defaults to true. Only the six-argument constructor or a direct assignment changes it,
        /// and Init reads it to decide whether to verify tables.
        /// </summary>
        private bool _updateDatabase = true;
        /// <summary>
        /// Milliseconds each insert method sleeps after a failed attempt before trying again. The
        /// value 20000 gives a 20-second wait, and the number of attempts has no limit.
        /// </summary>
        private int _retryTimeout = 20000;
        /// <summary>
        /// Substituted into every SQL script template as placeholder {1} by BuildScript. It starts
        /// as the empty string.
        /// </summary>
        private string _adminDbNameAndPrefix = "";
        /// <summary>
        /// Substituted into every SQL script template as placeholder {2} by BuildScript. It starts
        /// as the empty string.
        /// </summary>
        private string _campaignsDbNameAndPrefix = "";

        /// <summary>
        /// Only sets up monitoring, table names and prefixes. No datalink exists until the caller
        /// sets DbType and ConnectionProperties (plus the prefixes, if the scripts use them) and
        /// calls Init.
        /// </summary>
        public ReportingDatabase()
        {
            Init_Database();
        }

        /// <summary>
        /// Stores the settings and then runs Init at once, so the tables are verified and the
        /// datalink exists before the constructor returns. Any Init failures are logged rather than
        /// thrown.
        /// </summary>
        public ReportingDatabase(IDbManagementAddon dbManagementAddon, string dbType,
                                  DBConnectionProperties connectionProperties,
                                  bool update, string adminDbNameAndPrefix, string campaignsDbNameAndPrefix)
        {
            this._dbManagementAddon = dbManagementAddon;
            // Has to run before Init. Init logs through _monitoringClass, and
            // VerifyAndUpdateTables reads _tableNames and _extensions, which are all set here.
            Init_Database();
            this._connectionProperties = connectionProperties;
            this._datalinkType = dbType;
            this._updateDatabase = update;
            this._adminDbNameAndPrefix = adminDbNameAndPrefix;
            this._campaignsDbNameAndPrefix = campaignsDbNameAndPrefix;

            // Called last because it reads the connection properties, type name, update flag and
            // both prefixes assigned just above.
            Init();
        }

        /// <summary>
        /// Forwards straight to the datalink with no null check, so Init must already have created
        /// it.
        /// </summary>
        public bool DebugActive { get { return _datalink.DebugActive; } set { _datalink.DebugActive = value; } }

        /// <summary>
        /// Initialize the manager
        /// </summary>
        public void Init()
        {
            // Check for necessary tables and create them if necessary
            try
            {
                // The comparison is exact and case-sensitive. Any other type name skips table
                // creation, seeding and script installation, and only the datalink is created.
                // Verification can run before the datalink exists because DataManager works from
                // _connectionProperties and _dbManagementAddon, not from _datalink.
                if ((this._datalinkType == "NCSDatalink.NCSDatalink") || (this._datalinkType == "NCSDatalink.NCSSQLDatalink"))
                {
                    // When this flag is false, the existing schema and lookup rows are used as
                    // they are.
                    if (this._updateDatabase)
                        VerifyAndUpdateTables();
                }
            }
            catch (Exception e)
            {
                // Any exception that escapes VerifyAndUpdateTables lands here, including one from
                // the stored-procedure section, which has no try of its own. It is only logged as
                // a warning, and Init goes on to create the datalink against a schema that may be
                // incomplete.
                _monitoringClass.Log("Failed to verify and update tables", "ReportingDatabase.Init", MonitoringLevel.WARNING);
                _monitoringClass.Log(e, "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the datalink instance
            try
            {
                // With a name that is not assembly-qualified, Type.GetType searches only the
                // calling assembly and mscorlib. If the type is not found it returns null, and
                // CreateInstance then throws ArgumentNullException, which is caught below.
                Type datalinkType = Type.GetType(this._datalinkType);
                // The as-cast returns null without throwing when the created object does not
                // implement IDatalink. The connection-string assignment further down then throws
                // NullReferenceException, and that exception is caught and logged too.
                this._datalink = Activator.CreateInstance(datalinkType) as IDatalink;
            }
            catch(Exception e)
            {
                // When creation fails, _datalink keeps whatever it held before, which is null on
                // the first call to Init.
                _monitoringClass.Log(e, "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // update its connection string
            try
            {
                // Each call to Init replaces the datalink reference with a new instance and then
                // sets its connection string here. That is how changes to ConnectionProperties or
                // DbType take effect.
                this._datalink.ConnectionProperties = this._connectionProperties.GetConnectionString();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(e, "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }
        }

        /// <summary>
        /// Runs from both constructors before any other setup. It prepares only in-memory state and
        /// does not touch the database.
        /// </summary>
        void Init_Database()
        {
            // Monitoring comes from AppDomain data stored under "Monitoring". If it is missing,
            // this is null and every later Log call throws.
            this._monitoringClass = System.AppDomain.CurrentDomain.GetData("Monitoring") as ApplicationServer.Diagnostics.IMonitoring;
            // This is a static member, so every DataManager in the process logs to the sink of
            // whichever ReportingDatabase was constructed most recently.
            DataManager.Monitoring = this._monitoringClass;

            // Prepare the tables
            _tableNames = default(TableNames);

            // Base names with no prefix. VerifyAndUpdateTables and the data methods build the
            // per-channel names by putting an _extensions entry in front of these.
            _tableNames.Agents = "Agents";
            _tableNames.AgentAction = "AgentAction";
            _tableNames.AgentState = "AgentState";
            _tableNames.Contacts = "Contacts";
            _tableNames.ContactUserData = "ContactUserData";
            _tableNames.IVR = "IVR";
            _tableNames.Overflow = "Overflow";
            _tableNames.Queue = "Queue";
            _tableNames.ContactTopic = "ContactTopic";
            _tableNames.Consult = "Consult";
            _tableNames.IvrInfo = "IvrInfo";
            _tableNames.LogEvent = "LogEvent";
            _tableNames.RecordingEvents = "RecordingEvents";
            _tableNames.SoftphoneStats = "SoftphoneStats";

            // The slot order must match the numeric values of ContactExternalTypes, because the
            // data methods index this array with (int)contactType. For example, a contact type
            // whose value is 4 selects "_EMail", which joined to "Contacts" gives the table
            // "_EMailContacts". A value of 8 or more would throw IndexOutOfRangeException.
            _extensions = new string[8];
            _extensions[0] = "";
            _extensions[1] = "_CB";
            _extensions[2] = "_WB";
            _extensions[3] = "_AP";
            _extensions[4] = "_EMail";
            _extensions[5] = "_AMD";
            _extensions[6] = "_WChat";
            _extensions[7] = "_PChat";
        }

        #region Public properties
        /// <summary>
        /// The setter only stores the object. The live datalink keeps its old connection string
        /// until Init runs again.
        /// </summary>
        public DBConnectionProperties ConnectionProperties
        {
            get { return _connectionProperties; }
            set { _connectionProperties = value; }
        }

        /// <summary>
        /// Changing this has no effect until Init runs again, which both reflects the new type and
        /// re-checks whether verification applies.
        /// </summary>
        public string DbType
        {
            get { return _datalinkType; }
            set { _datalinkType = value; }
        }

        /// <summary>
        /// Read only when BuildScript formats the scripts, so a change after Init does not alter
        /// scripts that are already installed.
        /// </summary>
        public string AdminDbNameAndPrefix
        {
            get { return _adminDbNameAndPrefix; }
            set { _adminDbNameAndPrefix = value; }
        }

        /// <summary>
        /// Read only when BuildScript formats the scripts, so a change after Init does not alter
        /// scripts that are already installed.
        /// </summary>
        public string CampaignsDbNameAndPrefix
        {
            get { return _campaignsDbNameAndPrefix; }
            set { _campaignsDbNameAndPrefix = value; }
        }
        #endregion

        #region Data Management
        /// <summary>
        /// Each table is handled in its own try block, so a failure is logged and the next table is
        /// still processed. The order is: fixed tables, then per-channel tables, then enum lookups,
        /// then hand-seeded lookups, and finally the SQL scripts, which are the only step not
        /// wrapped in a try.
        /// </summary>
        private void VerifyAndUpdateTables()
        {
            DataManager manager;
            AddManager addManager;
            RetrieveManager retrieveManager;

            // Holds the name of the table currently being handled in the seeded blocks, so their
            // catch blocks can log it. It is set before the DataManager is built so the right name
            // is logged even if construction throws.
            string _tableName = "";
            object[] objects = null;
            int num_result;

            try
            {
                // Create the Agents table
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_Agent), _tableNames.Agents, 1000);
                // Each DataManager is tied to one row type and one table name.
                // VerifyAndUpdateStructure is called on every startup with updating enabled, not
                // only on first install.
                manager.VerifyAndUpdateStructure();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableNames.Agents, e.ToString() ), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            try
            {
                // Create the AgentAction table
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_AgentActions), _tableNames.AgentAction, 1000);
                manager.VerifyAndUpdateStructure();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableNames.Agents, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            try
            {
                // Create the SoftphoneStats table
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_SoftphoneStats), _tableNames.SoftphoneStats, 1000);
                manager.VerifyAndUpdateStructure();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableNames.SoftphoneStats, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            try
            {
                // Create the AgentState table
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_AgentStates), _tableNames.AgentState, 1000);
                manager.VerifyAndUpdateStructure();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableNames.Agents, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Loop to create the tables of every contact type
            for (int t = 1; t < _extensions.Length; t++)
            {
                // Create the Contacts table
                try
                {
                    // Chooses the row type that shapes each channel's Contacts table. "_EMail" and
                    // "_AMD" use db_EMailContact, the two chat prefixes use db_ChatContact, and
                    // "_CB", "_WB" and "_AP" use db_VoiceContact. Because the loop starts at 1,
                    // the empty slot-0 prefix never yields a plain "Contacts" table.
                    if ((_extensions[t] == "_EMail") || (_extensions[t] == "_AMD"))
                    {
                        manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_EMailContact), _extensions[t] + _tableNames.Contacts, 1000);
                        manager.VerifyAndUpdateStructure();
                    }
                    else if (_extensions[t] == "_WChat" || _extensions[t] == "_PChat")
                    {
                        manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_ChatContact), _extensions[t] + _tableNames.Contacts, 1000);
                        manager.VerifyAndUpdateStructure();
                    }
                    else
                    {
                        manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_VoiceContact), _extensions[t] + _tableNames.Contacts, 1000);
                        manager.VerifyAndUpdateStructure();
                    }
                }
                catch (Exception e)
                {
                    _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _extensions[t] + _tableNames.Contacts, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
                }

                // Create the Queue table
                if (t != 3)
                {
                    // Queue, ContactTopic and Consult tables are made for every slot except 3
                    // ("_AP"). NewQueue, UpdateQueue, AddTopic and AddConsult therefore find a
                    // table only for the other six contact types. For example, t = 1 yields
                    // "_CBQueue", "_CBContactTopic" and "_CBConsult".
                    try
                    {
                        manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_Queue), _extensions[t] + _tableNames.Queue, 1000);
                        manager.VerifyAndUpdateStructure();
                    }
                    catch (Exception e)
                    {
                        _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _extensions[t] + _tableNames.Queue, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
                    }

                    // Create the ContactTopic table
                    try
                    {
                        manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_Topic), _extensions[t] + _tableNames.ContactTopic, 1000);
                        manager.VerifyAndUpdateStructure();
                    }
                    catch (Exception e)
                    {
                        _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _extensions[t] + _tableNames.ContactTopic, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
                    }

                    // Create the Consult table
                    try
                    {
                        manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_Consult), _extensions[t] + _tableNames.Consult, 1000);
                        manager.VerifyAndUpdateStructure();
                    }
                    catch (Exception e)
                    {
                        _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _extensions[t] + _tableNames.Consult, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
                    }
                }

                // Create the IVR table
                if ((t == 1) ||
                    (t == 2) ||
                    (t == 3))

                {
                    try
                    {
                        // IVR tables are made only for slots 1 to 3 ("_CB", "_WB", "_AP"). Those
                        // are therefore the only contact types for which AddIvr and AddIvrInfo
                        // have a table to write to.
                        manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_IVR), _extensions[t] + _tableNames.IVR, 1000);
                        manager.VerifyAndUpdateStructure();

                        // Shares the try block with the IVR table. If the IVR table fails, IvrInfo
                        // is not attempted for that slot, and the log names only the IVR table.
                        manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_IvrInfo), _extensions[t] + _tableNames.IvrInfo, 1000);
                        manager.VerifyAndUpdateStructure();
                    }
                    catch (Exception e)
                    {
                        _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _extensions[t] + _tableNames.IVR, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
                    }
                }
            }

            // Create the Attached Data table
            try
            {
                // Create the ContactUserData table
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_ContactUserData), _tableNames.ContactUserData, 1000);
                // Has no channel prefix. A single user-data table serves every contact type, which
                // matches AddContactUserData taking no contact type.
                manager.VerifyAndUpdateStructure();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableNames.ContactUserData, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }


            // Create the Overflow table
            try
            {
                // Overflow has no prefix either, so AddOverflow writes every channel's rows to one
                // table.
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_Overflow), _tableNames.Overflow, 1000);
                manager.VerifyAndUpdateStructure();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableNames.Overflow, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the RecordingEvents table
            try
            {
                // Create the RecordingEvents table
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_RecordingEvent), _tableNames.RecordingEvents, 1000);
                manager.VerifyAndUpdateStructure();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableNames.RecordingEvents, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the LogEvent table
            try
            {
                // Create the LogEvent table
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_LogEvent), _tableNames.LogEvent, 1000);
                manager.VerifyAndUpdateStructure();
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableNames.LogEvent, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }


            // Create the AgentContactAction table
            try
            {
                // PopulateEnum empties the table and then reloads it from the enum on each run.
                // The lookup therefore always reflects the enum members compiled into the running
                // build.
                this.PopulateEnum("_AgentContactAction", typeof(AgentContactAction));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_AgentContactAction", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the AgentStates table
            try
            {
                this.PopulateEnum("_AgentStates", typeof(AgentStates));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_AgentStates", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the IvrType table
            try
            {
                this.PopulateEnum("_IvrType", typeof(IvrType));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_IvrType", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the AmdResult table
            try
            {
                this.PopulateEnum("_AmdResult", typeof(AmdResult));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_AmdResult", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the Reaction table
            try
            {
                this.PopulateEnum("_Reaction", typeof(Reaction));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_Reaction", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the OverflowCondition table
            try
            {
                this.PopulateEnum("_OverflowCondition", typeof(OverflowCondition));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_OverflowCondition", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the RelationTypes table
            try
            {
                this.PopulateEnum("_RelationTypes", typeof(RelationTypes));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_RelationTypes", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the OriginatorType table
            try
            {
                this.PopulateEnum("_OriginatorType", typeof(OriginatorType));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_OriginatorType", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the OutboundMode table
            try
            {
                this.PopulateEnum("_OutboundMode", typeof(OutboundMode));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_OutboundMode", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the DialReason table
            try
            {
                this.PopulateEnum("_DialReason", typeof(DialReason));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_DialReason", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the DisconnectParty table
            try
            {
                this.PopulateEnum("_DisconnectParty", typeof(DisconnectParty));
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_DisconnectParty", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }



            // Create the AgentContactAction table
            try
            {
                // Unlike the enum tables, this lookup and the next three are filled from fixed
                // id/text pairs written out in this method rather than taken from an enum.
                _tableName = "_AgentContactActionBase";
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_DataInformationTable), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                addManager = manager.CreateAddManager();
                // Set on every seeded table because these same ids are added again on each
                // verification run. The add manager is configured once and then reused for each
                // SetObject/Execute pair that follows.
                addManager.CheckPKBeforeInsert = true;
                addManager.AddAllFields();

                // The three-argument row constructor takes an id and two strings. The enum tables
                // use the two-argument form instead.
                addManager.SetObject(new db_DataInformationTable(1, "ZalriRexTces", "ZalriRexTces"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(2, "ZalriRexWebManager", "ZalriRexWebManager"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(3, "InteractionPad", "InteractionPad"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(4, "Cln.AcceptInteractionApi", "Cln.AcceptInteractionApi"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(5, "Agent", "Agent"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(6, "CrStatConfigurator", "CrStatConfigurator"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(7, "Auto agent (Cb)", "Auto agent (Cb)"));
                num_result = addManager.Execute();

                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableName, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the CallStep table
            try
            {
                // Ids 1 to 10 are followed directly by 108, so the ids do not have to be
                // contiguous.
                _tableName = "_CallStep";
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_DataInformationTable), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                addManager = manager.CreateAddManager();
                addManager.CheckPKBeforeInsert = true;
                addManager.AddAllFields();

                // Base steps
                addManager.SetObject(new db_DataInformationTable(1, "OPTIN", "OPTIN"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(2, "OPTOUT", "OPTOUT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(3, "USERMSG", "USERMSG"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(4, "Overflow", "VOICE"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(5, "ACCEPT", "ACCEPT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(6, "SOFTPHONE", "SOFTPHONE"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(7, "ESTABLISH", "ESTABLISH"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(8, "END", "END"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(9, "WORK", "WORK"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(10, "AUTOMATIC", "AUTOMATIC"));
                num_result = addManager.Execute();

                // 108 CONSULT is in this table but not in _CallType, which stops its 100-range at
                // 107.
                addManager.SetObject(new db_DataInformationTable(108, "CONSULT", "CONSULT"));
                num_result = addManager.Execute();


                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableName, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the CallType table
            try
            {
                // Almost the same as _CallStep, but with no id 6 (SOFTPHONE), plus id 11 (NETWORK)
                // and the 101–107 block.
                _tableName = "_CallType";
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_DataInformationTable), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                addManager = manager.CreateAddManager();
                addManager.CheckPKBeforeInsert = true;
                addManager.AddAllFields();

                // Base call types
                addManager.SetObject(new db_DataInformationTable(1, "OPTIN", "OPTIN"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(2, "OPTOUT", "OPTOUT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(3, "USERMSG", "USERMSG"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(4, "Overflow", "VOICE"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(5, "ACCEPT", "ACCEPT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(7, "ESTABLISH", "ESTABLISH"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(8, "END", "END"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(9, "WORK", "WORK"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(10, "AUTOMATIC", "AUTOMATIC"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(11, "NETWORK", "NETWORK"));
                num_result = addManager.Execute();

                // WebBase call types
                addManager.SetObject(new db_DataInformationTable(101, "LOGIN", "LOGIN"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(102, "LOGOUT", "LOGOUT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(103, "NEWCALL", "NEWCALL"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(104, "ALERTING", "ALERTING"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(105, "CONNECTED", "CONNECTED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(106, "RINGNOANSWER", "RINGNOANSWER"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(107, "ENDCONTACT", "ENDCONTACT"));
                num_result = addManager.Execute();

                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableName, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the EventType table
            try
            {
                // Ids are grouped in ranges by the source named in the comments: 300s, 400s, 500s
                // for the recording events and 600s for the IVR events, followed by two single
                // ids, 909 and 969.
                _tableName = "_EventType";
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_DataInformationTable), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                addManager = manager.CreateAddManager();
                addManager.CheckPKBeforeInsert = true;
                addManager.AddAllFields();

                // CRTSRV call types
                addManager.SetObject(new db_DataInformationTable(300, "IMPORT", "IMPORT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(301, "AGENTCONNECT", "AGENTCONNECT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(302, "AGENTCONNECTED", "AGENTCONNECTED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(303, "LINECONNECT", "LINECONNECT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(305, "LINECONNECTED", "LINECONNECTED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(380, "PHONEMESSAGE", "PHONEMESSAGE"));
                num_result = addManager.Execute();

                // AcceptContacts call types
                addManager.SetObject(new db_DataInformationTable(400, "CREATION", "CREATION"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(401, "ROUTED", "ROUTED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(402, "ONQUEUE", "ONQUEUE"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(403, "OFFQUEUE", "OFFQUEUE"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(404, "ASSIGNED", "ASSIGNED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(405, "OFFERED", "OFFERED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(406, "ACCEPTEDUI", "ACCEPTEDUI"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(407, "STARTED", "STARTED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(408, "RETRYUI", "RETRYUI"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(409, "LINEQUEUED", "LINEQUEUED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(410, "HELD", "HELD"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(411, "UNHELD", "UNHELD"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(413, "ADDPARTY", "ADDPARTY"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(414, "TRANSFERRED", "TRANSFERRED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(415, "CONFERENCED", "CONFERENCED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(416, "REMOVEPARTY", "REMOVEPARTY"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(420, "WORKED", "WORKED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(421, "PARKED", "PARKED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(423, "UNPARKED", "UNPARKED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(480, "WORKINGWB", "WORKINGWB"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(481, "FINISHINGWB", "FINISHINGWB"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(482, "AMDRESULTWB", "AMDRESULTWB"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(483, "BEGINCAMPAIGN", "BEGINCAMPAIGN"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(484, "ENDCAMPAIGN", "ENDCAMPAIGN"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(485, "RELEASEDWB", "RELEASEDWB"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(486, "ENDPROCESSWB", "ENDPROCESSWB"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(487, "INTERNALWB", "INTERNALWB"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(488, "ENGAGINGSELECTAPPWB", "ENGAGINGSELECTAPPWB"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(500, "RECORDINGSTARTED", "RECORDINGSTARTED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(501, "RECORDINGSUSPENDED", "RECORDINGSUSPENDED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(502, "RECORDINGRESUMED", "RECORDINGRESUMED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(503, "RECORDINGSTOPPED", "RECORDINGSTOPPED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(504, "RECORDEDFILEREADY", "RECORDEDFILEREADY"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(505, "RECORDINGABORTED", "RECORDINGABORTED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(513, "RECORDINGDELETED", "RECORDINGDELETED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(600, "IVRLOGON", "IVRLOGON"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(603, "IVRDIGIT", "IVRDIGIT"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(604, "IVRPLAYFINISHED", "IVRPLAYFINISHED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(606, "IVRMENUBEGIN", "IVRMENUBEGIN"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(909, "CONTACTDATAUPDATED", "CONTACTDATAUPDATED"));
                num_result = addManager.Execute();

                addManager.SetObject(new db_DataInformationTable(969, "IVRPLAYSTOP", "IVRPLAYSTOP"));
                num_result = addManager.Execute();

                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", "_EventType", e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            try
            {
                // Create the Shifts table
                _tableName = "_Shifts";
                // Unlike the id lookups, this table is checked for existing content before it is
                // seeded.
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_Shifts), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                addManager = manager.CreateAddManager();
                addManager.CheckPKBeforeInsert = true;
                addManager.AddAllFields();

                retrieveManager = manager.CreateRetrieveManager();
                // Only one row is read, because the code just needs to know whether the table has
                // any rows at all.
                retrieveManager.MaxRecords = 1;
                objects = retrieveManager.Execute();

                // On an empty table all three default shifts are inserted. Otherwise only Shift0
                // (with 0 and 24) is added again, so Shift1 and Shift2 are never re-inserted into
                // a table that already has rows.
                if (objects.Length == 0)
                {
                    addManager.SetObject(new db_Shifts("Shift0", 0, 24));
                    num_result = addManager.Execute();

                    addManager.SetObject(new db_Shifts("Shift1", 6, 14));
                    num_result = addManager.Execute();

                    addManager.SetObject(new db_Shifts("Shift2", 14, 22));
                    num_result = addManager.Execute();
                }
                else
                {
                    addManager.SetObject(new db_Shifts("Shift0", 0, 24));
                    num_result = addManager.Execute();
                }

                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableName, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            try
            {
                // Seeded only when the table is empty. Unlike _Shifts, nothing is added again on
                // later runs.
                _tableName = "_TimeSelection";
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_TimeSelection), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                retrieveManager = manager.CreateRetrieveManager();
                retrieveManager.MaxRecords = 1;
                objects = retrieveManager.Execute();

                if (objects.Length == 0)
                {
                    // The add manager is built only inside the empty-table branch, because nothing
                    // is inserted otherwise.
                    addManager = manager.CreateAddManager();
                    addManager.CheckPKBeforeInsert = true;
                    addManager.AddAllFields();

                    TimeSpan minutesToAdd = new TimeSpan(0, 15, 0);
                    TimeSpan time = new TimeSpan();
                    string str_minutes = "";

                    time = TimeSpan.Zero;

                    // Steps from 0:00 to 23:45 in 15-minute increments, which inserts 96 rows
                    // inside the loop.
                    while (time < new TimeSpan(24, 0, 0))
                    {
                        // Zero-pads the minutes to two digits: 0 becomes "00", while 15, 30 and 45
                        // stay as they are. Hours are not padded, so 9:30 is written as "9:30".
                        str_minutes = time.Minutes.ToString().Length > 1 ? time.Minutes.ToString() : "0" + time.Minutes.ToString();

                        // The label is the H:MM text, and the numeric value is the minute of the
                        // day. For example, 13:45 becomes "13:45" with the value 825.
                        addManager.SetObject(new db_TimeSelection(time.Hours.ToString() + ":" + str_minutes, Convert.ToInt32(time.TotalMinutes)));
                        num_result = addManager.Execute();

                        time = time.Add(minutesToAdd);
                    }

                    // When the loop ends, time is exactly 24:00:00. TimeSpan.Hours returns 0 for
                    // it because the full day moves into Days, so this extra row is labelled
                    // "0:00" but carries the value 1440, for a total of 97 rows.
                    str_minutes = time.Minutes.ToString().Length > 1 ? time.Minutes.ToString() : "0" + time.Minutes.ToString();

                    addManager.SetObject(new db_TimeSelection(time.Hours.ToString() + ":" + str_minutes, Convert.ToInt32(time.TotalMinutes)));
                    num_result = addManager.Execute();
                }

                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableName, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the IvrMenuDescription table
            try
            {
                _tableName = "_IvrMenuDescription";
                // Only the structure is verified here, and no rows are seeded.
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_IvrMenuDescription), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableName, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the IvrMenuDescription table
            try
            {
                _tableName = "_IvrMenuDescription";
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_IvrMenuDescription), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableName, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the Log_RunStoreProc table
            try
            {
                _tableName = "_Log_RunStoreProc";
                // Only the structure is verified, with no seed rows.
                manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_Log_RunStoreProc), _tableName, 1000);
                manager.VerifyAndUpdateStructure();

                manager = null;
            }
            catch (Exception e)
            {
                _monitoringClass.Log(String.Format("Error verifying table {0}. {1}", _tableName, e.ToString()), "ReportingDatabase.Init", MonitoringLevel.WARNING);
            }

            // Create the stored procedures

            manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_IvrMenuDescription), _tableName, 1000);

            // This section is outside any try. An exception here skips all later scripts and
            // grants and leaves the method, to be logged by Init's catch. The manager is built
            // from the last _tableName ("_Log_RunStoreProc") and db_IvrMenuDescription, but only
            // its script and grant methods are used. RunScript receives the object name, the
            // formatted script, the version string and the kind of object to create.
            manager.RunScript("fn_FunctionSplit", BuildScript(Scripts.Common.fn_FunctionSplit, Scripts.Common.fn_FunctionSplitVersion.ToString()), Scripts.Common.fn_FunctionSplitVersion.ToString(), SqlObjectType.SqlTableValuedFunction);
            // This function uses GrantPermissions with an explicit execute permission, while the
            // four procedures below use GrantExecute.
            manager.GrantPermissions("fn_FunctionSplit", DbRole.Public, DbPermission.Execute);

            // Each version string is passed twice: once into BuildScript, where it can appear in
            // the header text, and once to RunScript alongside the script.
            manager.RunScript("sp_SearchRecordings", BuildScript(Scripts.Recording.sp_SearchRecordings, Scripts.Recording.sp_SearchRecordingsVersion.ToString()), Scripts.Recording.sp_SearchRecordingsVersion.ToString(), SqlObjectType.SqlStoredProcedure);
            manager.RunScript("sp_UpdateContactData", BuildScript(Scripts.Recording.sp_UpdateContactData, Scripts.Recording.sp_UpdateContactDataVersion.ToString()), Scripts.Recording.sp_UpdateContactDataVersion.ToString(), SqlObjectType.SqlStoredProcedure);
            manager.RunScript("sp_UpdateKeepRecording", BuildScript(Scripts.Recording.sp_UpdateKeepRecording, Scripts.Recording.sp_UpdateKeepRecordingVersion.ToString()), Scripts.Recording.sp_UpdateKeepRecordingVersion.ToString(), SqlObjectType.SqlStoredProcedure);
            manager.RunScript("sp_GetContactHistory", BuildScript(Scripts.Recording.sp_GetContactHistory, Scripts.Recording.sp_GetContactHistoryVersion.ToString()), Scripts.Recording.sp_GetContactHistoryVersion.ToString(), SqlObjectType.SqlStoredProcedure);

            // The grants come after all four procedures have been run, and each one gives execute
            // rights to the Public role.
            manager.GrantExecute("sp_SearchRecordings", DbRole.Public);
            manager.GrantExecute("sp_UpdateContactData", DbRole.Public);
            manager.GrantExecute("sp_UpdateKeepRecording", DbRole.Public);
            manager.GrantExecute("sp_GetContactHistory", DbRole.Public);
        }

        /// <summary>
        /// Removes every row through a delete manager with no filter, then inserts one row per enum
        /// value: the id is the value cast to int, and the text is its member name. For example, a
        /// member Ready = 2 becomes the row (2, "Ready"). Unboxing with (int) works only for enums
        /// backed by int, and any other underlying type throws InvalidCastException. Because the
        /// table is cleared first, members that were removed or renamed disappear from the lookup.
        /// </summary>
        private void PopulateEnum(string tableName, Type type)
        {
            DataManager manager = new DataManager(DatabasePurpose.Reporting, _dbManagementAddon, _connectionProperties, typeof(db_DataInformationTable), tableName, 120);
            manager.VerifyAndUpdateStructure();

            DeleteManager deleteManager = manager.CreateDeleteManager();
            int num_result = deleteManager.Execute();

            Array values = Enum.GetValues(type);
            for (int index = 0; index < values.Length; index++)
            {
                // A new add manager is created and configured for every value, whereas the
                // hand-seeded tables reuse one add manager for all their rows.
                AddManager addManager = manager.CreateAddManager();
                addManager.CheckPKBeforeInsert = true;
                addManager.AddAllFields();

                addManager.SetObject(new db_DataInformationTable((int)values.GetValue(index), values.GetValue(index).ToString()));
                int result = addManager.Execute();
            }

            manager = null;
        }

        /// <summary>
        /// Formats a script template by putting a build-information string in {0}, the admin prefix
        /// in {1} and the campaigns prefix in {2}. Because string.Format is used, any literal
        /// braces in a template must be written as {{ and }}, or formatting throws FormatException.
        /// </summary>
        private string BuildScript(string baseScript, string version)
        {
            string scriptVersion = String.Format("TcesVER-{0}.{1}.{2}", Assembly.GetExecutingAssembly().GetName().Version.Major,
                                                                        Assembly.GetExecutingAssembly().GetName().Version.Minor,
                                                                        Assembly.GetExecutingAssembly().GetName().Version.Build);
            string version_assembly = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string assembly_name = Assembly.GetExecutingAssembly().GetName().Name;
            string add_info = String.Format("Dll: {0}. Version: {1}. Name: {2}", scriptVersion, version_assembly, assembly_name);

            // Every single quote in the information text is replaced with the version argument
            // before the text goes into {0}. With the example above, which has no quotes, the text
            // is inserted unchanged.
            return string.Format(baseScript, add_info.Replace("'", version), _adminDbNameAndPrefix, _campaignsDbNameAndPrefix);
        }
        #endregion

        #region Data Retrieval / Saving
        /// <summary>
        /// Returns false for UNKNOWN without touching the database, and also returns false when the
        /// insert fails with the SqlException number that the log calls a duplicate id. It returns
        /// true once an insert succeeds, and retries every other failure indefinitely.
        /// </summary>
        public bool NewVoiceContact(db_VoiceContact dataInfo, ContactExternalTypes contactType)
        {
            // Starts negative so the loop's exit test means "not yet succeeded". Any negative
            // result from Insert keeps the loop running.
            int num_result = -2;            

            _monitoringClass.Log(String.Format("NewVoiceContact {0}. ContactType: {1}", dataInfo.Id, contactType.ToString()), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            if (contactType == ContactExternalTypes.UNKNOWN)
                return false;
            else
            {
                // For example, a contact type with value 1 selects "_CB", giving "_CBContacts".
                // The table must have been created with the db_VoiceContact layout for these
                // fields to match.
                string tableName = _extensions[(int)contactType] + _tableNames.Contacts;
                do
                {
                    // The column list and value list both come from the row object, and the
                    // datalink gets them together with the target table name.
                    num_result = _datalink.Insert(dataInfo.Fields, dataInfo.Values, tableName);
                    // Stays at -1 when the last exception is not a SqlException, so the log below
                    // shows -1 in that case.
                    int exceptionNumber = -1;
                    if (num_result < 0)
                    {
                        // This is an exact type comparison, so only a SqlException itself enters
                        // the duplicate check.
                        if (_datalink.LastException.GetType().Equals(typeof(System.Data.SqlClient.SqlException)))
                        {
                            exceptionNumber = ((System.Data.SqlClient.SqlException)_datalink.LastException).Number;

                            // Number 2627 is the one case that ends the loop early with false.
                            // Retrying would reinsert the same Id, and the log calls this a
                            // duplicate id.
                            if (((System.Data.SqlClient.SqlException)_datalink.LastException).Number.Equals(2627))
                            {
                                _monitoringClass.Log(String.Format("{0}, Throw an exception duplicate id. We escape", dataInfo.Id), "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                                return false;
                            }
                        }

                        // Every other failure is logged at MAJOR with the exception type name and
                        // the SQL error number, if there is one.
                        _monitoringClass.Log(String.Format("Db throw -1. Insert with id {0}, throw exception: {1} with number {2}", dataInfo.Id, _datalink.LastException.GetType().Name, exceptionNumber.ToString()), "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);
                        // Blocks the calling thread for _retryTimeout (20 seconds) before the next
                        // attempt. The loop ends only on success or on the duplicate case.
                        System.Threading.Thread.Sleep(_retryTimeout);
                    }
                }
                while (num_result < 0);

                // Reached only after Insert returns a non-negative value.
                return true;
            }
        }
        /// <summary>
        /// Follows the same flow as NewVoiceContact. It returns false for UNKNOWN or for error 2627
        /// and true after a successful insert, but its retry log omits the exception type and
        /// number.
        /// </summary>
        public bool NewEMailContact(db_EMailContact dataInfo, ContactExternalTypes contactType)
        {
            int num_result = -2;            

            _monitoringClass.Log(String.Format("NewEMailContact {0}. ContactType: {1}", dataInfo.Id, contactType.ToString()), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            if (contactType == ContactExternalTypes.UNKNOWN)
                return false;
            else
            {
                // The type passed in should be one whose Contacts table was created with
                // db_EMailContact, which in VerifyAndUpdateTables means "_EMail" or "_AMD".
                string tableName = _extensions[(int)contactType] + _tableNames.Contacts;
                do
                {
                    num_result = _datalink.Insert(dataInfo.Fields, dataInfo.Values, tableName);
                    if (num_result < 0)
                        if (num_result < 0)
                        {
                            // Only a SqlException with number 2627 stops the retries. Every other
                            // failure sleeps for _retryTimeout and tries again.
                            if (_datalink.LastException.GetType().Equals(typeof(System.Data.SqlClient.SqlException)))
                            {
                                if (((System.Data.SqlClient.SqlException)_datalink.LastException).Number.Equals(2627))
                                {
                                    _monitoringClass.Log(String.Format("{0}, Throw an exception duplicate id. We escape", dataInfo.Id), "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                                    return false;
                                }
                            }

                            _monitoringClass.Log(String.Format("Db EMail contact return -1. Insert with id {0}", dataInfo.Id), "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);
                            System.Threading.Thread.Sleep(_retryTimeout);
                        }
                } while (num_result < 0);

                return true;
            }
        }
        /// <summary>
        /// Follows the same flow as NewEMailContact, but for chat rows. It returns false for
        /// UNKNOWN or for error 2627 and true once an insert succeeds.
        /// </summary>
        public bool NewChatContact(db_ChatContact dataInfo, ContactExternalTypes contactType)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("NewChatContact {0}. ContactType: {1}", dataInfo.Id, contactType.ToString()), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            if (contactType == ContactExternalTypes.UNKNOWN)
                return false;
            else
            {
                // The type passed in should be one whose Contacts table was created with
                // db_ChatContact, which in VerifyAndUpdateTables means the "_WChat" or "_PChat"
                // slot.
                string tableName = _extensions[(int)contactType] + _tableNames.Contacts;
                do
                {
                    num_result = _datalink.Insert(dataInfo.Fields, dataInfo.Values, tableName);
                    if (num_result < 0)
                        if (num_result < 0)
                        {
                            if (_datalink.LastException.GetType().Equals(typeof(System.Data.SqlClient.SqlException)))
                            {
                                if (((System.Data.SqlClient.SqlException)_datalink.LastException).Number.Equals(2627))
                                {
                                    _monitoringClass.Log(String.Format("{0}, Throw an exception duplicate id. We escape", dataInfo.Id), "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                                    return false;
                                }
                            }

                            _monitoringClass.Log(String.Format("Db Chat contact return -1. Insert with id {0}", dataInfo.Id), "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);
                            System.Threading.Thread.Sleep(_retryTimeout);
                        }
                } while (num_result < 0);

                return true;
            }
        }
        public bool UpdateContact(db_VoiceContact dataInfo, ContactExternalTypes contactType)
        {
            return true;
        }

        /// <summary>
        /// Writes to the single unprefixed user-data table, so it needs no contact type. It returns
        /// false on error 2627 and true on success, and every other failure is retried after the
        /// sleep.
        /// </summary>
        public bool AddContactUserData(db_ContactUserData dataInfo)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("New ContactUserData {0}", dataInfo.Id), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            do
            {
                // The table name is the base name alone, with no channel prefix.
                num_result = _datalink.Insert(dataInfo.Fields, dataInfo.Values, _tableNames.ContactUserData);
                if (num_result < 0)
                {
                    if (_datalink.LastException.GetType().Equals(typeof(System.Data.SqlClient.SqlException)))
                    {
                        if (((System.Data.SqlClient.SqlException)_datalink.LastException).Number.Equals(2627))
                        {
                            _monitoringClass.Log(String.Format("{0}, Throw an exception duplicate id. We escape", dataInfo.Id), "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                            return false;
                        }
                    }

                    _monitoringClass.Log(String.Format("Db ContactUserData return -1. Insert with id {0}", dataInfo.Id), "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);
                    System.Threading.Thread.Sleep(_retryTimeout);
                }
            }
            while (num_result < 0);

            return true;
        }

        /// <summary>
        /// Has no duplicate check, so every failure, including a key violation, is retried after
        /// the sleep. It returns the first non-negative value from Insert.
        /// </summary>
        public int AddLogEvent(db_LogEvent dataInfo)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("New LogEvent log class: {0}", dataInfo.LogId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            do
            {
                // Writes to the single unprefixed LogEvent table.
                num_result = _datalink.Insert(dataInfo.Fields, dataInfo.Values, _tableNames.LogEvent);

                if (num_result < 0)
                {
                    _monitoringClass.Log("Db LogEvent return -1. Insert", "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                    System.Threading.Thread.Sleep(_retryTimeout);
                }
            }
            while (num_result < 0);
            return num_result;
        }

        /// <summary>
        /// Same retry loop as AddLogEvent, writing to the unprefixed RecordingEvents table and
        /// returning the first non-negative Insert result.
        /// </summary>
        public int AddRecordingEvent(db_RecordingEvent dataInfo)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("New RecordingEvent log contact: {0}", dataInfo.ContactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            do
            {
                num_result = _datalink.Insert(dataInfo.Fields, dataInfo.Values, _tableNames.RecordingEvents);

                if (num_result < 0)
                {
                    _monitoringClass.Log("Db RecordingEvent return -1. Insert", "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                    System.Threading.Thread.Sleep(_retryTimeout);
                }
            }
            while (num_result < 0);
            return num_result;
        }

        /// <summary>
        /// Updates one column of one contact row in the channel's Contacts table. It makes a single
        /// attempt with no retry and returns the datalink's result, or -2 for UNKNOWN.
        /// </summary>
        public int UpdateContact(ContactExternalTypes contactType, string contactId, string propertyName, object propertyValue)
        {
            _monitoringClass.Log(String.Format("UpdateContact ContactId {0}. ContactType: {1}", contactId, contactType.ToString()), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            if (contactType == ContactExternalTypes.UNKNOWN)
                return -2;
            else
            {
                // The same slot mapping as the insert methods: (int)contactType picks the prefix
                // that goes in front of "Contacts".
                string tableName = _extensions[(int)contactType] + _tableNames.Contacts;
                ArrayList fieldArray = new ArrayList();
                ArrayList valuesArray = new ArrayList();

                // The single column name and value go into parallel lists so they fit the
                // datalink's multi-field Update signature. The index returned by Add is not used
                // afterwards.
                int num_field = fieldArray.Add(propertyName);
                valuesArray.Add(propertyValue);

                // Single quotes in the Id are doubled before it is placed inside the quoted
                // filter. For example, "ab'c" becomes "ab''c", giving Id = 'ab''c'. A null Id is
                // passed on as null.
                int num_result = _datalink.Update(fieldArray, valuesArray, tableName, "Id = '{0}'", contactId == null ? null : contactId.Replace("'", "''"));

                // A failure is only logged here and the negative result is handed back, so the
                // caller decides whether to retry.
                if (num_result < 0)
                {
                    // The as-cast gives null for anything that is not a SqlException, and the
                    // is-test is then false. The error number is therefore logged only for SQL
                    // errors.
                    if (_datalink.LastException as System.Data.SqlClient.SqlException is System.Data.SqlClient.SqlException )
                    {
                        _monitoringClass.Log(String.Format("Error in UpdateContact with id: {0}, Exception: {1}", contactId, ((System.Data.SqlClient.SqlException)_datalink.LastException).Number), "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);
                    }
                    else
                    {
                        _monitoringClass.Log(String.Format("Error in UpdateContact with id: {0}", contactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);
                    }
                }
                    

                return num_result;
            }
        }

        /// <summary>
        /// Returns -2 for UNKNOWN. Otherwise it retries until InsertReturnIdentity gives a
        /// non-negative value and returns that value.
        /// </summary>
        public int NewQueue(db_Queue dataInfo, ContactExternalTypes contactType)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("NewQueue ContactId {0}", dataInfo.ContactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            if (contactType == ContactExternalTypes.UNKNOWN)
            {
                _monitoringClass.Log("ContactExternalTypes = ContactExternalTypes.UNKNOWN", "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                return num_result;
            }
            else
            {
                do
                {
                    // The table is built on each attempt as the prefix plus "Queue". Slot 3 has no
                    // Queue table, because VerifyAndUpdateTables skips it.
                    num_result = _datalink.InsertReturnIdentity(dataInfo.Fields, dataInfo.Values, _extensions[(int)contactType] + _tableNames.Queue);
                    if (num_result < 0)
                    {
                        _monitoringClass.Log("Db Queue return -1. Insert", "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);
                        System.Threading.Thread.Sleep(_retryTimeout);
                    }
                }
                while (num_result < 0);

                return num_result;
            }
        }

        /// <summary>
        /// Updates an existing queue row in a single attempt with no retry. It returns -1 for
        /// UNKNOWN, where NewQueue returns -2, so callers should test for any negative value.
        /// </summary>
        public int UpdateQueue(db_Queue dataInfo, ContactExternalTypes contactType)
        {
            _monitoringClass.Log(String.Format("NewQueue ContactId {0}", dataInfo.ContactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            if (contactType == ContactExternalTypes.UNKNOWN)
            {
                _monitoringClass.Log("ContactExternalTypes = ContactExternalTypes.UNKNOWN", "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                return -1;
            }
            else
            {
                // The filter uses the row's first field name as the key column and compares it
                // with the quote-doubled Id. For example, Id 42 gives "<first field> = '42'". The
                // filter is fully formatted here before it is passed to Update.
                int num_result = _datalink.Update(dataInfo.Fields, dataInfo.Values, _extensions[(int)contactType] + _tableNames.Queue, String.Format("{0} = '{1}'", dataInfo.GetFieldName(0), Convert.ToString(dataInfo.Id).Replace("'", "''")));

                // A failure is only logged, and the negative result is returned for the caller to
                // handle.
                if (num_result < 0)
                    _monitoringClass.Log(String.Format("Db Queue return -1. Insert or Update contactId {1}, Queue Id {0}", dataInfo.Id, dataInfo.ContactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);

                return num_result;
            }
        }

        /// <summary>
        /// Returns -2 for UNKNOWN. Otherwise it retries until InsertReturnIdentity is non-negative
        /// and returns that value, writing to the channel's ContactTopic table.
        /// </summary>
        public int AddTopic(db_Topic dataInfo, ContactExternalTypes contactType)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("New LogEvent log class: {0}", dataInfo.ContactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            if (contactType == ContactExternalTypes.UNKNOWN)
            {
                _monitoringClass.Log("ContactExternalTypes = ContactExternalTypes.UNKNOWN", "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                return num_result;
            }
            else
            {
                do
                {
                    // Slot 3 has no ContactTopic table, because VerifyAndUpdateTables skips it.
                    num_result = _datalink.InsertReturnIdentity(dataInfo.Fields, dataInfo.Values, _extensions[(int)contactType] + _tableNames.ContactTopic);
                    if (num_result < 0)
                    {
                        _monitoringClass.Log(String.Format("Db CampaignTopic return -1. Insert"), "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                        System.Threading.Thread.Sleep(_retryTimeout);
                    }
                }
                while (num_result < 0);

                return num_result;
            }
        }

        /// <summary>
        /// Returns -2 for UNKNOWN. Otherwise it retries until InsertReturnIdentity is non-negative
        /// and returns that value.
        /// </summary>
        public int AddIvr(db_IVR dataInfo, ContactExternalTypes contactType)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("New IVR ContactId {0}", dataInfo.ContactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            string tableName = "";

            if (contactType == ContactExternalTypes.UNKNOWN)
            {
                _monitoringClass.Log("ContactExternalTypes = ContactExternalTypes.UNKNOWN", "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                return num_result;
            }
            else
            {
                // The prefixed IVR table exists only for slots 1 to 3, the only ones
                // VerifyAndUpdateTables creates it for.
                tableName = _extensions[(int)contactType] + _tableNames.IVR;

                do
                {
                    num_result = _datalink.InsertReturnIdentity(dataInfo.Fields, dataInfo.Values, tableName);
                    if (num_result < 0)
                    {
                        _monitoringClass.Log("Db IVR return -1. Insert", "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                        System.Threading.Thread.Sleep(_retryTimeout);
                    }
                }
                while (num_result < 0);

                return num_result;
            }

        }

        /// <summary>
        /// Same pattern as AddIvr, writing to the channel's IvrInfo table and returning the
        /// non-negative InsertReturnIdentity result, or -2 for UNKNOWN.
        /// </summary>
        public int AddIvrInfo(db_IvrInfo dataInfo, ContactExternalTypes contactType)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("New IVR ContactId {0}", dataInfo.IvrId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            string tableName = "";

            if (contactType == ContactExternalTypes.UNKNOWN)
            {
                _monitoringClass.Log("ContactExternalTypes = ContactExternalTypes.UNKNOWN", "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                return num_result;
            }
            else
            {
                // The prefixed IvrInfo table is created only for slots 1 to 3, together with the
                // IVR table.
                tableName = _extensions[(int)contactType] + _tableNames.IvrInfo;

                do
                {
                    num_result = _datalink.InsertReturnIdentity(dataInfo.Fields, dataInfo.Values, tableName);
                    if (num_result < 0)
                    {
                        _monitoringClass.Log("Db IVR return -1. Insert", "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                        System.Threading.Thread.Sleep(_retryTimeout);
                    }
                }
                while (num_result < 0);

                return num_result;
            }

        }
        /// <summary>
        /// Returns false for UNKNOWN and true after a successful insert. It uses plain Insert, so
        /// no identity value is returned.
        /// </summary>
        public bool AddConsult(db_Consult dataInfo, ContactExternalTypes contactType)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("New Consult ContactId {0}", dataInfo.ContactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            string tableName = "";

            if (contactType == ContactExternalTypes.UNKNOWN)
            {
                _monitoringClass.Log("ContactExternalTypes = ContactExternalTypes.UNKNOWN", "ReportingDatabase.NewVoiceContact", MonitoringLevel.DEBUG);
                return false;
            }
            else
            {
                // Slot 3 has no Consult table, because VerifyAndUpdateTables skips it.
                tableName = _extensions[(int)contactType] + _tableNames.Consult;

                do
                {
                    num_result = _datalink.Insert(dataInfo.Fields, dataInfo.Values, tableName);
                    if (num_result < 0)
                    {
                        _monitoringClass.Log("Db Consult return -1. Insert", "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                        System.Threading.Thread.Sleep(_retryTimeout);
                    }
                }
                while (num_result < 0);
                return true;
            }
        }
               
        /// <summary>
        /// Writes to the single unprefixed Overflow table. The value from InsertReturnIdentity is
        /// used only to end the loop, and the method then returns true.
        /// </summary>
        public bool AddOverflow(db_Overflow dataInfo)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("Add AddOverflow ContactId {0}", dataInfo.ContactId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            do
            {
                num_result = _datalink.InsertReturnIdentity(dataInfo.Fields, dataInfo.Values, _tableNames.Overflow);
                if (num_result < 0)
                {
                    _monitoringClass.Log(String.Format("Db Overflow return -1. Insert"), "ReportingDatabase.NewVoiceContact", MonitoringLevel.MAJOR);
                    System.Threading.Thread.Sleep(_retryTimeout);
                }
            }
            while (num_result < 0);

            return true;
        }
               
        /// <summary>
        /// Retries until InsertReturnIdentity is non-negative and returns that value. It writes to
        /// the unprefixed Agents table, so no contact type is involved.
        /// </summary>
        public int AddAgent(db_Agent dataInfo)
        {
            int num_result = -2;            

            _monitoringClass.Log(String.Format("Add AddAgent ContactId {0}. Agent: {1}", dataInfo.ContactId, dataInfo.AgentId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            do
            {
                num_result = _datalink.InsertReturnIdentity(dataInfo.Fields, dataInfo.Values, _tableNames.Agents);
                if (num_result < 0)
                {
                    _monitoringClass.Log(String.Format("Db Agent return -1. Insert"), "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                    System.Threading.Thread.Sleep(_retryTimeout);
                }
            }
            while (num_result < 0);

            return num_result;
        }

        /// <summary>
        /// Same loop as AddAgent, writing to the AgentAction table and returning the non-negative
        /// InsertReturnIdentity result.
        /// </summary>
        public int AddAgentAction(db_AgentActions dataInfo)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("Add AgentAction ContactId {0}. Agent: {1}", dataInfo.ContactId, dataInfo.AgentId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            do
            {
                num_result = _datalink.InsertReturnIdentity(dataInfo.Fields, dataInfo.Values, _tableNames.AgentAction);
                if (num_result < 0)
                {
                    _monitoringClass.Log(String.Format("Db AgentActions return -1. Insert"), "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                    System.Threading.Thread.Sleep(_retryTimeout);
                }
            }
            while (num_result < 0);

            return num_result;
        }

        /// <summary>
        /// Same loop as AddAgent, writing to the SoftphoneStats table and returning the
        /// non-negative InsertReturnIdentity result.
        /// </summary>
        public int AddSoftphoneStats(db_SoftphoneStats dataInfo)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("Add SoftphoneStats ContactId {0}. Agent: {1}", dataInfo.ContactId, dataInfo.AgentId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            do
            {
                num_result = _datalink.InsertReturnIdentity(dataInfo.Fields, dataInfo.Values, _tableNames.SoftphoneStats);
                if (num_result < 0)
                {
                    _monitoringClass.Log(String.Format("Db SoftphoneStats return -1. Insert"), "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                    System.Threading.Thread.Sleep(_retryTimeout);
                }
            }
            while (num_result < 0);

            return num_result;
        }

        /// <summary>
        /// Uses plain Insert on the AgentState table, retries every failure after the sleep, and
        /// returns true once an insert succeeds.
        /// </summary>
        public bool AddAgentState(db_AgentStates dataInfo)
        {
            int num_result = -2;

            _monitoringClass.Log(String.Format("New AgentState AgentId {0}", dataInfo.AgentId), "ReportingDatabase.NewVoiceContact", MonitoringLevel.INFORMATION);

            do
            {
                num_result = _datalink.Insert(dataInfo.Fields, dataInfo.Values, _tableNames.AgentState);
                if (num_result < 0)
                {
                    _monitoringClass.Log(String.Format("Db AgentState return -1. Insert"), "ReportingDatabase.NewVoiceContact", MonitoringLevel.WARNING);
                    System.Threading.Thread.Sleep(_retryTimeout);
                }
            }
            while (num_result < 0);

            return true;
        }

        // Gestion de transacciones
        public void BeginTransaction()
        {
            // Delegates to the shared datalink, the same one every data method in this class
            // writes through.
            _datalink.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // A failed commit is logged and reported to the caller as an exception.
            bool result = _datalink.CommitTransaction();
            if (!result)
            {
                _monitoringClass.Log("Commit transaction failed", "ReportingDatabase.CommitTransaction", MonitoringLevel.MAJOR);
                throw new DataException("Commit transaction failed", _datalink.LastException);
            }
        }

        #endregion
    }
}
