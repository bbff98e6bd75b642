using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace ZalriRex.Data
{
    /// <summary>
    /// Global Data Layer for data and structure management
    /// </summary>
    public class DataManager
    {
        private const string LogCategory = "DataManager";

        private static IMonitoring m_Monitoring = null;
        private DBConnectionProperties m_ConnectionProperties = null;
        private int m_CommandTimeOut = 60;
        private int m_StructureUpdateCommandTimeout = 60;
        private string m_TableName = null;
        private bool m_AlwaysCheckIdxPk = false;
        private int m_DatabaseCreationTimeout = 5;
        private bool m_ErrorHasOccured = false;
        private Table m_Table = null;
        private Type m_Type = null;

        public DataManager(DatabasePurpose purpose, IDbManagementAddon dbManagementAddon, DBConnectionProperties connection, Type type, string TableName)
            : this(purpose, dbManagementAddon, connection, type, TableName, 60)
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connection">Connection Properties</param>
        /// <param name="type">Type to manage</param>
        /// <param name="TableName">Name of the table to manage</param>
        /// <param name="commandTimeout">Command timeout</param>
        public DataManager(DatabasePurpose purpose, IDbManagementAddon dbManagementAddon, DBConnectionProperties connection, Type type, string TableName, int commandTimeout)
        {
            DbManagementAddon = dbManagementAddon;
            DbPuprose = purpose;
            ConnectionProperties = connection;
            m_Type = type;
            m_TableName = TableName;
            m_StructureUpdateCommandTimeout = commandTimeout;

            DeriveTable();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connection">Connection Properties</param>
        /// <param name="type">Type to manage</param>
        /// <param name="commandTimeout">Command timeout</param>
        public DataManager(DatabasePurpose purpose, IDbManagementAddon dbManagementAddon, DBConnectionProperties connection, Type type, int commandTimeout)
            : this(purpose, dbManagementAddon, connection, type, null, commandTimeout)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connection">Connection Properties</param>
        /// <param name="type">Type to manage</param>
        public DataManager(DatabasePurpose purpose, IDbManagementAddon dbManagementAddon, DBConnectionProperties connection, Type type)
            : this(purpose, dbManagementAddon, connection, type, null, 60)
        {
        }

        /// <summary>
        /// Get or set the instance connection properties
        /// </summary>
        public DBConnectionProperties ConnectionProperties
        {
            get { return m_ConnectionProperties; }
            set { m_ConnectionProperties = value; }
        }


        /// <summary>
        /// Get or set the instance command timeout for structure update operations
        /// </summary>
        public int StructureUpdateCommandTimeout
        {
            get { return m_StructureUpdateCommandTimeout; }
            set { m_StructureUpdateCommandTimeout = value; }
        }

        /// <summary>
        /// Get or set the delay in seconds between the database creation and the initialization of the stuffs into it
        /// </summary>
        public int DatabaseCreationDelay
        {
            get { return m_DatabaseCreationTimeout; }
            set { m_DatabaseCreationTimeout = value; }
        }

        /// <summary>
        /// Get the instance command timeout
        /// </summary>
        public int CommandTimeout
        {
            get { return m_CommandTimeOut; }
            set { m_CommandTimeOut = value; }
        }

        /// <summary>
        /// Get the list of managed properties (name of fields attached to the type)
        /// </summary>
        public string[] Properties
        {
            get
            {
                try
                {
                    return m_Table.Properties;
                }
                catch { }

                return null;
            }
        }

        /// <summary>
        /// Get true if an error has been generated the last time an operation has been done
        /// </summary>
        public bool ErrorHasOccured
        {
            get { return m_ErrorHasOccured; }
        }

        /// <summary>
        /// Get Or Set Extension to database mangement (newids....)
        /// </summary>
        public IDbManagementAddon DbManagementAddon { get; set; }

        public DatabasePurpose DbPuprose { get; set; }

        public static IMonitoring Monitoring
        {
            get
            {
                if (m_Monitoring == null)
                {
                    // The monitoring instance is taken from the AppDomain slot "Monitoring" first.
                    // Only when nothing is there is a TraceMonitoring from CrAppServer created by
                    // reflection, and that one logs at ErrorWarningDevData.
                    m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
                }

                if (m_Monitoring == null)
                {
                    m_Monitoring = Activator.CreateInstance(Type.GetType("ZalriRex.ApplicationServer.Diagnostics.TraceMonitoring, CrAppServer")) as IMonitoring;
                    m_Monitoring.LogLevel = MonitoringLevel.ErrorWarningDevData;
                }

                return m_Monitoring;
            }
            set { m_Monitoring = value; }
        }

        /// <summary>
        /// Single quotes are doubled so that the value can sit inside a T-SQL string literal.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Closing brackets are doubled so that the value can sit inside a [bracketed] T-SQL
        /// identifier.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value == null ? null : value.Replace("]", "]]");
        }

        /// <summary>
        /// Check structure and update properties
        /// </summary>
        /// <param name="table"></param>
        private void CheckStructure(SqlConnection connection, Table table)
        {
            // The table is marked invalid before the checks, so it only becomes valid if the
            // schema reading below confirms it.
            table.Valid = false;

            try
            {
                SqlCommand cmd;
                object k = null;

                cmd = connection.CreateCommand();
                cmd.CommandTimeout = m_StructureUpdateCommandTimeout;
                // The 'key' and 'version' extended properties are read in separate try blocks, so
                // a failure reading one does not stop the other or the column check.
                cmd.CommandText = "SELECT value FROM fn_listextendedproperty('key','user','dbo','table',@tablename,NULL,NULL)";
                cmd.Parameters.AddWithValue("@tablename", table.Name);
                k = cmd.ExecuteScalar();

                if (k != null)
                    table.Key = k.ToString();
            }

            catch (Exception e)
            {
                Monitoring.Log(e, LogCategory, MonitoringLevel.Error);
            }


            try
            {
                SqlCommand cmd;
                object v = null;

                cmd = connection.CreateCommand();
                cmd.CommandTimeout = m_StructureUpdateCommandTimeout;
                cmd.CommandText = "SELECT value FROM fn_listextendedproperty('version','user','dbo','table',@tablename,NULL,NULL)";
                cmd.Parameters.AddWithValue("@tablename", table.Name);
                v = cmd.ExecuteScalar();

                if (v != null)
                    table.Version = v.ToString();
            }

            catch (Exception e)
            {
                Monitoring.Log(e, LogCategory, MonitoringLevel.Error);
            }

            // Read schema
            DataTable t = connection.GetSchema("Columns", new string[] { null, null, table.Name, null });
            // No rows from GetSchema means the table does not exist. table.Exists is only ever set
            // to true here, never reset to false.
            if (t.Rows.Count > 0)
            {
                table.Exists = true;

                foreach (DataRow row in t.Rows)
                {
                    foreach (DataColumn col in t.Columns)
                    {
                        // COLUMN_NAME must be visited before the attribute columns in each row.
                        // That relies on the order of the schema columns, which puts the name
                        // first.
                        if (col.ColumnName.Equals("COLUMN_NAME"))
                        {
                            table.CheckField(row[col].ToString());
                            continue;
                        }
                        // When the column is not one the type maps, CurrentField is negative and
                        // the rest of that row's attributes are skipped.
                        if (table.CurrentField < 0)
                            continue;

                        if (col.ColumnName.Equals("COLUMN_DEFAULT"))
                        {
                            table.CheckDefault(row[col].ToString());
                            continue;
                        }

                        if (col.ColumnName.Equals("IS_NULLABLE"))
                        {
                            table.CheckNullable(row[col].ToString());
                            continue;
                        }

                        if (col.ColumnName.Equals("DATA_TYPE"))
                        {
                            table.CheckDataType(row[col].ToString());
                            continue;
                        }

                        if (col.ColumnName.Equals("CHARACTER_MAXIMUM_LENGTH"))
                        {
                            table.CheckLength(row[col].ToString());
                            continue;
                        }
                    }
                }
            }

            // Ouput check message
            Monitoring.Log(table.ValidityMessage, LogCategory, MonitoringLevel.Data);
        }

        /// <summary>
        /// Update structure
        /// </summary>
        /// <param name="table"></param>
        private void Update(Table table, bool alwaysCheckIdxPk)
        {
            if (!table.DefinitionValid)
            {
                Monitoring.Log("Table is not correctly defined: check attributes...", LogCategory, MonitoringLevel.Warning);
                return;
            }

            // Get information from database
            SqlConnection connection = m_ConnectionProperties.CreateDesignConnectionNoInitialCatalog(null);
            connection.InfoMessage += new SqlInfoMessageEventHandler(connection_InfoMessage);

            try
            {
                try
                {
                    connection.MonitorConnection();

                    connection.Open();
                    SqlCommand cmd = connection.CreateCommand();

                    // Creating the database and changing to it only happen when a design initial
                    // catalog is configured. Otherwise the connection stays on the server's
                    // default database.
                    if (m_ConnectionProperties.GetDesignInitialCatalog(null) != null)
                    {
                        cmd.CommandText = "select * from master..sysdatabases where name = @dbname";
                        cmd.Parameters.AddWithValue("@dbname", m_ConnectionProperties.GetInitialCatalog(null));
                        object n = cmd.ExecuteScalar();
                        // A null result means no row in sysdatabases, so the database is created
                        // first. The same test is used again below, so the addon is notified only
                        // when the database was actually created during this call.
                        if (n == null || n == DBNull.Value)
                        {
                            Monitoring.Log("Database does not exist: ", LogCategory, MonitoringLevel.Data);

                            cmd = connection.CreateCommand();
                            cmd.CommandTimeout = m_StructureUpdateCommandTimeout;
                            cmd.CommandText = "CREATE DATABASE [" + EscapeIdentifier(m_ConnectionProperties.GetInitialCatalog(null)) + "]";
                            cmd.ExecuteNonQuery();

                            Monitoring.Log(string.Format("Database {0} created", m_ConnectionProperties.GetInitialCatalog(null)), LogCategory, MonitoringLevel.Data);
                        }

                        connection.ChangeDatabase(m_ConnectionProperties.GetInitialCatalog(null));

                        // The default roles are created on every run, not only for a new database,
                        // so roles missing from an existing database are added as well.
                        CreateDefaultRoles(connection);

                        if (n == null || n == DBNull.Value)
                        {
                            if (DbManagementAddon != null)
                            {
                                DbManagementAddon.DatabaseCreated(connection, DbPuprose);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure while creating or selecting the database is only logged. The
                    // structure check and corrections below still run on whatever database the
                    // connection is using.
                    Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                }


                CheckStructure(connection, table);

                // Corrections run when the schema check failed, or on every call when
                // alwaysCheckIdxPk is set. In the second case indexes and the primary key are
                // dropped and rebuilt even on a valid table.
                if (!table.Valid || alwaysCheckIdxPk)
                {
                    // Apply corrections
                    string[] ss = table.UpdateCommands;
                    SqlCommand cmd = connection.CreateCommand();
                    cmd.CommandTimeout = m_StructureUpdateCommandTimeout;
                    string[] indx;

                    // The order matters here. Indexes and the primary key are dropped before the
                    // column corrections, because SQL Server refuses to alter a column that an
                    // index or key depends on. They are then rebuilt after the corrections.
                    if (table.Exists)
                    {
                        // Drop indexes
                        indx = table.DropIndexesCommands;
                        if (indx != null && indx.Length > 0)
                        {
                            Monitoring.Log("Removing indexes...", LogCategory, MonitoringLevel.Data);

                            for (int i = 0; i < indx.Length; i++)
                            {
                                cmd.CommandText = indx[i];

                                try { cmd.ExecuteNonQuery(); } catch (Exception e) { Monitoring.Log(e, LogCategory, MonitoringLevel.Error); }
                            }
                        }

                        // Drop PK
                        cmd.CommandText = "select i.name from sys.indexes i inner join sys.tables t on i.object_id = t.object_id where i.is_primary_key = 1 and t.name = @tablename";
                        cmd.Parameters.AddWithValue("@tablename", table.Name);
                        string pkName = null;

                        try { pkName = (string)cmd.ExecuteScalar(); } catch (Exception e) { Monitoring.Log(e, LogCategory, MonitoringLevel.Error); }
                        // The parameter collection is cleared before the same command object is
                        // reused for the commands that follow. A leftover @tablename would
                        // otherwise be sent along with them.
                        cmd.Parameters.Clear();

                        if (!string.IsNullOrEmpty(pkName))
                        {
                            // The table and key names are inserted here without brackets or
                            // escaping.
                            cmd.CommandText = string.Format("ALTER TABLE {0} DROP CONSTRAINT {1}", table.Name, pkName);

                            Monitoring.Log("Removing primary key...", LogCategory, MonitoringLevel.Data);

                            try { cmd.ExecuteNonQuery(); } catch (Exception e) { Monitoring.Log(e, LogCategory, MonitoringLevel.Error); }
                        }
                    }

                    // Each correction runs in its own try block. One failed statement is logged
                    // and the rest still run, and the final CheckStructure reports whatever state
                    // results.
                    Monitoring.Log("Applying corrections...", LogCategory, MonitoringLevel.Data);

                    if (ss != null)
                    {
                        for (int i = 0; i < ss.Length; i++)
                        {
                            cmd.CommandText = ss[i];

                            try { cmd.ExecuteNonQuery(); } catch (Exception e) { Monitoring.Log(e, LogCategory, MonitoringLevel.Error); }
                        }
                    }

                    // Create indexes
                    indx = table.CreateIndexesCommands;
                    if (indx != null && indx.Length > 0)
                    {
                        Monitoring.Log("Creating indexes...", LogCategory, MonitoringLevel.Data);

                        for (int i = 0; i < indx.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(indx[i]))
                            {
                                cmd.CommandText = indx[i];

                                try { cmd.ExecuteNonQuery(); } catch (Exception e) { Monitoring.Log(e, LogCategory, MonitoringLevel.Error); }
                            }
                        }
                    }

                    // Create Pk
                    cmd.CommandText = table.CreatePkCommand;
                    if (!string.IsNullOrEmpty(cmd.CommandText))
                    {
                        Monitoring.Log("Creating primary key...", LogCategory, MonitoringLevel.Data);

                        try { cmd.ExecuteNonQuery(); } catch (Exception e) { Monitoring.Log(e, LogCategory, MonitoringLevel.Error); }
                    }

                    // Add descriptions
                    indx = table.CreateDescriptionCommands;
                    if (indx != null && indx.Length > 0)
                    {
                        Monitoring.Log("Setting descriptions...", LogCategory, MonitoringLevel.Data);

                        for (int i = 0; i < indx.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(indx[i]))
                            {
                                cmd.CommandText = indx[i];

                                try { cmd.ExecuteNonQuery(); } catch (Exception e) { Monitoring.Log(e, LogCategory, MonitoringLevel.Error); }
                            }
                        }
                    }

                    // Add securities
                    indx = table.HandleSecurityCommands;
                    if (indx != null && indx.Length > 0)
                    {
                        Monitoring.Log("Granting roles...", LogCategory, MonitoringLevel.Data);

                        for (int i = 0; i < indx.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(indx[i]))
                            {
                                cmd.CommandText = indx[i];

                                try { cmd.ExecuteNonQuery(); } catch (Exception e) { Monitoring.Log(e, LogCategory, MonitoringLevel.Error); }
                            }
                        }
                    }

                    Monitoring.Log("Verifying...", LogCategory, MonitoringLevel.Data);

                    // The structure is checked again so that table.Valid and the logged validity
                    // message reflect the database after the corrections.
                    CheckStructure(connection, table);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e, LogCategory, MonitoringLevel.Error);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Log information messages when exists
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            Monitoring.Log("info: " + e.ToString(), LogCategory, MonitoringLevel.Data);
        }

        /// <summary>
        /// Create Table from type
        /// </summary>
        private void DeriveTable()
        {
            // Get informations from managed type
            bool clusteredPk = false;
            SortedList<string, List<IndexPkField>> sl_IndexPkFields = new SortedList<string, List<IndexPkField>>();
            string rootIndex = null;
            List<Tuple<string, string>> Securities = new List<Tuple<string, string>>();

            foreach (DBSerializableAttribute s in m_Type.GetCustomAttributes(typeof(DBSerializableAttribute), true))
            {
                clusteredPk = s.ClusteredPrimaryKey;
                m_AlwaysCheckIdxPk = s.AlwaysCheckIndexesAndPrimaryKey;

                // A table name passed to the constructor wins. Otherwise the attribute's TableName
                // is used, and when that is null the type name is used.
                if (string.IsNullOrEmpty(m_TableName))
                {
                    if (s.TableName == null)
                        m_TableName = m_Type.Name;
                    else
                        m_TableName = s.TableName;
                }

                m_Table = new Table(m_TableName, s.Description, s.Version);

                // The default permissions give select to each role in DbRole.BelnoliaRoles and
                // every permission in DbPermission.admin to BelnoliaAdminRole. DBSecurityAttribute
                // entries below can then change this list.
                foreach (DbRole item in EnumExtension.ToEnumerable(DbRole.BelnoliaRoles))
                {
                    Securities.Add(new Tuple<string, string>(item.ToString(), DbPermission.select.ToString()));
                }

                foreach (DbPermission permission in EnumExtension.ToEnumerable(DbPermission.admin))
                {
                    Securities.Add(new Tuple<string, string>(DbRole.BelnoliaAdminRole.ToString(), permission.ToString()));
                }

                break;
            }

            foreach (DBIndexAttribute a in m_Type.GetCustomAttributes(typeof(DBIndexAttribute), true))
            {
                // Each index must be declared on the type before DBIndexFieldAttribute can refer
                // to it. Field attributes that name an undeclared index are ignored, and a
                // duplicate index name throws.
                sl_IndexPkFields.Add(a.Name, new List<IndexPkField>());

                if (a.Clustered)
                    rootIndex = a.Name;
            }

            // Add securities to the global table/type
            foreach (DBSecurityAttribute s in m_Type.GetCustomAttributes(typeof(DBSecurityAttribute), true))
            {
                // Roles == None clears all default and earlier permissions. Permissions == None
                // removes every entry for the listed roles. Any other value adds entries.
                if (s.Roles == DbRole.None)
                    Securities.Clear();

                foreach (DbRole role in EnumExtension.ToEnumerable(s.Roles))
                {
                    if (s.Permissions == DbPermission.None)
                    {
                        for (int i = 0; i < Securities.Count; i++)
                        {
                            if (Securities[i].Item1 == role.ToString())
                            {
                                Securities.RemoveAt(i);
                                // The index is stepped back after RemoveAt so that the element
                                // which moved into slot i is still checked.
                                i--;
                            }
                        }
                    }
                    else
                    {
                        foreach (DbPermission permission in EnumExtension.ToEnumerable(s.Permissions))
                            Securities.Add(new Tuple<string, string>(role.ToString(), permission.ToString()));

                        if (!string.IsNullOrEmpty(s.ExplicitPermission))
                            Securities.Add(new Tuple<string, string>(role.ToString(), s.ExplicitPermission));
                    }
                }

                if (!string.IsNullOrEmpty(s.ExplictRoleName))
                {
                    foreach (DbPermission permission in EnumExtension.ToEnumerable(s.Permissions))
                        Securities.Add(new Tuple<string, string>(s.ExplictRoleName, permission.ToString()));

                    if (!string.IsNullOrEmpty(s.ExplicitPermission))
                        Securities.Add(new Tuple<string, string>(s.ExplictRoleName, s.ExplicitPermission));
                }
            }

            // Add fields to the table
            if (m_Table != null)
            {
                List<IndexPkField> l_IndexPkFields = new List<IndexPkField>();
                IdentityField idField = null;

                List<int> fieldLen = new List<int>();
                List<bool> fieldShrik = new List<bool>();
                List<string> fieldNames = new List<string>();

                foreach (PropertyInfo p in m_Type.GetProperties())
                {
                    DBSerializableFieldAttribute s = null;

                    foreach (Attribute a in System.Attribute.GetCustomAttributes(p))
                    {
                        if (a.GetType() == typeof(DBSerializableFieldAttribute))
                        {
                            s = a as DBSerializableFieldAttribute;

                            // Variant means no explicit SQL type was given, so one is inferred
                            // from the property type. float maps to Real and double to Float.
                            // Nullable wrappers also force the column to be nullable.
                            if (s.FieldType == SqlDbType.Variant)
                            {
                                if (p.PropertyType == typeof(string))
                                    s.FieldType = SqlDbType.NVarChar;

                                else if (p.PropertyType == typeof(int) ||
                                    p.PropertyType == typeof(uint) ||
                                    p.PropertyType == typeof(short) ||
                                    p.PropertyType == typeof(ushort))
                                    s.FieldType = SqlDbType.Int;
                                else if (p.PropertyType == typeof(float))
                                    s.FieldType = SqlDbType.Real;
                                else if (p.PropertyType == typeof(double))
                                    s.FieldType = SqlDbType.Float;
                                else if (p.PropertyType == typeof(long) ||
                                    p.PropertyType == typeof(ulong))
                                    s.FieldType = SqlDbType.BigInt;
                                else if (p.PropertyType == typeof(DateTime))
                                    s.FieldType = SqlDbType.DateTime;
                                else if (p.PropertyType == typeof(bool))
                                    s.FieldType = SqlDbType.Bit;

                                else if (p.PropertyType == typeof(int?) ||
                                    p.PropertyType == typeof(uint?) ||
                                    p.PropertyType == typeof(short?) ||
                                    p.PropertyType == typeof(ushort?))
                                {
                                    s.FieldType = SqlDbType.Int;
                                    s.Nullable = true;
                                }
                                else if (p.PropertyType == typeof(float?) ||
                                    p.PropertyType == typeof(double?))
                                {
                                    s.FieldType = p.PropertyType == typeof(float?) ? SqlDbType.Real : SqlDbType.Float;
                                    s.Nullable = true;
                                }
                                else if (p.PropertyType == typeof(long?) ||
                                    p.PropertyType == typeof(ulong?))
                                {
                                    s.FieldType = SqlDbType.BigInt;
                                    s.Nullable = true;
                                }
                                else if (p.PropertyType == typeof(DateTime?))
                                {
                                    s.FieldType = SqlDbType.DateTime;
                                    s.Nullable = true;
                                }
                                else if (p.PropertyType == typeof(bool?))
                                {
                                    s.FieldType = SqlDbType.Bit;
                                    s.Nullable = true;
                                }
                                else if (p.PropertyType == typeof(XmlDocument))
                                    s.FieldType = SqlDbType.Xml;
                                else
                                {
                                    Monitoring.Log(string.Format("Could not serialize type because no attribute specify the serialization type of {0} and reflected type is not convertible", p.Name), LogCategory, MonitoringLevel.Error);
                                    // One property of a type that cannot be inferred aborts the
                                    // whole derivation. Fields added so far stay, but no primary
                                    // key, indexes, identity or permissions are set.
                                    return;
                                }
                            }

                            if (string.IsNullOrEmpty(s.Name))
                            {
                                s.Name = p.Name;
                            }

                            // A length is passed only for character and varbinary types. Every
                            // other type gets -10 as its length and no collation.
                            if (s.FieldType == SqlDbType.Char || s.FieldType == SqlDbType.VarChar ||
                                s.FieldType == SqlDbType.NVarChar || s.FieldType == SqlDbType.NChar ||
                                s.FieldType == SqlDbType.VarBinary)

                                m_Table.AddField(p, s.Name, s.FieldType, s.Length, s.DoNotShrink, s.Nullable, s.Description, s.Collate, s.Default, s.ComputedExpression, s.Persisted, s.PostUpdate);

                            else
                                m_Table.AddField(p, s.Name, s.FieldType, -10, false, s.Nullable, s.Description, null, s.Default, s.ComputedExpression, s.Persisted, s.PostUpdate);
                        }

                        if (a.GetType() == typeof(DBPrimaryKeyFieldAttribute))
                        {
                            DBPrimaryKeyFieldAttribute pk = a as DBPrimaryKeyFieldAttribute;

                            l_IndexPkFields.Add(new IndexPkField(pk.Ordinal, pk.Ascending));
                        }

                        if (a.GetType() == typeof(DBIdentityFieldAttribute))
                        {
                            DBIdentityFieldAttribute ii = a as DBIdentityFieldAttribute;

                            idField = new IdentityField(null, ii.Seed, ii.Increment);
                        }

                        if (a.GetType() == typeof(DBIndexFieldAttribute))
                        {
                            DBIndexFieldAttribute ifa = a as DBIndexFieldAttribute;

                            if (!string.IsNullOrEmpty(ifa.IndexName))
                            {
                                List<IndexPkField> ifl = null;

                                sl_IndexPkFields.TryGetValue(ifa.IndexName, out ifl);

                                if (ifl != null)
                                {
                                    ifl.Add(new IndexPkField(ifa.Ordinal, ifa.Ascending));
                                }
                            }
                        }
                    }

                    // Key, index and identity attributes are created with no field name. The name
                    // is filled in here, after all attributes of the property have been read,
                    // using the column name from that property's DBSerializableFieldAttribute.
                    if (idField != null && idField.Field == null)
                        idField.Field = s.Name;

                    if (l_IndexPkFields.Count > 0 && l_IndexPkFields[l_IndexPkFields.Count - 1].Field == null)
                        l_IndexPkFields[l_IndexPkFields.Count - 1].Field = s.Name;

                    foreach (List<IndexPkField> l in sl_IndexPkFields.Values)
                    {
                        foreach (IndexPkField idxpk in l)
                        {
                            if (idxpk.Field == null)
                                idxpk.Field = s.Name;
                        }
                    }
                }

                // Add Pk
                string[] fields = new string[l_IndexPkFields.Count];
                bool[] ascends = new bool[fields.Length];

                // An ordinal below zero keeps declaration order. Otherwise the ordinal is the slot
                // in the key, so ordinals 1 and 0 on properties A and B give the key (B, A). An
                // ordinal at or past the field count throws.
                for (int i = 0; i < l_IndexPkFields.Count; i++)
                {
                    if (l_IndexPkFields[i].Ordinal < 0)
                    {
                        fields[i] = l_IndexPkFields[i].Field;
                        ascends[i] = l_IndexPkFields[i].Ascending;
                    }
                    else
                    {
                        fields[l_IndexPkFields[i].Ordinal] = l_IndexPkFields[i].Field;
                        ascends[l_IndexPkFields[i].Ordinal] = l_IndexPkFields[i].Ascending;
                    }
                }

                if (fields.Length > 0)
                    m_Table.AddPrimaryKey(fields, ascends, clusteredPk);

                // Add indexes
                for (int j = 0; j < sl_IndexPkFields.Count; j++)
                {
                    string indexName = sl_IndexPkFields.Keys[j];
                    List<IndexPkField> l_PkFields = sl_IndexPkFields.Values[j];

                    fields = new string[l_PkFields.Count];
                    ascends = new bool[fields.Length];

                    for (int i = 0; i < l_PkFields.Count; i++)
                    {

                        IndexPkField pkOrdinal = l_PkFields[i];

                        if (pkOrdinal.Ordinal < 0)
                        {
                            fields[i] = pkOrdinal.Field;
                            ascends[i] = pkOrdinal.Ascending;
                        }
                        else
                        {
                            fields[pkOrdinal.Ordinal] = pkOrdinal.Field;
                            ascends[pkOrdinal.Ordinal] = pkOrdinal.Ascending;
                        }
                    }

                    // Indexes are built in key order of the sorted list, so they come
                    // alphabetically by name. Only the index named by a clustered DBIndexAttribute
                    // is made clustered, and if several are clustered the last one read wins.
                    m_Table.AddIndex(indexName, fields, ascends, indexName.Equals(rootIndex));
                }

                // Set identity
                if (idField != null)
                    m_Table.SetIdentity(idField.Field, idField.Seed, idField.Increment);

                // Set securities
                if (Securities != null)
                    foreach (Tuple<string, string> security in Securities)
                        m_Table.AddSecurity(security.Item1, security.Item2);
            }
        }

        /// <summary>
        /// Update managed table in database if required
        /// </summary>
        public void VerifyAndUpdateStructure()
        {
            Update(m_Table, m_AlwaysCheckIdxPk);
        }


        /// <summary>
        /// Update managed table in database if required
        /// </summary>
        public void ForceUpdateStructure()
        {
            Update(m_Table, true);
        }

        /// <summary>
        /// Creates or alters an SQL Object in the database using the supplied code
        /// </summary>
        /// <param name="objectType">Type of object (e.g. table, sp etc)</param>
        /// <param name="objectName">Name of object</param>
        /// <param name="code">Code to run</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public int CreateOrAlter(SqlObjectType objectType, string objectName, string code, DbRole roles, DbPermission permissions)
        {
            // Check if exists
            string command = null;
            // The object is looked up with OBJECT_ID under the type's short name. Any result that
            // is not null means it exists and is altered. A failed lookup also returns null, and
            // then CREATE is attempted.
            object scalarResult = ExecuteScalar(string.Format("SELECT OBJECT_ID ('{0}', '{1}');", EscapeLiteral(objectName), objectType.ShortName));
            if (scalarResult != null && scalarResult != DBNull.Value)
                command = "ALTER";
            else
                command = "CREATE";

            // Execute required command
            int res = ExecuteCommand(string.Format("{0} {1} [dbo].[{2}] {3}", command, objectType.GlobalName, EscapeIdentifier(objectName), code));
            
            // Permissions are granted whatever the result of the CREATE or ALTER, even when it
            // returned -2.
            GrantPermissions(objectName, roles, permissions);

            return res;
        }

        /// <summary>
        /// Executes provided command (typically DML)
        /// </summary>
        /// <param name="commandText">SQL_Command</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public int ExecuteCommand(string commandText)
        {
            SqlConnection connection = null;
            // -1 is kept only when the command returns it. Any exception is logged and turned into
            // -2.
            int cmdResult = -1;

            try
            {
                connection = new SqlConnection();
                connection.ConnectionString = m_ConnectionProperties.GetDesignConnectionStringNoInitialCatalog(null);

                connection.MonitorConnection();

                connection.Open();

                // Unlike the other helpers, this one also skips the database change when the
                // catalog name is empty.
                if (!string.IsNullOrEmpty(m_ConnectionProperties.GetDesignInitialCatalog(null)))
                    connection.ChangeDatabase(m_ConnectionProperties.GetDesignInitialCatalog(null));

                cmdResult = ExecuteCommand(connection, commandText, m_CommandTimeOut);
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                cmdResult = -2; // error
            }
            finally
            {
                // The close is guarded because connection is null when the constructor throws, and
                // closing must not hide the result.
                try { connection.Close(); }
                catch { }
            }

            return cmdResult;
        }

        /// <summary>
        /// Grants the supplied permission and role to the database object
        /// </summary>
        /// <param name="objectName">Name of database object</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        public void GrantPermissions(string objectName, DbRole roles, DbPermission permissions)
        {
            SqlConnection connection = null;

            try
            {
                connection = new SqlConnection();
                connection.ConnectionString = m_ConnectionProperties.GetDesignConnectionStringNoInitialCatalog(null);

                connection.MonitorConnection();

                connection.Open();

                if (m_ConnectionProperties.GetDesignInitialCatalog(null) != null)
                    connection.ChangeDatabase(m_ConnectionProperties.GetDesignInitialCatalog(null));

                GrantPermissions(connection, objectName, roles, permissions, m_CommandTimeOut);
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
                try { connection.Close(); }
                catch { }
            }
        }

        /// <summary>
        /// Executes command that returns a scalar value
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public object ExecuteScalar(string commandText)
        {
            SqlConnection connection = null;
            object result = null;

            try
            {
                connection = new SqlConnection();
                connection.ConnectionString = m_ConnectionProperties.GetDesignConnectionStringNoInitialCatalog(null);

                connection.MonitorConnection();

                connection.Open();

                if (m_ConnectionProperties.GetDesignInitialCatalog(null) != null)
                    connection.ChangeDatabase(m_ConnectionProperties.GetDesignInitialCatalog(null));

                result = ExecuteScalar(connection, commandText, m_CommandTimeOut);
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
                try { connection.Close(); }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Grants Execute permission on the specified object
        /// </summary>
        /// <param name="objectName">Name of object to grant execute on</param>
        /// <param name="roles">Roles to grant permissions to</param>
        public void GrantExecute(string objectName, DbRole roles)
        {
            GrantPermissions(objectName, roles, DbPermission.execute);
        }


        // STATIC UTILITIES

        /// <summary>
        /// Create the default ZalriRex Roles
        /// </summary>
        /// <param name="connection">A valid SqlConnection that is ready to execute verification commands </param>
        /// <returns>true if a role has been created, otherwise false</returns>
        public static bool CreateDefaultRoles(SqlConnection connection)
        {
            bool re = false;

            using (SqlCommand cmd = connection.CreateCommand())
            {
                try
                {
                    foreach (DbRole item in EnumExtension.ToEnumerable(DbRole.BelnoliaRoles))
                    {
                        try
                        {
                            // Role names come from the DbRole enum, not from input. Each role has
                            // its own try block, so one failure does not stop the rest from being
                            // created.
                            cmd.CommandText = string.Format("select name from sys.database_principals where type = 'R' and name = '{0}'", item.ToString());

                            object v = null;

                            v = cmd.ExecuteScalar();

                            // Check if role exists
                            if (v == null || v == DBNull.Value)
                            {
                                cmd.CommandText = string.Format("CREATE ROLE [{0}]", item.ToString());

                                cmd.ExecuteNonQuery();

                                re = true;

                            }
                        }
                        catch (Exception e)
                        {
                            Monitoring.Log(e.ToString(), "ServerLink");
                        }

                    }

                    // Add needed permissions
                    try
                    {
                        // The admin role is given CREATE FUNCTION and ALTER on the dbo schema on
                        // every call. Repeating a GRANT that already exists is harmless.
                        cmd.CommandText = "GRANT CREATE FUNCTION TO BelnoliaAdminRole";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "GRANT ALTER ON schema::dbo TO BelnoliaAdminRole";
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        Monitoring.Log(e.ToString(), "ServerLink");
                    }

                }
                catch (Exception e)
                {
                    Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                }
                finally
                {
                }
            }
            return re;
        }

        // STATIC UTILITIES

        /// <summary>
        /// Creates or alters an SQL Object in the database using the supplied code
        /// </summary>
        /// <param name="connection">A valid SqlConnection that is ready to execute the 'CreateOrAlter' command </param>
        /// <param name="objectType">Type of object (e.g. table, sp etc)</param>
        /// <param name="objectName">Name of object</param>
        /// <param name="code">Code to run</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <param name="timeout">The wait time (in seconds) before terminating the attempt to execute a command and generating an error</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int CreateOrAlter(SqlConnection connection, SqlObjectType objectType, string objectName, string code, DbRole roles, DbPermission permissions, int timeout)
        {
            // Check if exists
            string command = null;
            object scalarResult = ExecuteScalar(connection, string.Format("SELECT OBJECT_ID ('{0}', '{1}');", EscapeLiteral(objectName), objectType.ShortName), timeout);
            if (scalarResult != null && scalarResult != DBNull.Value)
                command = "ALTER";
            else
                command = "CREATE";

            // Execute required command
            int res = ExecuteCommand(connection, string.Format("{0} {1} [dbo].[{2}] {3}", command, objectType.GlobalName, EscapeIdentifier(objectName), code), timeout);
            GrantPermissions(connection, objectName, roles, permissions, timeout);

            return res;
        }


        /// <summary>
        /// Creates or alters an SQL Object in the database using the supplied code
        /// </summary>
        /// <param name="objectType">Type of object (e.g. table, sp etc)</param>
        /// <param name="objectName">Name of object</param>
        /// <param name="code">Code to run</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <param name="timeout">The wait time (in seconds) before terminating the attempt to execute a command and generating an error</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int CreateOrAlter(TransactedConnection transactedConnection, SqlObjectType objectType, string objectName, string code, DbRole roles, DbPermission permissions, int timeout)
        {
            // Check if exists
            string command = null;
            object scalarResult = ExecuteScalar(transactedConnection, string.Format("SELECT OBJECT_ID ('{0}', '{1}');", EscapeLiteral(objectName), objectType.ShortName), timeout);
            if (scalarResult != null && scalarResult != DBNull.Value)
                command = "ALTER";
            else
                command = "CREATE";

            // Execute required command
            int res = ExecuteCommand(transactedConnection, string.Format("{0} {1} [dbo].[{2}] {3}", command, objectType.GlobalName, EscapeIdentifier(objectName), code), timeout);
            GrantPermissions(transactedConnection, objectName, roles, permissions, timeout);

            return res;
        }

        /// <summary>
        /// Creates or alters an SQL Object in the database using the supplied code
        /// </summary>
        /// <param name="connection">A valid SqlConnection that is ready to execute the 'CreateOrAlter' command </param>
        /// <param name="objectType">Type of object (e.g. table, sp etc)</param>
        /// <param name="objectName">Name of object</param>
        /// <param name="code">Code to run</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int CreateOrAlter(SqlConnection connection, SqlObjectType objectType, string objectName, string code, DbRole roles, DbPermission permissions)
        {
            return CreateOrAlter(connection, objectType, objectName, code, roles, permissions, 30); // timeout-default is 30sec
        }

        /// <summary>
        /// Creates or alters an SQL Object in the database using the supplied code
        /// </summary>
        /// <param name="objectType">Type of object (e.g. table, sp etc)</param>
        /// <param name="objectName">Name of object</param>
        /// <param name="code">Code to run</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int CreateOrAlter(TransactedConnection transactedConnection, SqlObjectType objectType, string objectName, string code, DbRole roles, DbPermission permissions)
        {
            return CreateOrAlter(transactedConnection, objectType, objectName, code, roles, permissions, 30); // timeout-default is 30sec
        }

        /// <summary>
        /// Creates an SQL Object in the database using the supplied code, if it does not exist
        /// </summary>
        /// <param name="objectType">Type of object (e.g. table, sp etc)</param>
        /// <param name="objectName">Name of object</param>
        /// <param name="code">Code to run</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <param name="timeout">The wait time (in seconds) before terminating the attempt to execute a command and generating an error</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int CreateIfNotExists(TransactedConnection transactedConnection, SqlObjectType objectType, string objectName, string code, DbRole roles, DbPermission permissions, int timeout)
        {
            // Check if exists
            object scalarResult = ExecuteScalar(transactedConnection, string.Format("SELECT OBJECT_ID ('{0}', '{1}');", EscapeLiteral(objectName), objectType.ShortName), timeout);
            // -1 means the object already existed. Nothing is run and no permissions are granted.
            if (scalarResult != null && scalarResult != DBNull.Value)
                return -1; // Already exists, so just leave this function and return -1

            // Execute required command
            int res = ExecuteCommand(transactedConnection, string.Format("{0} {1} [dbo].[{2}] {3}", "CREATE", objectType.GlobalName, EscapeIdentifier(objectName), code), timeout);
            GrantPermissions(transactedConnection, objectName, roles, permissions, timeout);

            return res;
        }

        /// <summary>
        /// Creates an SQL Object in the database using the supplied code, if it does not exist
        /// </summary>
        /// <param name="objectType">Type of object (e.g. table, sp etc)</param>
        /// <param name="objectName">Name of object</param>
        /// <param name="code">Code to run</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int CreateIfNotExists(TransactedConnection transactedConnection, SqlObjectType objectType, string objectName, string code, DbRole roles, DbPermission permissions)
        {
            return CreateIfNotExists(transactedConnection, objectType, objectName, code, roles, permissions, 30); // timeout-default is 30sec
        }

        /// <summary>
        /// Executes provided command (typically DML) using the supplied non-null and open transacted Sqlconnection
        /// </summary>
        /// <param name="transactedConnection">A valid SqlConnection that is ready to execute the command</param>
        /// <param name="commandText">The command to run</param>
        /// <param name="timeout">The wait time (in seconds) before terminating the attempt to execute a command and generating an error</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int ExecuteCommand(TransactedConnection transactedConnection, string commandText, int timeout)
        {
            int cmdResult = -1;

            try
            {
                using (SqlCommand cmd = transactedConnection.CreateCommand())
                {
                    cmd.CommandTimeout = timeout;
                    cmd.CommandText = commandText;
                    cmdResult = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                cmdResult = -2; // error
            }
            finally
            {
            }

            return cmdResult;
        }

        /// <summary>
        /// Executes provided command (typically DML) using the supplied non-null and open Sqlconnection
        /// </summary>
        /// <param name="connection">a non-null and open Sqlconnection</param>
        /// <param name="commandText">The command text to execute</param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int ExecuteCommand(SqlConnection connection, string commandText, int timeout)
        {
            int cmdResult = -1;

            try
            {
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandTimeout = timeout;
                    cmd.CommandText = commandText;
                    cmdResult = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                cmdResult = -2; // error
            }
            finally
            {
            }

            return cmdResult;
        }

        /// <summary>
        /// Grants the supplied permission and role to the database object using the supplied connection
        /// </summary>
        /// <param name="connection">Connection string</param>
        /// <param name="objectName">Name of database object</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <param name="timeout">The wait time (in seconds) before terminating the attempt to execute a command and generating an error</param>
        public static void GrantPermissions(SqlConnection connection, string objectName, DbRole roles, DbPermission permissions, int timeout)
        {
            try
            {
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandTimeout = timeout;
                    // One GRANT is sent for each role and permission flag pair. The first failure
                    // ends the whole loop and later grants are skipped.
                    foreach (DbRole role in EnumExtension.ToEnumerable(roles))
                    {
                        foreach (DbPermission perm in EnumExtension.ToEnumerable(permissions))
                        {
                            cmd.CommandText = string.Format("GRANT {2} ON [dbo].[{0}] TO [{1}]", EscapeIdentifier(objectName), role.ToString(), perm.ToString());
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Grants the supplied permission and role to the database object using the transacted connection
        /// </summary>
        /// <param name="transactedConnection">Transacted connection</param>
        /// <param name="objectName">Name of database object</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        /// <param name="timeout">The wait time (in seconds) before terminating the attempt to execute a command and generating an error</param>
        public static void GrantPermissions(TransactedConnection transactedConnection, string objectName, DbRole roles, DbPermission permissions, int timeout)
        {
            try
            {
                using (SqlCommand cmd = transactedConnection.CreateCommand())
                {
                    cmd.CommandTimeout = timeout;
                    foreach (DbRole role in EnumExtension.ToEnumerable(roles))
                    {
                        foreach (DbPermission perm in EnumExtension.ToEnumerable(permissions))
                        {
                            cmd.CommandText = string.Format("GRANT {2} ON [dbo].[{0}] TO [{1}]", EscapeIdentifier(objectName), role.ToString(), perm.ToString());
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Grants the supplied permission and role to the database object using the supplied connection
        /// </summary>
        /// <param name="connection">Connection string</param>
        /// <param name="objectName">Name of database object</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        public static void GrantPermissions(SqlConnection connection, string objectName, DbRole roles, DbPermission permissions)
        {
            GrantPermissions(connection, objectName, roles, permissions, 30); // timeout-default is 30sec
        }

        /// <summary>
        /// Grants the supplied permission and role to the database object using the transacted connection
        /// </summary>
        /// <param name="connection">Connection string</param>
        /// <param name="objectName">Name of database object</param>
        /// <param name="roles">Database role</param>
        /// <param name="permissions">Database permissions</param>
        public static void GrantPermissions(TransactedConnection transactedConnection, string objectName, DbRole roles, DbPermission permissions)
        {
            GrantPermissions(transactedConnection, objectName, roles, permissions, 30); // timeout-default is 30sec
        }

        /// <summary>
        /// Executes command that returns a scalar value
        /// </summary>
        /// <param name="connection">The sqlconnection to execute the command on</param>
        /// <param name="commandText">The SQL text to execute</param>
        /// <param name="timeout">The wait time (in seconds) before terminating the attempt to execute a command and generating an error</param>
        /// <returns>The value of the first cell of the result set</returns>
        public static object ExecuteScalar(SqlConnection connection, string commandText, int timeout)
        {
            object result = null;

            try
            {
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = commandText;
                    cmd.CommandTimeout = timeout;
                    result = cmd.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
            }

            return result;
        }

        /// <summary>
        /// Executes command that returns a scalar value
        /// </summary>
        /// <param name="connection">The sqlconnection to execute the command on</param>
        /// <param name="commandText">The SQL text to execute</param>
        /// <returns>The value of the first cell of the result set</returns>
        public static object ExecuteScalar(SqlConnection connection, string commandText)
        {
            return ExecuteScalar(connection, commandText, 30); // timeout-default is 30sec
        }

        /// <summary>
        /// Executes command that returns a scalar value
        /// </summary>
        /// <param name="transactedConnection">A valid SqlConnection that is ready to execute the command</param>
        /// <param name="commandText">The command to run</param>
        /// <param name="timeout">The wait time (in seconds) before terminating the attempt to execute a command and generating an error</param>
        /// <returns>The value of the first cell of the result set</returns>
        public static object ExecuteScalar(TransactedConnection transactedConnection, string commandText, int timeout)
        {
            object result = null;

            try
            {
                using (SqlCommand cmd = transactedConnection.CreateCommand())
                {
                    cmd.CommandText = commandText;
                    cmd.CommandTimeout = timeout;
                    result = cmd.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
            }

            return result;
        }

        /// <summary>
        /// Executes command that returns a scalar value
        /// </summary>
        /// <param name="connection">A valid SqlConnection that is ready to execute the command</param>
        /// <param name="commandText">The command to run</param>
        /// <returns>The value of the first cell of the result set</returns>
        public static object ExecuteScalar(TransactedConnection connection, string commandText)
        {
            return ExecuteScalar(connection, commandText, 30); // timeout-default is 30sec
        }

        /// <summary>
        /// Executes provided command (typically DML)
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns>Number of rows affected</returns>
        /// <remarks>Will return -2 if error occured (see logs)</remarks>
        public static int ExecuteCommand(SqlConnection connection, string commandText)
        {
            SqlCommand cmd;
            int cmdResult = -1;

            try
            {
                // This overload builds its own command with a fixed 30 second timeout instead of
                // the timeout used by the other helpers.
                cmd = new SqlCommand();
                cmd.CommandText = commandText;
                cmd.Connection = connection;
                cmd.CommandTimeout = 30; // default 30sec
                cmdResult = cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                cmdResult = -2; // error
            }
            finally
            {
            }

            return cmdResult;
        }




        /// <summary>
        /// Create a Retrieve query manager
        /// </summary>
        /// <returns>Manager</returns>
        public RetrieveManager CreateRetrieveManager()
        {
            return new RetrieveManager(this, m_Table);
        }

        /// <summary>
        /// Create an Update query manager
        /// </summary>
        /// <returns>Manager</returns>
        public UpdateManager CreateUpdateManager()
        {
            return new UpdateManager(this, m_Table);
        }

        /// <summary>
        /// Create a Delete query manager
        /// </summary>
        /// <returns>Manager</returns>
        public DeleteManager CreateDeleteManager()
        {
            return new DeleteManager(this, m_Table);
        }

        /// <summary>
        /// Create an Add query manager
        /// </summary>
        /// <returns>Manager</returns>
        public AddManager CreateAddManager()
        {
            return new AddManager(this, m_Table);
        }

        /// <summary>
        /// Create a Retrieve and Lock query manager
        /// </summary>
        /// <returns>Manager</returns>
        public RetrieveAndLockManager CreateRetrieveAndLockManager()
        {
            return new RetrieveAndLockManager(this, m_Table);
        }

        /// <summary>
        /// Create a Retrieve and Delete query manager
        /// </summary>
        /// <returns>Manager</returns>
        public RetrieveAndDeleteManager CreateRetrieveAndDeleteManager()
        {
            return new RetrieveAndDeleteManager(this, m_Table);
        }



        /// <summary>
        /// Uses the runtime connection string, not the design one. Errors set ErrorHasOccured and
        /// return the rows read so far, which may be an empty array.
        /// </summary>
        internal object[] Retrieve(RetrieveManager manager)
        {
            m_ErrorHasOccured = false;
            SqlCommand cmd = manager.Command;
            SqlConnection connection = new SqlConnection();
            SqlDataReader reader = null;

            connection.ConnectionString = m_ConnectionProperties.GetConnectionStringNoInitialCatalog(null);
            cmd.CommandTimeout = m_CommandTimeOut;
            cmd.Connection = connection;

            List<Object> results = new List<object>();
            try
            {
                try
                {
                    connection.MonitorConnection();

                    connection.Open();

                    if (m_ConnectionProperties.GetInitialCatalog(null) != null)
                        connection.ChangeDatabase(m_ConnectionProperties.GetInitialCatalog(null));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        results.Add(m_Table.Retrieve(m_Type, reader));
                    }
                }
                catch (Exception e)
                {
                    m_ErrorHasOccured = true;
                    Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
                // reader is null when opening the connection failed. The exception is caught so
                // that the connection is still closed.
                try { reader.Close(); }
                catch { }

                try { connection.Close(); }
                catch { }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Returns 0 on failure, so a caller must check ErrorHasOccured to tell a failure apart
        /// from no rows affected.
        /// </summary>
        internal int Update(UpdateManager manager)
        {
            m_ErrorHasOccured = false;
            SqlCommand cmd = manager.Command;
            SqlConnection connection = new SqlConnection();

            connection.ConnectionString = m_ConnectionProperties.GetConnectionStringNoInitialCatalog(null);
            cmd.CommandTimeout = m_CommandTimeOut;
            cmd.Connection = connection;

            int result = 0;
            try
            {
                try
                {
                    connection.MonitorConnection();

                    connection.Open();

                    if (m_ConnectionProperties.GetInitialCatalog(null) != null)
                        connection.ChangeDatabase(m_ConnectionProperties.GetInitialCatalog(null));

                    result = cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    m_ErrorHasOccured = true;
                    Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
                try { connection.Close(); }
                catch { }
            }

            return result;
        }

        internal int Delete(DeleteManager manager)
        {
            m_ErrorHasOccured = false;
            SqlCommand cmd = manager.Command;
            SqlConnection connection = new SqlConnection();

            connection.ConnectionString = m_ConnectionProperties.GetConnectionStringNoInitialCatalog(null);
            cmd.CommandTimeout = m_CommandTimeOut;
            cmd.Connection = connection;

            int result = 0;
            try
            {
                try
                {
                    connection.MonitorConnection();

                    connection.Open();

                    if (m_ConnectionProperties.GetInitialCatalog(null) != null)
                        connection.ChangeDatabase(m_ConnectionProperties.GetInitialCatalog(null));

                    result = cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    m_ErrorHasOccured = true;
                    Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
                try { connection.Close(); }
                catch { }
            }
            return result;
        }

        internal int Add(AddManager manager)
        {
            m_ErrorHasOccured = false;
            SqlCommand cmd = manager.Command;
            SqlConnection connection = new SqlConnection();

            connection.ConnectionString = m_ConnectionProperties.GetConnectionStringNoInitialCatalog(null);
            cmd.CommandTimeout = m_CommandTimeOut;
            cmd.Connection = connection;

            int result = 0;
            try
            {
                try
                {
                    connection.MonitorConnection();

                    connection.Open();

                    if (m_ConnectionProperties.GetInitialCatalog(null) != null)
                        connection.ChangeDatabase(m_ConnectionProperties.GetInitialCatalog(null));

                    result = cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    m_ErrorHasOccured = true;
                    Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
            }
            finally
            {
                try { connection.Close(); }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// All rows are read and the reader is closed before any lock update runs, because one
        /// connection cannot run a command while a reader is still open on it.
        /// </summary>
        internal object[] RetrieveAndLock(RetrieveAndLockManager manager)
        {
            m_ErrorHasOccured = false;
            SqlCommand cmd = manager.RetrieveCommand;
            SqlConnection connection = new SqlConnection();
            SqlDataReader reader = null;

            connection.ConnectionString = m_ConnectionProperties.GetConnectionStringNoInitialCatalog(null);
            cmd.CommandTimeout = m_CommandTimeOut;
            cmd.Connection = connection;

            List<Object> results = new List<object>();
            try
            {
                try
                {
                    try
                    {
                        connection.MonitorConnection();

                        connection.Open();

                        if (m_ConnectionProperties.GetInitialCatalog(null) != null)
                            connection.ChangeDatabase(m_ConnectionProperties.GetInitialCatalog(null));

                        reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            results.Add(m_Table.Retrieve(m_Type, reader));
                        }
                    }
                    catch (Exception e)
                    {
                        m_ErrorHasOccured = true;
                        Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                    }
                    finally
                    {
                        try { reader.Close(); }
                        catch { }
                    }

                    for (int i = 0; i < results.Count; i++)
                    {
                        int updated = 0;

                        // SetLock fills the update command from this row. An update that affects
                        // no row means another process got the row first, so the row is left out
                        // of the results.
                        manager.SetLock(results[i]);

                        cmd = manager.UpdateCommand;
                        cmd.CommandTimeout = m_CommandTimeOut;
                        cmd.Connection = connection;

                        try
                        {
                            if ((updated = cmd.ExecuteNonQuery()) <= 0)
                            {
                                // When the command throws, the row stays in the results even
                                // though it was not locked. Only ErrorHasOccured signals this.
                                results.RemoveAt(i);
                                i--;
                            }
                        }
                        catch (Exception e)
                        {
                            m_ErrorHasOccured = true;
                            Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                        }
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                }
            }
            finally
            {
                try { connection.Close(); }
                catch { }
            }

            return results.ToArray();
        }

        /// <summary>
        /// This follows the same read-then-act pattern as RetrieveAndLock. A row is returned only
        /// when its delete removed at least one row.
        /// </summary>
        internal object[] RetrieveAndDelete(RetrieveAndDeleteManager manager)
        {
            m_ErrorHasOccured = false;
            SqlCommand cmd = manager.RetrieveCommand;
            SqlConnection connection = new SqlConnection();
            SqlDataReader reader = null;

            connection.ConnectionString = m_ConnectionProperties.GetConnectionStringNoInitialCatalog(null);
            cmd.CommandTimeout = m_CommandTimeOut;
            cmd.Connection = connection;

            List<Object> results = new List<object>();
            try
            {
                try
                {
                    try
                    {
                        connection.MonitorConnection();

                        connection.Open();

                        if (m_ConnectionProperties.GetInitialCatalog(null) != null)
                            connection.ChangeDatabase(m_ConnectionProperties.GetInitialCatalog(null));

                        reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            results.Add(m_Table.Retrieve(m_Type, reader));
                        }
                    }
                    catch (Exception e)
                    {
                        m_ErrorHasOccured = true;
                        Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                    }
                    finally
                    {
                        try { reader.Close(); }
                        catch { }
                    }

                    for (int i = 0; i < results.Count; i++)
                    {
                        int updated = 0;

                        manager.SetLock(results[i]);

                        cmd = manager.DeleteCommand;
                        cmd.CommandTimeout = m_CommandTimeOut;
                        cmd.Connection = connection;

                        try
                        {
                            if ((updated = cmd.ExecuteNonQuery()) <= 0)
                            {
                                results.RemoveAt(i);
                                i--;
                            }
                        }
                        catch (Exception e)
                        {
                            m_ErrorHasOccured = true;
                            Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                        }
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e.ToString(), LogCategory, MonitoringLevel.Error);
                }
            }
            finally
            {
                try { connection.Close(); }
                catch { }
            }

            return results.ToArray();
        }

        #region Sql object handling

        /// <summary>
        /// Gets information from managed type
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="type">SQL object type</param>
        /// <returns></returns>
        private SqlObjectInfo GetSqlInfo(string objectName, SqlObjectType type)
        {
            // ExecuteScalar returns null when there is no property and also when the query fails.
            // In either case SqlObjectInfo falls back to version "1.0" with update enabled.
            object o1 = ExecuteScalar(string.Format("SELECT value FROM fn_listextendedproperty ('version', 'user', 'dbo', '{1}', '{0}', null, default)", EscapeLiteral(objectName), type.GlobalName));
            object o2 = ExecuteScalar(string.Format("SELECT value FROM fn_listextendedproperty ('update', 'user', 'dbo', '{1}', '{0}', null, default) ", EscapeLiteral(objectName), type.GlobalName));

            return new SqlObjectInfo(o1, o2, type);
        }

        /// <summary>
        /// Set information into managed type
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="info"></param>
        private void SetSqlInfo(string objectName, SqlObjectInfo info)
        {
            // The version property is added when it is absent and updated only when it differs,
            // because sp_addextendedproperty fails if the property already exists.
            object x = ExecuteScalar(string.Format("SELECT value FROM fn_listextendedproperty ('version', 'user', 'dbo', '{1}', '{0}', null, default)", EscapeLiteral(objectName), info.SqlObjectType.GlobalName));
            if (x == null || DBNull.Value == x)
            {
                ExecuteCommand(string.Format("sp_addextendedproperty 'version', '{0}', 'user', 'dbo', '{1}', '{2}', null, default", EscapeLiteral(info.Version), info.SqlObjectType.GlobalName, EscapeLiteral(objectName)));
            }
            else if (!x.Equals(info.Version))
            {
                ExecuteCommand(string.Format("sp_updateextendedproperty 'version', '{0}', 'user', 'dbo', '{1}', '{2}', null, default", EscapeLiteral(info.Version), info.SqlObjectType.GlobalName, EscapeLiteral(objectName)));
            }
        }

        /// <summary>
        /// A script that starts with "CREATE " is rewritten to "ALTER " when OBJECT_ID finds the
        /// object, so the same versioned script can be applied both to a fresh database and to one
        /// where the object already exists. The prefix test ignores case, but it only matches when
        /// "CREATE" is the very first text and is followed by a single space, so leading whitespace
        /// or a comment keeps the CREATE as written.
        /// </summary>
        private int RunSqlScript(string objectName, string script, SqlObjectInfo info, bool updateExtendedProperty)
        {
            int res;

            if (script.StartsWith("CREATE ", StringComparison.InvariantCultureIgnoreCase))
            {
                object x = null;
                x = ExecuteScalar(string.Format("SELECT OBJECT_ID ('{0}', '{1}');", EscapeLiteral(objectName), info.SqlObjectType.ShortName));
                if (x != null && x != DBNull.Value)
                    script = "ALTER " + script.Substring(("CREATE ").Length);
            }

            res = ExecuteCommand(script);

            // The version property is written only when ExecuteCommand did not report an error
            // with -2, so a failed script leaves the stored version untouched and the script is
            // tried again on the next run.
            if (res != -2)
            { // On ne le fait que si c'est OK
                if (updateExtendedProperty)
                {
                    SetSqlInfo(objectName, info);
                }
            }

            return res;
        }

        private void RunSqlScript(DataManager manager, string objectName, string script, string version, SqlObjectType type, bool updateExtendedProperty)
        {
            manager.ExecuteCommand(script);

            if (updateExtendedProperty)
            {
                // The 'update' flag is passed as an empty string because SetSqlInfo only writes
                // the 'version' property and never reads the flag.
                SqlObjectInfo info = new SqlObjectInfo(version, "", type); // Do not update 'Update' => it needs to be set outside this method
                SetSqlInfo(objectName, info);
            }
        }

        /// <summary>
        /// Any exception here is logged at Data level and is not passed on to the caller.
        /// </summary>
        public void RunScript(String objName, string script, string version, SqlObjectType type)
        {
            try
            {
                SqlObjectInfo info = GetSqlInfo(objName, type);
                // The 'update' extended property works as an opt-out. SqlObjectInfo starts with
                // Update set to true and only turns it off when the stored value parses as false,
                // so a missing or unparsable property still lets the script run.
                if (info.Update)
                {
                    // Versions are compared as strings, so any difference at all, including "1.10"
                    // against "1.1", makes the script run again. There is no ordering, so a lower
                    // version replaces a higher one just the same.
                    if (info.Version != version)
                    {
                        info.Version = version;

                        // Only -2 counts as a failure. A DDL batch returns -1 from
                        // ExecuteNonQuery, and that counts as success.
                        if (RunSqlScript(objName, script, info, true) != -2)
                            // The result shouldn't be -2 because of a forgotten if NOT EXISTS. Please take care this script is runned with an user able to grant
                            Monitoring.Log(String.Format("Script {0} updated to version {1} ", objName, info.Version.ToString()), LogCategory, MonitoringLevel.Data);
                    }
                    else
                    {
                        Monitoring.Log(String.Format("Script {0} is not updated because versions are the same ({1})", objName, version), LogCategory, MonitoringLevel.Data);
                    }
                }
                else
                    Monitoring.Log(String.Format("Script {0} is not updated due to user request (Extended Property 'update' is set to false)", objName), LogCategory, MonitoringLevel.Data);
            }
            catch (Exception ex)
            {
                Monitoring.Log(String.Format("Script {0} problem during update... ERROR: {1}", objName, ex.ToString()), LogCategory, MonitoringLevel.Data);
            }
        }

        #endregion

        /// <summary>
        /// This holds the 'version' and 'update' extended properties of a SQL object. The defaults
        /// are version "1.0", update true and the stored-procedure object type.
        /// </summary>
        internal class SqlObjectInfo
        {
            private string m_Version = "1.0";
            private bool m_Update = true;
            private SqlObjectType m_SqlObjectType = SqlObjectType.SqlStoredProcedure;

            public SqlObjectInfo()
            {
            }

            public SqlObjectInfo(string version, bool update, SqlObjectType sqlObjectType)
            {
                m_Version = version;
                m_Update = update;
                m_SqlObjectType = sqlObjectType;
            }

            /// <summary>
            /// Values read from extended properties may be null or unparsable. Each conversion is
            /// guarded separately, so one bad value keeps its default without discarding the other.
            /// </summary>
            public SqlObjectInfo(object version, object update, SqlObjectType sqlObjectType)
            {
                try
                {
                    if (version != null)
                        m_Version = version.ToString();
                }
                catch { }

                try
                {
                    if (update != null)
                        m_Update = Boolean.Parse(update.ToString());
                }
                catch { }

                m_SqlObjectType = sqlObjectType;
            }

            public string Version
            {
                get { return m_Version; }
                set { m_Version = value; }
            }

            public bool Update
            {
                get { return m_Update; }
                set { m_Update = value; }
            }

            public SqlObjectType SqlObjectType
            {
                get { return m_SqlObjectType; }
                set { m_SqlObjectType = value; }
            }

        }
    }
}
