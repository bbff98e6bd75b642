using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.Data;

namespace ZalriRex.ContextData
{
    /// <summary>
    /// Loading, campaign data read/update, the Identities table (one InternalID per row, one
    /// column per external application holding that application's key) and the helper sources of
    /// external data (HelperAssemblies table: AppID, AssemblyName, Settings).
    /// </summary>
    public partial class HttpApplication : BaseApplication, IContextDataAccessor, Belnolia.Api.IBelnoliaDirectDataApi, Belnolia.Api.ContextData.IContextDataApi
    {
        private static readonly TimeSpan HelperAssembliesCacheDuration = TimeSpan.FromMinutes(5);

        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            m_ApplicationDefinition = appDefinition;
            if (!base.Load(appID, appDefinition))
                return false;
            if (!string.IsNullOrEmpty(Settings["databaseName"]))
                m_DatabaseName = Settings["databaseName"];
            m_ConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, appDefinition, "connectionString");
            // The Web API (ApiManager) reaches the direct data and context data APIs through it.
            if (Domain != null)
                Domain["ContextData"] = this;
            return true;
        }

        public XmlDocument GetContextData(object context, string filterName, string filterValue)
        {
            return GetContextData(context, filterName, filterValue, 0);
        }

        #region Campaign data
        /// <summary>
        /// The internal id of the record a filter names: none (the value is the internal id), a
        /// column, or "_" and a field meaning (the column holding that meaning).
        /// </summary>
        private string ResolveInternalId(Campaign campaign, string filterName, string filterValue)
        {
            if (string.IsNullOrEmpty(filterName))
                return filterValue;
            if (filterName.StartsWith("_") && campaign.DataFieldsConfiguration != null)
            {
                foreach (DataFieldsConfiguration.FieldConfig field in campaign.DataFieldsConfiguration.Fields)
                {
                    if (field.FieldMeaning.ToString().Equals(filterName.Substring(1), StringComparison.OrdinalIgnoreCase))
                        return GetInternalIdentityDirect(campaign, field.Name, filterValue);
                }
            }
            return GetInternalIdentityDirect(campaign, filterName, filterValue);
        }

        private void ReadCampaignData(Campaign campaign, string filterName, string filterValue, bool includeSystemData, XmlTextWriter writer)
        {
            string internalId = ResolveInternalId(campaign, filterName, filterValue);
            if (!string.IsNullOrEmpty(internalId))
            {
                writer.WriteAttributeString("internalId", internalId);
                ReadCampaignData(campaign, internalId, includeSystemData, writer);
            }
        }

        /// <summary>
        /// Writes the record's user row as campaigndata and, when asked, its system row as
        /// systemdata: one element per column, the key column left out.
        /// </summary>
        private void ReadCampaignData(Campaign campaign, string internalId, bool includeSystemData, XmlTextWriter writer)
        {
            SqlConnection conn = OpenConnection(campaign.ConnectionProperties);
            try
            {
                WriteRow(conn, campaign.UserTable ?? "Data", internalId, "campaigndata", writer);
                if (includeSystemData && !string.IsNullOrEmpty(campaign.SystemTable))
                    WriteRow(conn, campaign.SystemTable, internalId, "systemdata", writer);
            }
            finally
            {
                conn.Close();
            }
        }

        private static void WriteRow(SqlConnection conn, string table, string internalId, string elementName, XmlTextWriter writer)
        {
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT * FROM [{0}] WITH (NOLOCK) WHERE Internal__Id__=@InternalId", table.Replace("]", "]]"));
                cmd.Parameters.AddWithValue("@InternalId", internalId);
                using (SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    writer.WriteStartElement(elementName);
                    if (rdr.Read())
                    {
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            if (rdr.GetName(i).Equals("Internal__Id__", StringComparison.OrdinalIgnoreCase))
                                continue;
                            writer.WriteElementString(XmlConvert.EncodeLocalName(rdr.GetName(i)), ToXmlValue(rdr.GetValue(i)));
                        }
                    }
                    writer.WriteEndElement();
                }
            }
        }

        private static string ToXmlValue(object value)
        {
            if (value == null || value is DBNull) return string.Empty;
            if (value is DateTime) return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Unspecified);
            if (value is bool) return XmlConvert.ToString((bool)value);
            if (value is double) return XmlConvert.ToString((double)value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void UpdateCampaignData(Campaign campaign, string filterName, string filterValue, XmlDocument data)
        {
            string internalId = ResolveInternalId(campaign, filterName, filterValue);
            if (!string.IsNullOrEmpty(internalId))
                UpdateCampaignData(campaign, internalId, data);
        }

        /// <summary>
        /// Updates the record from a contextdata document: the campaigndata elements that name a
        /// configured field (as CreateCampaignData matches them) in the user table, the
        /// systemdata elements in the system table.
        /// </summary>
        private void UpdateCampaignData(Campaign campaign, string internalId, XmlDocument doc)
        {
            if (campaign == null || doc == null)
                return;
            List<KeyValuePair<string, object>> userValues = new List<KeyValuePair<string, object>>();
            List<KeyValuePair<string, object>> systemValues = new List<KeyValuePair<string, object>>();
            XmlNode campaignDataNode = doc.SelectSingleNode("contextdata/campaigndata");
            XmlNode systemDataNode = doc.SelectSingleNode("contextdata/systemdata");

            if (campaignDataNode != null && campaign.DataFieldsConfiguration != null)
            {
                foreach (XmlNode fnode in campaignDataNode.ChildNodes)
                {
                    if (fnode.NodeType != XmlNodeType.Element) continue;
                    foreach (DataFieldsConfiguration.FieldConfig field in campaign.DataFieldsConfiguration.Fields)
                    {
                        if (field.Name.Equals(fnode.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                userValues.Add(new KeyValuePair<string, object>(field.Name, ToDbValue(field.DBType, fnode.InnerText)));
                            }
                            catch (Exception)
                            {
                                Monitoring.Log("Invalid value parameter " + field.Name, "UpdateContextData", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Detailed);
                            }
                            break;
                        }
                    }
                }
            }
            if (systemDataNode != null)
            {
                foreach (XmlNode fnode in systemDataNode.ChildNodes)
                {
                    if (fnode.NodeType == XmlNodeType.Element)
                        systemValues.Add(new KeyValuePair<string, object>(fnode.Name, string.IsNullOrEmpty(fnode.InnerText) ? (object)DBNull.Value : fnode.InnerText));
                }
            }

            SqlConnection conn = OpenConnection(campaign.ConnectionProperties);
            try
            {
                UpdateRow(conn, campaign.UserTable ?? "Data", internalId, userValues);
                if (!string.IsNullOrEmpty(campaign.SystemTable))
                    UpdateRow(conn, campaign.SystemTable, internalId, systemValues);
            }
            finally
            {
                conn.Close();
            }
        }

        private static void UpdateRow(SqlConnection conn, string table, string internalId, List<KeyValuePair<string, object>> values)
        {
            if (values.Count == 0)
                return;
            using (SqlCommand cmd = conn.CreateCommand())
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendFormat("UPDATE [{0}] SET ", table.Replace("]", "]]"));
                for (int i = 0; i < values.Count; i++)
                {
                    sb.Append(i == 0 ? "" : ",").Append("[").Append(values[i].Key.Replace("]", "]]")).Append("]=@p").Append(i);
                    cmd.Parameters.AddWithValue("@p" + i, values[i].Value);
                }
                sb.Append(" WHERE Internal__Id__=@InternalId");
                cmd.Parameters.AddWithValue("@InternalId", internalId);
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
        }

        private object ToDbValue(DataFieldsConfiguration.DBTypes dataType, string text)
        {
            if (dataType == DataFieldsConfiguration.DBTypes.STRING || dataType == DataFieldsConfiguration.DBTypes.Text) return text;
            if (string.IsNullOrEmpty(text)) return DBNull.Value;
            switch (dataType)
            {
                case DataFieldsConfiguration.DBTypes.INT: return int.Parse(text);
                case DataFieldsConfiguration.DBTypes.BOOL: return bool.Parse(text);
                case DataFieldsConfiguration.DBTypes.CHAR: return char.Parse(text);
                case DataFieldsConfiguration.DBTypes.DOUBLE: return XmlConvert.ToDouble(text);
                case DataFieldsConfiguration.DBTypes.DATETIME:
                    try
                    {
                        return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Unspecified);
                    }
                    catch (FormatException)
                    {
                        return DateTime.ParseExact(text, (this.Settings["XmlDateTimeFormat"] ?? "G").Split(';'), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal);
                    }
                default: return text;
            }
        }
        #endregion

        #region Qualifications
        /// <summary>
        /// Writes the qualification tree of an activity, from its root qualification (parentId
        /// empty) down; path is the chain of descriptions above each qualification.
        /// </summary>
        private void GetQualifications(IActivity activity, string parentId, string path, XmlTextWriter writer)
        {
            IEnumerable<Qualification> qualifications;
            if (string.IsNullOrEmpty(parentId))
                qualifications = activity.Qualification == null ? new Qualification[0] : activity.Qualification.Children ?? new Qualification[0];
            else
            {
                Qualification parent = m_AdminAccess.GetQualification(parentId);
                qualifications = parent == null || parent.Children == null ? new Qualification[0] : parent.Children;
            }
            foreach (Qualification q in qualifications)
            {
                if (!q.Active) continue;
                string qualificationPath = string.IsNullOrEmpty(path) ? q.Description : path + "/" + q.Description;
                writer.WriteStartElement("qualification");
                writer.WriteAttributeString("id", q.Id);
                writer.WriteAttributeString("positive", q.Positive.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("argued", XmlConvert.ToString(q.Argued));
                writer.WriteAttributeString("action", q.ActionValue.ToString());
                writer.WriteElementString("description", q.Description);
                writer.WriteElementString("path", qualificationPath);
                GetQualifications(activity, q.Id, qualificationPath, writer);
                writer.WriteEndElement();
            }
        }
        #endregion

        #region Identities
        private SqlConnection OpenContextDataConnection()
        {
            return OpenConnection(m_ConnectionProperties ?? DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, "connectionString"));
        }

        private static string Column(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private object QueryIdentity(string column, string externalAppId, string externalAppKey)
        {
            using (SqlConnection conn = OpenContextDataConnection())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT {0} FROM Identities WITH (NOLOCK) WHERE {1} = @ExternalAppKey", column, Column(externalAppId));
                cmd.Parameters.AddWithValue("@ExternalAppKey", (object)externalAppKey ?? DBNull.Value);
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private string GetInternalIdentity(string externalAppId, string externalAppKey)
        {
            object value = QueryIdentity("InternalID", externalAppId, externalAppKey);
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// The key, in targetAppId, of the record whose key in externalAppId is externalAppKey.
        /// </summary>
        private string GetExternalIdentity(string externalAppId, string externalAppKey, string targetAppId)
        {
            object value = QueryIdentity(Column(targetAppId), externalAppId, externalAppKey);
            return value == null ? null : value.ToString();
        }

        private NameValueCollection ListExternalIdentities(string externalAppId, string externalAppKey, out string internalId)
        {
            NameValueCollection identities = new NameValueCollection();
            internalId = null;
            using (SqlConnection conn = OpenContextDataConnection())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT * FROM Identities WITH (NOLOCK) WHERE {0} = @ExternalAppKey", Column(externalAppId));
                cmd.Parameters.AddWithValue("@ExternalAppKey", (object)externalAppKey ?? DBNull.Value);
                using (SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (rdr.Read())
                    {
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            if (rdr.GetName(i).Equals("InternalID", StringComparison.OrdinalIgnoreCase))
                                internalId = rdr[i].ToString();
                            else if (!rdr.IsDBNull(i))
                                identities.Add(rdr.GetName(i), rdr[i].ToString());
                        }
                    }
                }
            }
            return identities;
        }

        /// <summary>
        /// Gives a record of an external application (its key) an internal id, unless it has one.
        /// </summary>
        private string AddInternalIdentity(string externalAppId, string externalAppKey)
        {
            string internalId = GetInternalIdentity(externalAppId, externalAppKey);
            if (internalId != null)
                return internalId;
            internalId = Guid.NewGuid().ToString("N");
            using (SqlConnection conn = OpenContextDataConnection())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = string.Format("INSERT INTO Identities (InternalID, {0}) VALUES (@InternalID, @ExternalAppKey)", Column(externalAppId));
                cmd.Parameters.AddWithValue("@InternalID", internalId);
                cmd.Parameters.AddWithValue("@ExternalAppKey", externalAppKey);
                cmd.ExecuteNonQuery();
            }
            return internalId;
        }
        #endregion

        #region External data
        /// <summary>
        /// The registered helper sources by application id, re-read every five minutes.
        /// </summary>
        private SortedList<string, AssemblyData> ListHelperAssemblies()
        {
            lock (this)
            {
                if (m_HelperAssembliesCache == null || DateTime.Now > m_HelperAssembliesCacheValidity)
                {
                    SortedList<string, AssemblyData> assemblies = new SortedList<string, AssemblyData>(StringComparer.OrdinalIgnoreCase);
                    using (SqlConnection conn = OpenContextDataConnection())
                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT AppID, AssemblyName, Settings FROM HelperAssemblies WITH (NOLOCK)";
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                                assemblies[rdr.GetString(0)] = new AssemblyData { Name = rdr.GetString(1), Settings = rdr.IsDBNull(2) ? null : rdr.GetString(2) };
                        }
                    }
                    m_HelperAssembliesCache = assemblies;
                    m_HelperAssembliesCacheValidity = DateTime.Now + HelperAssembliesCacheDuration;
                }
                return m_HelperAssembliesCache;
            }
        }

        private IElementData GetExternalSource(string externalAppId)
        {
            SortedList<string, AssemblyData> helpers = ListHelperAssemblies();
            if (string.IsNullOrEmpty(externalAppId) || !helpers.ContainsKey(externalAppId))
                return null;
            Type type = Type.GetType(helpers[externalAppId].Name, false, true);
            IContextDataAccessor accessor = type == null ? null : Activator.CreateInstance(type) as IContextDataAccessor;
            return accessor == null ? null : accessor.GetElementAccessor(helpers[externalAppId].Settings);
        }

        private string GetExternalData(string externalAppId, string externalAppKey)
        {
            IElementData source = GetExternalSource(externalAppId);
            return source == null ? null : source.Load(externalAppKey);
        }

        private string CreateExternalData(string externalAppId, XmlDocument doc)
        {
            IElementData source = GetExternalSource(externalAppId);
            return source == null ? null : source.Create(doc);
        }

        private void UpdateExternalData(string externalAppId, string externalAppKey, XmlDocument doc)
        {
            IElementData source = GetExternalSource(externalAppId);
            if (source != null)
                source.UpdateXml(externalAppKey, doc);
        }
        #endregion
    }
}
