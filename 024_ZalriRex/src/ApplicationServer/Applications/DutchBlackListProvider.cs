/*
 * Keeps a phone-number block list in a SQL Server table and mirrors it in an in-memory Hashtable,
 * so that number checks are answered from memory. InitializeProvider works out the database name,
 * creates the database and the BlackList table if they are missing, and then loads the cache
 * synchronously. CheckNumber reads only the cache, but starts a background reload once the last
 * load is 30 minutes old. AddNumber and RemoveNumber change the cache first and then write the
 * same change to the table. Every access to m_Entries is serialized by locking on the Hashtable
 * itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Archive;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Data;
using ZalriRex.Recording;
using System.Data;

namespace ZalriRex.ApplicationServer.Applications
{
    /// <summary>
    /// Black List for Dutch Block List v3.0.
    /// This provider can be used to integrate the Dutch Block List into a setup
    /// </summary>
    public class DutchBlackListProvider : IBlackListProvider
    {
        ZalriRex.ApplicationServer.Configuration.HttpDomainSettings m_DomainSettings;
        /// <summary>
        /// Settings XML from InitializeProvider; AddNumber reads Root/Config/Category from it to
        /// build a default category mask.
        /// </summary>
        XmlDocument m_Settings = null;

        /// <summary>
        /// Cached row for one number, built from the LEVEL and CATEGORIES columns or from an
        /// AddNumber call.
        /// </summary>
        internal class DucthBlackListEntry
        {
            /// <summary>
            /// Indicates which categories are allowed to call (index 0 = category 1, index1 = category2, ..)
            /// </summary>
            public BitArray AllowedCategories;

            /// <summary>
            /// Level: 1 = cat 1 number, 2 = cat 2 number, 3 = both cat 1 and cat 2
            /// </summary>
            public Int32 Level;

            /// <summary>
            /// Each character of allowedCategories becomes one bit, set when the character is not
            /// '0'. For example, "0101" sets bits 1 and 3. A null or empty string leaves
            /// AllowedCategories null, and CheckNumber then skips the category exemption.
            /// </summary>
            public DucthBlackListEntry(Int32 level, String allowedCategories)
            {
                Level = level;
                if (!string.IsNullOrEmpty(allowedCategories))
                {
                    AllowedCategories = new BitArray(allowedCategories.Length);
                    for (int x = 0; x < allowedCategories.Length; x++)
                        AllowedCategories.Set(x, allowedCategories[x] != '0');
                }
            }
        }


        /// <summary>
        /// Base name; InitializeProvider may replace it with the connection's catalog and then
        /// always adds the provider suffix.
        /// </summary>
        String m_DatabaseName = "BlackList";
        /// <summary>
        /// Maps the TEL string to a DucthBlackListEntry. It also serves as the lock object for all
        /// cache access.
        /// </summary>
        Hashtable m_Entries = new Hashtable();
        DBConnectionProperties m_ConnectionProperties;
        /// <summary>
        /// Starts at DateTime.MinValue, so if no load has set it, the first CheckNumber always
        /// triggers a reload.
        /// </summary>
        DateTime m_LastLoad;

        public DutchBlackListProvider(IDomain domain, HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }

        #region IBlackListProvider Members

        /// <summary>
        /// Does all of its work inside one try block, so any failure is logged and the provider
        /// stays uninitialized rather than throwing. It must run before the other members, because
        /// they all rely on m_ConnectionProperties and m_DatabaseName.
        /// </summary>
        public void InitializeProvider(XmlDocument settings, IApplicationDefinition appDefinition)
        {
            this.m_Settings = settings;

            Log("Init ducth black list...");

            try
            {
                m_ConnectionProperties = ZalriRex.Data.DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, appDefinition, "connectionString");
                var designConnection = m_ConnectionProperties.CreateDesignConnection ();
                // The catalog from the design connection string, if there is one, replaces
                // "BlackList" as the base name.
                if (!String.IsNullOrEmpty(designConnection.Database))
                    m_DatabaseName = designConnection.Database;

                var sdomain = "";
                var reference = "";
                // If Root/Config/Reference is absent, InnerText throws and the error is swallowed.
                // providerid has already been read by then, so reference simply stays empty.
                try
                {
                    sdomain = ConfigurationHandler.AttributeValue(settings.SelectSingleNode("Root/Config"), "providerid", null);
                    reference = settings.SelectSingleNode("Root/Config/Reference").InnerText;
                }
                catch (Exception)
                {
                }

                Log("Dutch black list instance is " + sdomain + " " + reference);

                // Worked example: with no catalog, providerid "A" and reference "R", the name is
                // "BlackList_A_R"; without a reference it is "BlackList_A".
                if (!String.IsNullOrEmpty(reference))
                    m_DatabaseName = m_DatabaseName + "_" + sdomain + "_" + reference;
                else
                    m_DatabaseName = m_DatabaseName + "_" + sdomain;

                // If opening with the configured catalog throws a SqlException, the connection is
                // reopened at server level, so DB_ID and CREATE DATABASE can still run.
                try
                {
                    designConnection.MonitorConnection();
                    designConnection.Open(); // first select is fast: we only connect
                }
                catch (System.Data.SqlClient.SqlException)
                {
                    // no initial catalog
                    designConnection.ConnectionString = m_ConnectionProperties.GetDesignConnectionStringNoInitialCatalog();
                    designConnection.MonitorConnection();
                    designConnection.Open();
                }

                object dbId = null;

                try
                {
                    System.Data.SqlClient.SqlCommand cmd = designConnection.CreateCommand();
                    // DB_ID returns NULL for an unknown database. Doubling single quotes keeps the
                    // name inside the string literal.
                    cmd.CommandText = "SELECT DB_ID('" + m_DatabaseName.Replace("'", "''") + "')";
                    cmd.CommandType = System.Data.CommandType.Text;

                    dbId = cmd.ExecuteScalar();

                    cmd.Dispose();

                    // dbId is null or DBNull only when the database does not exist yet, and that
                    // is the only case in which CREATE DATABASE runs.
                    if (dbId == null || dbId is DBNull)
                    {
                        // create database
                        cmd = designConnection.CreateCommand();
                        // Doubling ']' keeps the name inside the bracketed identifier.
                        cmd.CommandText = "CREATE DATABASE [" + m_DatabaseName.Replace("]", "]]") + "]";
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.ExecuteNonQuery();

                        // Switches to the new database before creating roles, so the roles and any
                        // add-on setup apply there and not to the server default.
                        designConnection.ChangeDatabase(m_DatabaseName);

                        DataManager.CreateDefaultRoles(designConnection);

                        if (m_DomainSettings.DbManagementAddon != null)
                        {
                            try
                            {
                                // Add-on failures are only logged, so a new database still gets
                                // its table even if the add-on throws.
                                m_DomainSettings.DbManagementAddon.DatabaseCreated(designConnection, DatabasePurpose.StarterPack);
                            }
                            catch (Exception ex)
                            {
                                Log (ex.ToString());
                            }
                        }

                        cmd.Dispose();
                    }
                    else
                    {
                        // Default roles are created for an existing database as well as for a new
                        // one.
                        designConnection.ChangeDatabase(m_DatabaseName);
                        DataManager.CreateDefaultRoles(designConnection);
                    }

                    cmd = designConnection.CreateCommand();
                    // OBJECT_ID with type 'U' returns NULL when no user table named BlackList
                    // exists. The table is created only in that case.
                    cmd.CommandText = "SELECT OBJECT_ID('BlackList', 'U')";
                    cmd.CommandType = System.Data.CommandType.Text;

                    var obj = cmd.ExecuteScalar();

                    cmd.Dispose();

                    if (obj == null || obj is DBNull)
                    {
                        // create table
                        cmd = designConnection.CreateCommand();
                        // TEL is the clustered primary key with a binary collation, so lookups
                        // match exact bytes and each number can have at most one row.
                        cmd.CommandText = "CREATE TABLE BlackList ( "
                        + "TEL varchar(50) collate Latin1_General_BIN, "
                        + "LEVEL int, "
                        + "CATEGORIES varchar(32), "
                        + "COMMENT varchar(250), "
                        + "ADDEDDATE datetime, "
                        + "MODIFIEDDATE datetime, "
                        + "SOURCE int, "
                        + "CONTACTID char(32) collate Latin1_General_BIN "
                        + "CONSTRAINT [PK_BlackList] PRIMARY KEY CLUSTERED "
                        + "( "
                        + "[TEL] ASC "
                        + ") "
                        + ")"
                        ;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.ExecuteNonQuery();

                        // Public may only insert rows. Recorder gets full access, and
                        // SpecialReader may read, update and delete but not insert.
                        DataManager.GrantPermissions(designConnection, "BlackList", DbRole.Public, DbPermission.Insert);
                        DataManager.GrantPermissions(designConnection, "BlackList", DbRole.Recorder, DbPermission.Select | DbPermission.Insert | DbPermission.Update | DbPermission.Delete);
                        DataManager.GrantPermissions(designConnection, "BlackList", DbRole.SpecialReader, DbPermission.Select | DbPermission.Update | DbPermission.Delete);

                        cmd.Dispose();
                    }
                }
                finally
                {
                    // Runs even when table setup throws, so the connection is always closed.
                    designConnection.Close();

                    // For a newly created database, connectivity is checked with the catalog set
                    // to that database. A failed check is only logged; initialization still goes
                    // on to LoadFromDB.
                    if (dbId == null || dbId is DBNull)
                    {
                        // base was created for the first time: check connection, default database is black list
                        DBConnectionProperties props = new DBConnectionProperties(m_ConnectionProperties);
                        props.Load("Initial Catalog=" + m_DatabaseName);

                        if (!props.VerifyConnection(10000, m_DatabaseName))
                            Log("Connection cannot be established to database blacklist in less than 10 secs.");
                    }
                }

                // The first load is synchronous, so the cache is filled before InitializeProvider
                // returns.
                LoadFromDB();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }

        void LoadFromDB()
        {
            LoadFromDB(true);
        }

        /// <summary>
        /// Reads every TEL, LEVEL and CATEGORIES row and passes the reader to AsyncLoadItems. With
        /// sync true it reads inline; otherwise it tries an asynchronous read first.
        /// CommandBehavior.CloseConnection makes the reader's Close in AsyncLoadItems also close
        /// the connection. m_LastLoad is set once the read has been started, not when it has
        /// finished, and is left unchanged when opening or executing fails.
        /// </summary>
        void LoadFromDB(bool sync)
        {
            System.Data.SqlClient.SqlConnection con = m_ConnectionProperties.CreateConnectionNoInitialCatalog();

            try
            {
                con.MonitorConnection();
                con.Open();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                return;
            }

            try
            {
                con.ChangeDatabase(m_DatabaseName);

                System.Data.SqlClient.SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = "SELECT TEL,LEVEL,CATEGORIES FROM BlackList";

                // Wraps the reader in an IAsyncResult so that the same handler as the asynchronous
                // path processes it.
                if (sync)
                {
                    System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    AsyncLoadItems(new DummyAsyncResult(dr));
                }
                else
                {
                    // If starting the asynchronous read throws, the same query runs synchronously
                    // on the calling thread. When called from CheckNumber, that thread already
                    // holds the m_Entries lock, and AsyncLoadItems can re-enter it because Monitor
                    // locks are reentrant on the owning thread.
                    try
                    {
                        // Begin the asynchonous operation
                        cmd.BeginExecuteReader(AsyncLoadItems, cmd, CommandBehavior.CloseConnection);

                    }
                    catch
                    {
                        System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                        AsyncLoadItems(new DummyAsyncResult(dr));
                    }
                }
            }
            catch // catch SqlException, InvalidOperationException
            {
                // The reader was never created on this path, so the connection is closed here
                // directly.
                con.Close();
                return;
            }

            m_LastLoad = DateTime.Now;
        }

        /// <summary>
        /// Replaces the cache with the table contents in three steps: negate every cached level to
        /// mark it stale, overwrite each number read from the reader with a fresh positive entry,
        /// then remove the keys that are still negative. The lock is taken per step and per row, so
        /// CheckNumber can run during a load; stale entries still answer with their absolute level.
        /// If reading fails partway, the removal step is skipped and negative entries stay until
        /// the next successful load.
        /// </summary>
        private void AsyncLoadItems(IAsyncResult ar)
        {
            System.Data.SqlClient.SqlCommand cmd = null;
            System.Data.SqlClient.SqlDataReader dr;

            // A reader as AsyncState means the synchronous path; otherwise the state is the
            // SqlCommand passed to BeginExecuteReader.
            if (ar.AsyncState is System.Data.SqlClient.SqlDataReader)
            {
                dr = (System.Data.SqlClient.SqlDataReader)ar.AsyncState;
            }
            else
            {
                cmd = (System.Data.SqlClient.SqlCommand)ar.AsyncState;
                // SqlDataReader arrives
                try
                {
                    dr = (System.Data.SqlClient.SqlDataReader)cmd.EndExecuteReader(ar);
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());

                    // No reader exists here, so closing the command's connection is the only
                    // cleanup left.
                    cmd.Connection.Close();
                    return;
                }
            }

            try
            {
                lock (m_Entries)
                {
                    // mark all as obsolete
                    foreach (Object key in m_Entries.Keys)
                    {
                        ((DucthBlackListEntry)m_Entries[key]).Level = - ((DucthBlackListEntry)m_Entries[key]).Level;
                    }
                }

                // load from db
                while (dr.Read())
                {
                    lock (m_Entries)
                    {
                        // A new entry replaces any stale one, which restores a positive level for
                        // numbers that are still in the table.
                        m_Entries[dr.GetString(0)] = new DucthBlackListEntry(dr.GetInt32(1), dr.GetString(2));
                    }
                }


                lock (m_Entries)
                {
                    // remove non existing
                    List<Object> lst = new List<Object>();
                    foreach (Object key in m_Entries.Keys)
                    {
                        if (((DucthBlackListEntry)m_Entries[key]).Level < 0)
                            lst.Add(key);
                    }

                    foreach (Object item in lst)
                        m_Entries.Remove(item);
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
            finally
            {
                // Because of CloseConnection, closing the reader also closes its connection on
                // both paths.
                dr.Close();
            }
        }

        /// <summary>
        /// The result depends only on number and category. A null category becomes -1, which
        /// disables the category exemption in the private overload.
        /// </summary>
        public int CheckNumber(string number, FieldMeanings numberType, int? category, DialingMode dialingMode, IList<Tuple<FieldMeanings, Object>> meanings)
        {
            if (category.HasValue)
                return this.CheckNumber(number, category.Value);
            return CheckNumber(number, -1);

        }

        /// <summary>
        /// Returns -1 when the number is not cached or is exempted for the caller's category;
        /// otherwise it returns the entry's level, made positive.
        /// </summary>
        private int CheckNumber(String number, Int32 category)
        {
            DucthBlackListEntry entry = null;
            lock (m_Entries)
            {
                // When the cache is 30 minutes or older, a background reload is started while the
                // lock is held. m_LastLoad is set before the reload is attempted, not when the rows
                // are loaded, so later checks do not start a second reload, and a failed attempt is
                // only retried after another 30 minutes.
                if ((DateTime.Now - m_LastLoad).TotalMinutes >= 30)
                {
                    m_LastLoad = DateTime.Now;
                    LoadFromDB(false);
                }

                // Lookup is by exact string key, so the number must match the stored TEL exactly.
                entry = (DucthBlackListEntry)m_Entries[number];
            }

            if (entry == null)
            {
                return -1;
            }

            // The exemption applies only when the caller's category bit is set and bit 0 of the
            // level is clear. Example: level 2 with categories "0100" and category 1 gives -1,
            // while level 3 with the same mask returns 3, because 3 & 1 is 1.
            if (category >= 0 && entry.AllowedCategories != null && category < entry.AllowedCategories.Count
                && entry.AllowedCategories[category] && (entry.Level & 1) == 0)
                return -1;

            int l = entry.Level;

            // Entries stay negated while a reload is running, so the absolute value gives the real
            // level.
            if (l < 0)
                return -l;
            else
                return l;
        }

        /// <summary>
        /// The cache entry is removed before the database delete. If the database cannot be opened,
        /// the row stays in the table, and the next reload puts the number back into the cache.
        /// </summary>
        public void RemoveNumber(string number)
        {
            lock (m_Entries)
            {
                if (m_Entries.ContainsKey(number))
                    m_Entries.Remove(number);
            }

            System.Data.SqlClient.SqlConnection con = m_ConnectionProperties.CreateConnectionNoInitialCatalog();

            try
            {
                con.MonitorConnection();
                con.Open();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                return;
            }

            try
            {
                con.ChangeDatabase(m_DatabaseName);

                System.Data.SqlClient.SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = "DELETE FROM BlackList WHERE TEL=@TEL";
                cmd.Parameters.AddWithValue("@TEL", number);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>
        /// Updates the cache entry and then upserts the row. The SQL merges levels 1 and 2 into 3
        /// for an existing row, and new rows get the given level. If the database write fails, only
        /// the cache holds the change, until the next reload replaces it.
        /// </summary>
        public void AddNumber(string number, int level, string categories, string description, DateTime? addedDate, int source, string contactId)
        {
            // With no categories given, a 32-character mask with one bit set is built from the
            // configured Category. For example, Category 2 gives "00" + "1" + 29 zeros. A value of
            // 32 or more gives a mask of length Category + 1 with the last bit set. If the setting
            // is missing or not a number, categories stays as passed.
            if (String.IsNullOrEmpty(categories))
            {
                Int32 category = -1;
                if (m_Settings != null && m_Settings.SelectSingleNode("Root/Config/Category") != null &&
                    Int32.TryParse(m_Settings.SelectSingleNode("Root/Config/Category").InnerText, out category))
                {
                    categories = "";
                    for (Int32 i = 0; i < category; i++)
                        categories += "0";
                    categories += "1";
                    for (Int32 i = category + 1; i < 32; i++)
                        categories += "0";
                }
            }


            lock (m_Entries)
            {
                // Cache merges levels 1 and 2 into 3 the same way the database does.
                int cachedLevel = level;
                if (m_Entries.ContainsKey(number))
                {
                    cachedLevel = BlackListLevels.Merge(((DucthBlackListEntry)m_Entries[number]).Level, level);
                    // The existing entry is replaced, so its category mask is overwritten by the
                    // new one rather than merged.
                    m_Entries.Remove(number);
                }

                m_Entries.Add(number, new DucthBlackListEntry(cachedLevel, categories));
            }

            System.Data.SqlClient.SqlConnection con = m_ConnectionProperties.CreateConnectionNoInitialCatalog();

            try
            {
                con.MonitorConnection();
                con.Open();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                return;
            }

            try
            {
                con.ChangeDatabase(m_DatabaseName);

                System.Data.SqlClient.SqlCommand cmd = con.CreateCommand();

               // level: 1 = cat 1, 2 = cat 2, 3 = both

                if (level == 2) // A cat 2 is added
                {
                    // Each statement tries UPDATE first, then INSERTs when no row matched.
                    // ADDEDDATE is written only on insert, while MODIFIEDDATE takes the same date
                    // on both paths. Here an existing level 1 or 3 becomes 3; otherwise the level
                    // becomes 2.
                    cmd.CommandText = "UPDATE BlackList SET LEVEL=case when level=1 or level=3 then 3 else 2 end,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@ADDEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@ADDEDDATE,@SOURCE,@CONTACTID);";
                    cmd.Parameters.AddWithValue("@TEL", number);
                    cmd.Parameters.AddWithValue("@LEVEL", level);
                    cmd.Parameters.AddWithValue("@CATEGORIES", categories ?? "");
                    cmd.Parameters.AddWithValue("@ADDEDDATE", addedDate ?? DateTime.Now);
                    cmd.Parameters.AddWithValue("@SOURCE", source);
                    if (contactId != null) cmd.Parameters.AddWithValue("@CONTACTID", contactId); else cmd.Parameters.AddWithValue("@CONTACTID", DBNull.Value);
                    if (description != null) cmd.Parameters.AddWithValue("@COMMENT", description); else cmd.Parameters.AddWithValue("@COMMENT", DBNull.Value);
                }
                else if (level == 1) // A cat 1 is added
                {
                    // Mirror of the level 2 case: an existing level 2 or 3 becomes 3; otherwise
                    // the level becomes 1.
                    cmd.CommandText = "UPDATE BlackList SET LEVEL=case when level=2 or level=3 then 3 else 1 end, CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@ADDEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@ADDEDDATE,@SOURCE,@CONTACTID);";
                    cmd.Parameters.AddWithValue("@TEL", number);
                    cmd.Parameters.AddWithValue("@LEVEL", level);
                    cmd.Parameters.AddWithValue("@CATEGORIES", categories ?? "");
                    cmd.Parameters.AddWithValue("@ADDEDDATE", addedDate ?? DateTime.Now);
                    cmd.Parameters.AddWithValue("@SOURCE", source);
                    if (contactId != null) cmd.Parameters.AddWithValue("@CONTACTID", contactId); else cmd.Parameters.AddWithValue("@CONTACTID", DBNull.Value);
                    if (description != null) cmd.Parameters.AddWithValue("@COMMENT", description); else cmd.Parameters.AddWithValue("@COMMENT", DBNull.Value);
                }
                else
                {
                    // Any other level, including 3, overwrites the stored level with no merging.
                    cmd.CommandText = "UPDATE BlackList SET LEVEL=@LEVEL,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@ADDEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@ADDEDDATE,@SOURCE,@CONTACTID);";
                    cmd.Parameters.AddWithValue("@TEL", number);
                    cmd.Parameters.AddWithValue("@LEVEL", level);
                    cmd.Parameters.AddWithValue("@CATEGORIES", categories ?? "");
                    cmd.Parameters.AddWithValue("@ADDEDDATE", addedDate ?? DateTime.Now);
                    cmd.Parameters.AddWithValue("@SOURCE", source);
                    if (contactId != null) cmd.Parameters.AddWithValue("@CONTACTID", contactId); else cmd.Parameters.AddWithValue("@CONTACTID", DBNull.Value);
                    if (description != null) cmd.Parameters.AddWithValue("@COMMENT", description); else cmd.Parameters.AddWithValue("@COMMENT", DBNull.Value);
                }

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
            finally
            {
                con.Close();
            }
        }

        #endregion

        #region Logging

        /// <summary>
        /// Receives every log message. When nothing is subscribed, Log drops the text.
        /// </summary>
        public event EventHandler<String> Trace;

        void Log(String strText)
        {
            if (Trace != null)
                Trace(this, strText);
        }

        #endregion
    }
}
