/*
 * Sets up, inspects, removes and fails over SQL Server transaction log shipping between one
 * primary and one secondary server, using connection strings, server names and backup paths held
 * per instance. Setup runs in a fixed order: set full recovery and back up on the primary, copy
 * the file, restore it on the secondary without recovery, then create the SQL Agent schedules and
 * run the primary and secondary setup scripts in msdb. Each script comes from a template that a
 * like-named .sql file can replace, filled by FormatSql from one positional argument list.
 * Progress and server messages go through Trace.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Diagnostics;

namespace ZalriRex.ContextData
{
    public enum SchedulePriority
    {
        Default = 60,
        Low = 1440,
        High = 5
    }
    /// <summary>
    /// Chooses where Trace sends messages; Default is 0, so a new LogShipping writes to
    /// System.Diagnostics.Trace listeners until TraceMode is changed, and None drops messages.
    /// </summary>
    public enum TraceMode
    {
        Default = 0,
        None = 1,
        Console = 2
    }
    public class LogShipping
    {
        /// <summary>
        /// Settings read by every operation: the server names go into the scripts as {6} and {7},
        /// the connection strings pick the two servers, the local paths are where each SQL Server
        /// itself writes or reads the backup, and the network paths, when set, replace the local
        /// ones for the file copy done by this process.
        /// </summary>
        private string m_PrimaryServer;
        private string m_SecondaryServer;
        private string m_PrimaryCS;
        private string m_SecondaryCS;
        private string m_PrimaryLocalPath;
        private string m_SecondaryLocalPath;
        private string m_PrimaryNetworkPath;
        private string m_SecondaryNetworkPath;
        public TraceMode TraceMode { get; set; }

        /// <summary>
        /// Stores all eight settings without checking them, so an empty or null connection string
        /// only fails once an operation opens a connection.
        /// </summary>
        public LogShipping(string primaryServer, string secondaryServer,
            string primaryCS, string secondaryCS,
            string primaryLocalPath, string secondaryLocalPath,
            string primaryNetworkPath, string secondaryNetworkPath)
        {
            this.m_PrimaryServer = primaryServer;
            this.m_SecondaryServer = secondaryServer;
            this.m_PrimaryCS = primaryCS;
            this.m_SecondaryCS = secondaryCS;
            this.m_PrimaryLocalPath = primaryLocalPath;
            this.m_SecondaryLocalPath = secondaryLocalPath;
            this.m_PrimaryNetworkPath = primaryNetworkPath;
            this.m_SecondaryNetworkPath = secondaryNetworkPath;
        }

        /// <summary>
        /// Leaves every setting null; LogShippingSettings must be called before any method that
        /// connects or builds paths.
        /// </summary>
        public LogShipping()
        {
        }

        /// <summary>
        /// Replaces all eight settings with the same assignments as the full constructor, so one
        /// instance can be pointed at another server pair.
        /// </summary>
        public void LogShippingSettings(string primaryServer, string secondaryServer,
            string primaryCS, string secondaryCS,
            string primaryLocalPath, string secondaryLocalPath,
            string primaryNetworkPath, string secondaryNetworkPath)
        {
            this.m_PrimaryServer = primaryServer;
            this.m_SecondaryServer = secondaryServer;
            this.m_PrimaryCS = primaryCS;
            this.m_SecondaryCS = secondaryCS;
            this.m_PrimaryLocalPath = primaryLocalPath;
            this.m_SecondaryLocalPath = secondaryLocalPath;
            this.m_PrimaryNetworkPath = primaryNetworkPath;
            this.m_SecondaryNetworkPath = secondaryNetworkPath;
        }

        private void Trace(string message)
        {
            if (TraceMode == TraceMode.Default)
            {
                // The class is fully qualified because this method's own name Trace hides
                // System.Diagnostics.Trace inside the class; messages go out under the category
                // LogShipping.
                System.Diagnostics.Trace.WriteLine(message, "LogShipping");
            }
            else if (TraceMode == TraceMode.Console)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Lists every user database on the primary, skipping master, model, tempdb and msdb by
        /// lowercased name, ordered by name, and fills log shipping details for each. Both
        /// connections stay open while FillLogShippingStatus runs, since it queries the primary and
        /// the secondary per database.
        /// </summary>
        public LogShippingStatus[] GetStatus()
        {
            List<LogShippingStatus> list = new List<LogShippingStatus>();
            using (SqlConnection pc = new SqlConnection(this.m_PrimaryCS))
            {
                pc.Open();
                // Moving to master makes sys.databases and the unqualified log shipping help
                // procedures resolve there, whatever default database the connection string names.
                pc.ChangeDatabase("master");

                using (SqlConnection sc = new SqlConnection(this.m_SecondaryCS))
                {
                    sc.Open();
                    sc.ChangeDatabase("master");

                    #region Databases
                    using (SqlCommand cmd = pc.CreateCommand())
                    {
                        cmd.CommandText = "select * from sys.databases where lower(name) not in ('master','model','tempdb','msdb') order by name";
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                LogShippingStatus status = new LogShippingStatus(reader["name"].ToString());
                                // recovery_model and state are tinyint columns, hence GetByte; the
                                // numeric codes are kept next to their text descriptions.
                                status.RecoveryCode = reader.GetByte(reader.GetOrdinal("recovery_model"));
                                status.RecoveryModel = reader.GetString(reader.GetOrdinal("recovery_model_desc"));
                                status.StateCode = reader.GetByte(reader.GetOrdinal("state"));
                                status.State = reader.GetString(reader.GetOrdinal("state_desc"));
                                list.Add(status);
                            }
                        }
                    }
                    #endregion

                    FillLogShippingStatus(pc, sc, list);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Looks up one database by case-insensitive name, so sales finds Sales, and returns null
        /// when the primary has no such database. The same fill step runs as in the list version,
        /// and if several rows matched only the first is returned.
        /// </summary>
        public LogShippingStatus GetStatus(string database)
        {
            List<LogShippingStatus> list = new List<LogShippingStatus>();
            using (SqlConnection pc = new SqlConnection(this.m_PrimaryCS))
            {
                pc.Open();
                pc.ChangeDatabase("master");

                using (SqlConnection sc = new SqlConnection(this.m_SecondaryCS))
                {
                    sc.Open();
                    sc.ChangeDatabase("master");

                    #region Databases
                    using (SqlCommand cmd = pc.CreateCommand())
                    {
                        cmd.CommandText = "select * from sys.databases where lower(name)=lower(@name)";
                        cmd.Parameters.AddWithValue("@name", database);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                LogShippingStatus status = new LogShippingStatus(reader["name"].ToString());
                                status.RecoveryCode = reader.GetByte(reader.GetOrdinal("recovery_model"));
                                status.RecoveryModel = reader.GetString(reader.GetOrdinal("recovery_model_desc"));
                                status.StateCode = reader.GetByte(reader.GetOrdinal("state"));
                                status.State = reader.GetString(reader.GetOrdinal("state_desc"));
                                list.Add(status);
                            }
                        }
                    }
                    #endregion

                    FillLogShippingStatus(pc, sc, list);
                }
            }
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// For each status, reads only the first row of the primary help procedure on the primary
        /// and of the secondary help procedure on the secondary. A database without log shipping
        /// gets no row and keeps empty Guids and DateTime.MinValue times, which IsActive and
        /// ToString rely on. An exception for one database goes to the console, not to Trace, and
        /// the loop moves on; values already set stay, and a failure in the primary step skips the
        /// secondary step for that database.
        /// </summary>
        private void FillLogShippingStatus(SqlConnection pc, SqlConnection sc, List<LogShippingStatus> list)
        {
            foreach (LogShippingStatus status in list)
            {
                try
                {
                    #region primary
                    using (SqlCommand cmd = pc.CreateCommand())
                    {
                        cmd.CommandText = "sp_help_log_shipping_primary_database";
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@database", status.DatabaseName);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                status.PrimaryID = reader.GetGuid(reader.GetOrdinal("primary_id"));
                                status.PrimaryLocalPath = reader.GetString(reader.GetOrdinal("backup_directory"));
                                status.PrimaryNetworkPath = reader.GetString(reader.GetOrdinal("backup_share"));
                                // A null last backup date leaves LastBackupTime at its default
                                // instead of letting GetDateTime throw.
                                if (!reader.IsDBNull(reader.GetOrdinal("last_backup_date")))
                                    status.LastBackupTime = reader.GetDateTime(reader.GetOrdinal("last_backup_date"));
                            }
                        }
                    }
                    #endregion
                    #region secondary
                    using (SqlCommand cmd = sc.CreateCommand())
                    {
                        cmd.CommandText = "sp_help_log_shipping_secondary_database";
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@secondary_database", status.DatabaseName);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                status.SecondaryID = reader.GetGuid(reader.GetOrdinal("secondary_id"));
                                status.SecondaryLocalPath = reader.GetString(reader.GetOrdinal("backup_destination_directory"));
                                if (!reader.IsDBNull(reader.GetOrdinal("last_restored_date")))
                                    status.LastRestoreTime = reader.GetDateTime(reader.GetOrdinal("last_restored_date"));
                            }
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Placeholders in every template follow the callers' argument order: {0} database name,
        /// {1} primary local path, {2} primary network path, {3} secondary local path, {4}
        /// secondary network path, {5} backup file name, {6} primary server, {7} secondary server,
        /// {8} priority name, {9} database name with ] doubled for use inside brackets. The primary
        /// server writes this backup to its own local path.
        /// </summary>
        static string Cmd_InitialBackup = "BACKUP DATABASE [{9}] TO  DISK = N'{1}\\{5}' WITH NOFORMAT, INIT,  NAME = N'{0}-Initial log shipping backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10";
        /// <summary>
        /// Reads the copied file from the secondary's local path and restores WITH NORECOVERY,
        /// leaving the database restoring so shipped log backups can still be applied; REPLACE
        /// overwrites an existing database of that name.
        /// </summary>
        static string Cmd_InitialRestore = "RESTORE DATABASE [{9}] FROM  DISK = N'{3}\\{5}' WITH  FILE = 1,  NORECOVERY,  NOUNLOAD,  REPLACE,  STATS = 10";
        /// <summary>
        /// Registers the database as a log shipping primary with a backup job, attaches that job to
        /// the schedule named from the priority and enables it only when the add returned 0 without
        /// error, then adds the alert job and records the secondary server. The schedule must
        /// already exist, which is why VerifySchedules runs before this script.
        /// </summary>
        static string Cmd_SetupPrimary = @"
SET NOCOUNT ON;

DECLARE @LS_BackupJobId	AS uniqueidentifier 
DECLARE @LS_PrimaryId	AS uniqueidentifier 
DECLARE @SP_Add_RetCode	As int 


EXEC @SP_Add_RetCode = master.dbo.sp_add_log_shipping_primary_database 
		@database = N'{0}' 
		,@backup_directory = N'{1}' 
		,@backup_share = N'{2}' 
		,@backup_job_name = N'LSBackup_{0}' 
		,@backup_retention_period = 1440
		,@backup_threshold = 60 
		,@threshold_alert_enabled = 1
		,@history_retention_period = 5760 
		,@backup_job_id = @LS_BackupJobId OUTPUT 
		,@primary_id = @LS_PrimaryId OUTPUT 
		,@overwrite = 1 


IF (@@ERROR = 0 AND @SP_Add_RetCode = 0) 
BEGIN 

	EXEC msdb.dbo.sp_attach_schedule @job_id = @LS_BackupJobId, @schedule_name = 'LS_Backup_{8}Priority'
	EXEC msdb.dbo.sp_update_job @job_id = @LS_BackupJobId, @enabled = 1 
END 


EXEC master.dbo.sp_add_log_shipping_alert_job 

EXEC master.dbo.sp_add_log_shipping_primary_secondary 
		@primary_database = N'{0}' 
		,@secondary_server = N'{7}' 
		,@secondary_database = N'{0}' 
		,@overwrite = 1 ";

        /// <summary>
        /// Secondary counterpart: registers the primary, creating copy and restore jobs attached to
        /// the same priority schedule as the backup job, then adds the secondary database with
        /// restore mode 0 and no restore delay, and enables both jobs. Each later block is guarded
        /// by the first add's return code.
        /// </summary>
        static string Cmd_SetupSecondary = "\r\nSET NOCOUNT ON;\r\n\r\nDECLARE @LS_Secondary__CopyJobId\tAS uniqueidentifier \r\nDECLARE @LS_Secondary__RestoreJobId\tAS uniqueidentifier \r\nDECLARE @LS_Secondary__SecondaryId\tAS uniqueidentifier \r\nDECLARE @LS_Add_RetCode\tAs int \r\n\r\n\r\nEXEC @LS_Add_RetCode = master.dbo.sp_add_log_shipping_secondary_primary \r\n\t\t@primary_server = N'{6}' \r\n\t\t,@primary_database = N'{0}' \r\n\t\t,@backup_source_directory = N'{2}' \r\n\t\t,@backup_destination_directory = N'{4}' \r\n\t\t,@copy_job_name = N'LSCopy_{0}' \r\n\t\t,@restore_job_name = N'LSRestore_{0}' \r\n\t\t,@file_retention_period = 1440 \r\n\t\t,@overwrite = 1 \r\n\t\t,@copy_job_id = @LS_Secondary__CopyJobId OUTPUT \r\n\t\t,@restore_job_id = @LS_Secondary__RestoreJobId OUTPUT \r\n\t\t,@secondary_id = @LS_Secondary__SecondaryId OUTPUT \r\n\r\nIF (@@ERROR = 0 AND @LS_Add_RetCode = 0) \r\nBEGIN \r\n\r\n\r\nEXEC msdb.dbo.sp_attach_schedule @job_id = @LS_Secondary__CopyJobId, @schedule_name = 'LS_Backup_{8}Priority'\r\nEXEC msdb.dbo.sp_attach_schedule @job_id = @LS_Secondary__RestoreJobId, @schedule_name = 'LS_Backup_{8}Priority'\r\n\r\n\r\nEND \r\n\r\n\r\nDECLARE @LS_Add_RetCode2\tAs int \r\n\r\n\r\nIF (@@ERROR = 0 AND @LS_Add_RetCode = 0) \r\nBEGIN \r\n\r\nEXEC @LS_Add_RetCode2 = master.dbo.sp_add_log_shipping_secondary_database \r\n\t\t@secondary_database = N'{0}' \r\n\t\t,@primary_server = N'{6}' \r\n\t\t,@primary_database = N'{0}' \r\n\t\t,@restore_delay = 0 \r\n\t\t,@restore_mode = 0 \r\n\t\t,@disconnect_users\t= 0 \r\n\t\t,@restore_threshold = 45   \r\n\t\t,@threshold_alert_enabled = 1 \r\n\t\t,@history_retention_period\t= 5760 \r\n\t\t,@overwrite = 1 \r\n\r\nEND \r\n\r\n\r\nIF (@@error = 0 AND @LS_Add_RetCode = 0) \r\nBEGIN \r\n\r\nEXEC msdb.dbo.sp_update_job @job_id = @LS_Secondary__CopyJobId, @enabled = 1 \r\nEXEC msdb.dbo.sp_update_job @job_id = @LS_Secondary__RestoreJobId, @enabled = 1 \r\n\r\nEND \r\n";

        /// <summary>
        /// Undoes the primary side in reverse order of setup, first the link to the secondary and
        /// then the primary database entry; nothing on the secondary server is touched.
        /// </summary>
        static string Cmd_RemovePrimary = @"
SET NOCOUNT ON;

EXEC master.dbo.sp_delete_log_shipping_primary_secondary 
		@primary_database = N'{0}' 
		,@secondary_server = N'{7}' 
		,@secondary_database = N'{0}' 

EXEC master.dbo.sp_delete_log_shipping_primary_database 
		@database = N'{0}' 
";

        /// <summary>
        /// Run on the secondary per database: deletes the restore and copy jobs whose names start
        /// with LSRestore or LSCopy and end with the database name, compared in lower case, so no
        /// more shipped logs are applied, then brings the database online WITH RECOVERY.
        /// </summary>
        public static string Cmd_Failover = @"
DECLARE @JobId	AS uniqueidentifier 
SELECT @JobId=job_id FROM msdb.dbo.sysjobs_view WHERE lower(name) like lower(N'LSRestore%{0}')
IF @JobId is not null
	EXEC msdb.dbo.sp_delete_job @job_id=@JobId, @delete_unused_schedule=1
SELECT @JobId=job_id FROM msdb.dbo.sysjobs_view WHERE lower(name) like lower(N'LSCopy%{0}')
IF @JobId is not null
	EXEC msdb.dbo.sp_delete_job @job_id=@JobId, @delete_unused_schedule=1

RESTORE DATABASE [{9}] WITH RECOVERY
";

        /// <summary>
        /// Uses the Default priority, the hourly schedule.
        /// </summary>
        public void SetupLogShipping(string database)
        {
            SetupLogShipping(database, SchedulePriority.Default);
        }
        public void SetupLogShipping(string database, SchedulePriority priority)
        {
            // The backup file takes the database name with a .bak extension; ChangeExtension
            // replaces anything after the last dot, so Sales gives Sales.bak and My.Db gives
            // My.bak.
            string backupFileName = Path.ChangeExtension(database, ".bak");
            // Doubling ] lets the name sit inside [ ] in the backup, restore and failover
            // templates as {9}.
            string bracketName = database == null ? null : database.Replace("]", "]]");
            SchedulePriority priorityActual = SchedulePriority.High;
            // Every defined priority name has at least three characters and is kept; a cast number
            // outside the enum prints as its digits, so (SchedulePriority)7 gives "7" and falls
            // back to High.
            if (priority.ToString().Length >= 3) priorityActual = priority;

            string srcFilePath, destFilePath;
            #region Primary
            using (SqlConnection pc = new SqlConnection(this.m_PrimaryCS))
            {
                pc.Open();
                pc.ChangeDatabase("master");
                pc.InfoMessage += new SqlInfoMessageEventHandler(SqlInfoMessage);

                Trace("");
                Trace("Verifying database settings");
                #region Verify Recovery Model
                byte id;
                using (SqlCommand cmd = pc.CreateCommand())
                {
                    cmd.CommandText = "select recovery_model from sys.databases where lower(name)=lower(@name)";
                    cmd.Parameters.AddWithValue("@name", database);
                    // recovery_model 1 is FULL in sys.databases; if no database matches,
                    // ExecuteScalar returns null and the unboxing cast throws, so setup stops
                    // before anything is changed.
                    id = (byte)cmd.ExecuteScalar();
                }

                // Log backups need the full recovery model, so a simple or bulk-logged database is
                // switched before the initial backup.
                if (id != 1)
                {
                    Trace("Setting recovery model");
                    using (SqlCommand cmd = pc.CreateCommand())
                    {

                        cmd.CommandText = string.Format("ALTER DATABASE [{0}] SET RECOVERY FULL", database == null ? null : database.Replace("]", "]]"));
                        // Allows 600 seconds, as for the backup and restore, since these can
                        // outlast the default command timeout.
                        cmd.CommandTimeout = 600;
                        cmd.ExecuteNonQuery();
                    }
                }
                #endregion


                Trace("");
                Trace("Performing initial backup");
                using (SqlCommand cmd = pc.CreateCommand())
                {
                    // The template is loaded first and then filled, so a
                    // LogShipping_InitialBackup.sql file in the working directory replaces the
                    // built-in statement but receives the same ten arguments.
                    cmd.CommandText = FormatSql(LoadCommandText("LogShipping_InitialBackup", Cmd_InitialBackup), database,
                        this.m_PrimaryLocalPath,
                        this.m_PrimaryNetworkPath,
                        this.m_SecondaryLocalPath,
                        this.m_SecondaryNetworkPath,
                        backupFileName,
                        this.m_PrimaryServer,
                        this.m_SecondaryServer,
                        priorityActual.ToString(),
                        bracketName);
                    cmd.CommandTimeout = 600;
                    cmd.ExecuteNonQuery();
                }
            }
            #endregion

            #region Copy backup file
            // The copy runs in this process, so it reads through the network share when one is set
            // and through the primary's local path otherwise.
            srcFilePath = Path.Combine(string.IsNullOrEmpty(this.m_PrimaryNetworkPath) ? this.m_PrimaryLocalPath : this.m_PrimaryNetworkPath, backupFileName);
            // The destination must be the folder the secondary server sees as its local path,
            // since the restore template reads {3}\{5}.
            destFilePath = Path.Combine(string.IsNullOrEmpty(this.m_SecondaryNetworkPath) ? this.m_SecondaryLocalPath : this.m_SecondaryNetworkPath, backupFileName);
            Trace("");
            Trace(string.Format("Copying backup file from {0} to {1}", srcFilePath, destFilePath));
            using (Stream src = File.Open(srcFilePath, FileMode.Open, FileAccess.Read))
            {
                // FileMode.Create truncates an existing file of that name, so a backup left by an
                // earlier run is overwritten.
                using (Stream dest = File.Open(destFilePath, FileMode.Create, FileAccess.ReadWrite))
                {
                    byte[] buffer = new byte[4000];
                    int c;
                    // Copies in 4000-byte chunks until Read returns 0 at end of file, writing only
                    // the c bytes actually read.
                    while ((c = src.Read(buffer, 0, buffer.Length)) > 0)
                        dest.Write(buffer, 0, c);
                }
            }
            #endregion

            #region Secondary
            using (SqlConnection sc = new SqlConnection(this.m_SecondaryCS))
            {
                sc.Open();
                sc.ChangeDatabase("master");
                sc.InfoMessage += new SqlInfoMessageEventHandler(SqlInfoMessage);

                Trace("");
                Trace("Performing initial restore");
                using (SqlCommand cmd = sc.CreateCommand())
                {
                    cmd.CommandText = FormatSql(LoadCommandText("LogShipping_InitialRestore", Cmd_InitialRestore), database,
                        this.m_PrimaryLocalPath,
                        this.m_PrimaryNetworkPath,
                        this.m_SecondaryLocalPath,
                        this.m_SecondaryNetworkPath,
                        backupFileName,
                        this.m_PrimaryServer,
                        this.m_SecondaryServer,
                        priorityActual.ToString(),
                        bracketName);
                    cmd.CommandTimeout = 600;
                    cmd.ExecuteNonQuery();
                }
            }
            #endregion

            #region Primary
            // A new primary connection set to msdb, where VerifySchedules calls the unqualified
            // Agent schedule procedures; the setup script names its master and msdb procedures
            // explicitly.
            using (SqlConnection pc = new SqlConnection(this.m_PrimaryCS))
            {
                pc.Open();
                pc.ChangeDatabase("msdb");
                pc.InfoMessage += new SqlInfoMessageEventHandler(SqlInfoMessage);

                Trace("");
                Trace("Verifying primary schedules");
                VerifySchedules(pc);


                Trace("");
                Trace("Performing primary log shipping setup");
                using (SqlCommand cmd = pc.CreateCommand())
                {
                    // Only nine arguments are passed, so a replacement script for this step can
                    // use {0} to {8} but not {9}, which string.Format rejects with
                    // FormatException. The default command timeout applies.
                    cmd.CommandText = FormatSql(LoadCommandText("LogShipping_SetupPrimary", Cmd_SetupPrimary), database,
                        this.m_PrimaryLocalPath,
                        this.m_PrimaryNetworkPath,
                        this.m_SecondaryLocalPath,
                        this.m_SecondaryNetworkPath,
                        backupFileName,
                        this.m_PrimaryServer,
                        this.m_SecondaryServer,
                        priorityActual.ToString());
                    cmd.ExecuteNonQuery();
                }
            }
            #endregion
            #region Secondary
            using (SqlConnection sc = new SqlConnection(this.m_SecondaryCS))
            {
                sc.Open();
                sc.ChangeDatabase("msdb");
                sc.InfoMessage += new SqlInfoMessageEventHandler(SqlInfoMessage);

                Trace("");
                Trace("Verifying secondary schedules");
                // Schedules are checked per server because each SQL Agent keeps its own; the
                // secondary's copy and restore jobs attach to the same schedule names.
                VerifySchedules(sc);

                Trace("");
                Trace("Performing secondary log shipping setup");
                using (SqlCommand cmd = sc.CreateCommand())
                {
                    cmd.CommandText = FormatSql(LoadCommandText("LogShipping_SetupSecondary", Cmd_SetupSecondary), database,
                        this.m_PrimaryLocalPath,
                        this.m_PrimaryNetworkPath,
                        this.m_SecondaryLocalPath,
                        this.m_SecondaryNetworkPath,
                        backupFileName,
                        this.m_PrimaryServer,
                        this.m_SecondaryServer,
                        priorityActual.ToString());
                    cmd.ExecuteNonQuery();
                }
            }
            #endregion
        }
        /// <summary>
        /// Runs only the removal script on the primary; the file name argument is empty because
        /// that script does not use it, and with eight arguments an override file cannot use {8} or
        /// {9}.
        /// </summary>
        public void RemoveLogShipping(string database)
        {
            using (SqlConnection pc = new SqlConnection(this.m_PrimaryCS))
            {
                pc.Open();
                pc.ChangeDatabase("master");
                pc.InfoMessage += new SqlInfoMessageEventHandler(SqlInfoMessage);

                Trace("Removing primary log shipping");
                using (SqlCommand cmd = pc.CreateCommand())
                {
                    cmd.CommandText = FormatSql(LoadCommandText("LogShipping_RemovePrimary", Cmd_RemovePrimary), database,
                        this.m_PrimaryLocalPath,
                        this.m_PrimaryNetworkPath,
                        this.m_SecondaryLocalPath,
                        this.m_SecondaryNetworkPath,
                        "",
                        this.m_PrimaryServer,
                        this.m_SecondaryServer);
                    cmd.ExecuteNonQuery();
                }

            }
        }

        /// <summary>
        /// Doubles single quotes in every string argument so values fit inside N'...' literals,
        /// turning a'b into a''b. Other arguments pass through unchanged, and a null argument, such
        /// as the file name and priority in Failover, is written by string.Format as empty text.
        /// Square brackets are not handled here, so callers pass the ]-doubled name separately.
        /// </summary>
        private static string FormatSql(string format, params object[] args)
        {
            object[] escaped = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                string text = args[i] as string;
                escaped[i] = text != null ? text.Replace("'", "''") : args[i];
            }
            return string.Format(format, escaped);
        }

        /// <summary>
        /// Attached to the setup, removal, failover and exec connections so server info messages,
        /// such as the backup and restore STATS progress, reach Trace.
        /// </summary>
        private void SqlInfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            Trace(e.Message);
        }

        /// <summary>
        /// Returns null when no matching .sql file exists, as it passes no default.
        /// </summary>
        private string LoadCommandText(string command)
        {
            return LoadCommandText(command, null);
        }

        /// <summary>
        /// Changes the command name's extension to .sql, so LogShipping_Failover becomes
        /// LogShipping_Failover.sql, resolved against the current working directory; when that file
        /// exists its whole text replaces defaultText.
        /// </summary>
        private string LoadCommandText(string command, string defaultText)
        {
            string file = Path.ChangeExtension(command, ".sql");
            string result = defaultText;
            if (File.Exists(file))
                result = File.ReadAllText(file);
            return result;
        }

        /// <summary>
        /// Ensures one SQL Agent schedule per SchedulePriority value exists on the server of cs,
        /// which the caller has already switched to msdb. Names already present, compared
        /// case-insensitively, are crossed out by setting them to null; each remaining name is
        /// created as a daily schedule repeating every N minutes, N being the enum value. A second
        /// run creates nothing new.
        /// </summary>
        private void VerifySchedules(SqlConnection cs)
        {
            Array priorities = Enum.GetValues(typeof(SchedulePriority));
            string[] schedules = new string[priorities.Length];
            for (int i = 0; i < priorities.Length; i++)
            {
                // High, for example, gives LS_Backup_HighPriority, matching the
                // 'LS_Backup_{8}Priority' names the setup scripts attach.
                schedules[i] = "LS_Backup_" + ((SchedulePriority)priorities.GetValue(i)).ToString() + "Priority";
            }

            using (SqlCommand cmd = cs.CreateCommand())
            {
                cmd.CommandText = "sp_help_schedule";
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        for (int i = 0; i < priorities.Length; i++)
                        {
                            // Null schedule names are skipped; break stops at the first match
                            // since one row can equal only one name.
                            if (reader["schedule_name"] != DBNull.Value && reader["schedule_name"].ToString().Equals(schedules[i], StringComparison.OrdinalIgnoreCase))
                            {
                                schedules[i] = null;
                                break;
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < priorities.Length; i++)
            {
                if (schedules[i] != null)
                {
                    using (SqlCommand cmd = cs.CreateCommand())
                    {
                        cmd.CommandText = "sp_add_schedule";
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@schedule_name", schedules[i]);
                        cmd.Parameters.AddWithValue("@enabled", 1);
                        // freq_type 4 is daily with freq_interval 1 meaning every day, and
                        // freq_subday_type 4 makes the sub-day interval count minutes.
                        cmd.Parameters.AddWithValue("@freq_type", 4);
                        cmd.Parameters.AddWithValue("@freq_interval", 1);
                        cmd.Parameters.AddWithValue("@freq_subday_type", 4);
                        // The enum's numeric value: High yields 5, so that schedule fires every 5
                        // minutes.
                        cmd.Parameters.AddWithValue("@freq_subday_interval", (int)priorities.GetValue(i));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Brings every restoring or standby user database on the secondary online. Candidates are
        /// collected first and the reader closed, since the same connection then runs one command
        /// per database. A failure on one database is traced and the others still proceed.
        /// </summary>
        public void Failover()
        {
            using (SqlConnection sc = new SqlConnection(this.m_SecondaryCS))
            {
                sc.Open();
                sc.ChangeDatabase("master");
                sc.InfoMessage += new SqlInfoMessageEventHandler(SqlInfoMessage);


                Trace("");
                Trace("Performing failover");

                List<string> dbs = new List<string>();
                using (SqlCommand cmd = sc.CreateCommand())
                {
                    cmd.CommandText = "select * from sys.databases where lower(name) not in ('master','model','tempdb','msdb') order by name";
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var state = reader.GetByte(reader.GetOrdinal("state"));
                            var standby = reader.GetBoolean(reader.GetOrdinal("is_in_standby"));

                            // state 1 is RESTORING in sys.databases; restoring and standby
                            // databases are what log shipping leaves on the secondary, and both
                            // need recovery to go online.
                            if (state == 1 || standby)
                            {
                                dbs.Add(reader["name"].ToString());
                            }
                        }
                    }
                }
                foreach (string database in dbs)
                {
                    try
                    {
                        using (SqlCommand cmd = sc.CreateCommand())
                        {
                            Trace(string.Format("\t{0}", database));
                            // The path and server arguments only hold their positions in the
                            // shared list; the built-in template uses {0} and {9}.
                            cmd.CommandText = FormatSql(LoadCommandText("LogShipping_Failover", Cmd_Failover), database,
                                this.m_PrimaryLocalPath,
                                this.m_PrimaryNetworkPath,
                                this.m_SecondaryLocalPath,
                                this.m_SecondaryNetworkPath,
                                null,
                                this.m_PrimaryServer,
                                this.m_SecondaryServer,
                                null,
                                database.Replace("]", "]]"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs commandText as given on the primary inside the named database with the default
        /// command timeout; ChangeDatabase throws if that database cannot be opened. Nothing is
        /// returned, so any result sets are discarded.
        /// </summary>
        public void ExecOnPrimary(string database, string commandText)
        {
            using (SqlConnection pc = new SqlConnection(this.m_PrimaryCS))
            {
                pc.Open();
                pc.ChangeDatabase(database);
                pc.InfoMessage += new SqlInfoMessageEventHandler(SqlInfoMessage);

                Trace("Executing on primary");
                using (SqlCommand cmd = pc.CreateCommand())
                {
                    cmd.CommandText = commandText;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// One database's state as filled by LogShipping.GetStatus; setters are internal, so code
    /// outside this assembly can only read it. Guids stay Guid.Empty and times DateTime.MinValue
    /// when a help procedure returned no row or a null date.
    /// </summary>
    public class LogShippingStatus
    {
        public string DatabaseName { get; internal set; }
        public string State { get; internal set; }
        public string RecoveryModel { get; internal set; }
        public Guid PrimaryID { get; internal set; }        
        public string PrimaryLocalPath { get; internal set; }
        public string PrimaryNetworkPath { get; internal set; }
        public Guid SecondaryID { get; internal set; }
        public string SecondaryLocalPath { get; internal set; }
        public string SecondaryNetworkPath { get; internal set; }
        public DateTime LastBackupTime { get; internal set; }
        public DateTime LastRestoreTime { get; internal set; }
        internal int RecoveryCode { get; set; }
        internal int StateCode { get; set; }
        public LogShippingStatus(string databaseName)
        {
            this.DatabaseName = databaseName;
        }

        /// <summary>
        /// True once the primary help procedure returned a row, since only that sets PrimaryID.
        /// </summary>
        public bool IsActive { get { return !this.PrimaryID.Equals(Guid.Empty); } }

        public override string ToString()
        {
            // Gives for example Sales (ONLINE, FULL): LOGSHIPPING followed by the last restore
            // time in parentheses, or N/A in its place when no secondary row set SecondaryID; the
            // time uses the current culture's format.
            return string.Format("{0} ({1}, {2}): {3} ({4})", DatabaseName, State, RecoveryModel, IsActive ? "LOGSHIPPING" : "NONE", SecondaryID.Equals(Guid.Empty) ? "N/A" : LastRestoreTime.ToString());
        }
    }
}
