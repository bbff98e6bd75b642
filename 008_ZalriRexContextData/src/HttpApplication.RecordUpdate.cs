/*
 * Updates one campaign record that is split across a system table and a user table, both keyed by
 * Internal__Id__, and then reads the record back. Update looks up the campaign by context id and
 * opens a SQL connection through OpenConnection. It runs up to two parameterized UPDATE statements
 * on that one connection, then hands the same connection to LoadRecord, which selects the row from
 * each table into ExpandoObject dictionaries. If no campaign is found, no database work is done
 * and null is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using Belnolia.Api;
using System.Xml.XPath;
using System.Data.SqlClient;
using System.Data.OleDb;
using ZalriRex.Data;
using Belnolia.Api.ContextData.Models;
using System.Data;
using System.Dynamic;
using ZalriRex.ContextData.Storages;

namespace ZalriRex.ContextData
{
    public partial class HttpApplication : BaseApplication, IContextDataAccessor, IBelnoliaDirectDataApi, Belnolia.Api.ContextData.IContextDataApi
    {
        /// <summary>
        /// userData and systemData are cast to IDictionary&lt;string, object&gt;, so they must be
        /// dictionary-like objects such as an ExpandoObject. Entries whose value is null are
        /// skipped, so this method cannot set a column to NULL.
        /// </summary>
        public DataRecord Update(string contextId, string internalId, object userData, object systemData = null)
        {
            var campaign = m_AdminAccess.GetCampaign(contextId);
            int userRecs = 0, sysRecs = 0;
            if (campaign != null)
            {
                // The field configuration is used only to filter user-data keys: a user-data key
                // is written only if it matches a NewFieldName, ignoring case.
                var NodesList = campaign.FieldsConfig.SelectNodes("FieldsConfig/FieldConfig");
                // The connection stays open for both updates and the reload, and is disposed when
                // this block ends, including when a statement throws.
                using (var connection = OpenConnection(campaign.ConnectionProperties))
                {
                    if (systemData != null)
                    {
                        StringBuilder cmdText = new StringBuilder();
                        using (var cmd = connection.CreateCommand())
                        {
                            int colCount = 0;
                            // System-data keys go straight into the statement as column names,
                            // with any ] doubled so the name stays inside the brackets. Unlike
                            // user data, they are not checked against the field configuration.
                            cmdText.Append("UPDATE [").Append(campaign.SystemTable).Append("] SET");
                            foreach (var entry in (IDictionary<string, object>)systemData)
                            {
                                if (entry.Value != null)
                                {
                                    if (colCount > 0)
                                        cmdText.Append(",");
                                    // Parameters are numbered in the order they are used. For
                                    // example, two non-null entries A and B give SET  [A]=@Value0,
                                    // [B]=@Value1.
                                    var parName = "@Value" + (colCount++);
                                    cmdText.Append("  [").Append(entry.Key.Replace("]", "]]")).Append("]=").Append(parName);
                                    cmd.Parameters.AddWithValue(parName, entry.Value);
                                }
                            }
                            cmdText.Append(" WHERE Internal__Id__=@InternalId");
                            cmd.Parameters.AddWithValue("@InternalId", (object)internalId ?? DBNull.Value);

                            // If the dictionary is empty or every value is null, colCount stays 0
                            // and no statement runs, because "UPDATE [t] SET WHERE ..." would not
                            // be valid SQL.
                            if (colCount > 0)
                            {
                                cmd.CommandText = cmdText.ToString();
                                sysRecs = cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    if (userData != null)
                    {

                        StringBuilder cmdText = new StringBuilder();
                        using (var cmd = connection.CreateCommand())
                        {
                            int colCount = 0;
                            cmdText.Append("UPDATE [").Append(campaign.UserTable).Append("] SET");
                            foreach (var entry in (IDictionary<string, object>)userData)
                            {
                                if (entry.Value != null)
                                {
                                    for (int i = 0; i < NodesList.Count; i++)
                                    {
                                        // Each FieldConfig node must have a NewFieldName child.
                                        // The node's text, not the caller's key, becomes the
                                        // column name, so the configured spelling is what gets
                                        // written.
                                        var name = NodesList[i]["NewFieldName"].InnerText;

                                        // Each user-data entry is compared with every node. A SET
                                        // clause is appended once for each node whose name
                                        // matches.
                                        if (name.Equals(entry.Key, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (colCount > 0)
                                                cmdText.Append(",");
                                            var parName = "@Value" + (colCount++);
                                            cmdText.Append("  [").Append(name).Append("]=").Append(parName);
                                            cmd.Parameters.AddWithValue(parName, entry.Value);
                                        }
                                    }
                                }
                            }
                            cmdText.Append(" WHERE Internal__Id__=@InternalId");
                            cmd.Parameters.AddWithValue("@InternalId", (object)internalId ?? DBNull.Value);

                            if (colCount > 0)
                            {
                                cmd.CommandText = cmdText.ToString();
                                userRecs = cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // The record is reloaded even when neither update ran, so the caller receives
                    // the values stored for this id after the updates.
                    return LoadRecord(connection, campaign, internalId);
                }

            }
            return null;
        }

        /// <summary>
        /// Builds a DataRecord from the row with the given id in each table. When a table has no
        /// such row, the matching SystemData or UserData property is left unset. Internal__Id__ is
        /// left out of both dictionaries because the id is already held in InternalId.
        /// </summary>
        private DataRecord LoadRecord(SqlConnection c, Campaign campaign, string internalId)
        {
            DataRecord dataRecord = new DataRecord() { ContextId = campaign.Id, InternalId = internalId };
            using (var cmd = c.CreateCommand())
            {
                StringBuilder cmdText = new StringBuilder();
                cmdText.Append("SELECT * FROM [").Append(campaign.SystemTable).Append("] WHERE Internal__Id__=@InternalId");
                cmd.Parameters.AddWithValue("@InternalId", (object)internalId ?? DBNull.Value);
                cmd.CommandText = cmdText.ToString();
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    // Only the first row returned is read; any further rows with the same id are
                    // ignored.
                    if (rdr.Read())
                    {
                        dataRecord.SystemData = new ExpandoObject();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            var name = rdr.GetName(i);
                            if (name != "Internal__Id__")
                            {
                                ((IDictionary<string, object>)dataRecord.SystemData).Add(name, rdr.GetValue(i));
                            }
                        }
                    }
                }
            }
            // The user table is optional. When its name is empty or whitespace, only system data
            // is loaded.
            if (!String.IsNullOrWhiteSpace(campaign.UserTable)) {
                using (var cmd = c.CreateCommand())
                {
                    StringBuilder cmdText = new StringBuilder();
                    cmdText.Append("SELECT * FROM [").Append(campaign.UserTable).Append("] WHERE Internal__Id__=@InternalId");
                    cmd.Parameters.AddWithValue("@InternalId", (object)internalId ?? DBNull.Value);
                    cmd.CommandText = cmdText.ToString();
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            dataRecord.UserData = new ExpandoObject();
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                var name = rdr.GetName(i);
                                if (name != "Internal__Id__")
                                {
                                    ((IDictionary<string, object>)dataRecord.UserData).Add(name, rdr.GetValue(i));
                                }
                            }
                        }
                    }
                }
            }
            return dataRecord;

        }

        /// <summary>
        /// Connects without an initial catalog, opens the connection, and then switches to the
        /// configured database if one is set. A null result from CreateConnectionNoInitialCatalog
        /// is returned without being opened.
        /// </summary>
        private static SqlConnection OpenConnection(DBConnectionProperties connectionProperties)
        {
            SqlConnection SQLConn = connectionProperties.CreateConnectionNoInitialCatalog(null);
            if (SQLConn != null)
            {
                SQLConn.MonitorConnection();
                SQLConn.Open();
                if (!string.IsNullOrEmpty(connectionProperties.GetInitialCatalog(null)))
                    SQLConn.ChangeDatabase(connectionProperties.GetInitialCatalog(null));
            }
            return SQLConn;
        }


    }
}
