using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// The default contacts provider: one data source per &lt;DataSource&gt; element of the
    /// activity's data sources definition (XML text), e.g.
    /// &lt;DataSources&gt;&lt;DataSource id="list1" table="Contacts_1"
    /// type="ZalriRex.Dialer.SqlContactsProvider"&gt;...configuration...&lt;/DataSource&gt;&lt;/DataSources&gt;.
    /// The element's children are the source's configuration; a missing type means
    /// SqlContactsProvider. Sources are opened on the campaign's database.
    /// </summary>
    public class DBContactsProvider : IContactsProvider
    {
        private IContactsDataSource[] m_DataSources;
        private IMonitoring m_Monitoring;

        public DBContactsProvider(string dataSources, MediaType media, IDialerSettings settings, string activityId, NameValueCollection extraData)
            : this(dataSources, media, settings, activityId, extraData, null)
        {
        }

        public DBContactsProvider(string dataSources, MediaType media, IDialerSettings settings, string activityId, NameValueCollection extraData, AdminAccess admin)
        {
            List<IContactsDataSource> sources = new List<IContactsDataSource>();
            if (!string.IsNullOrEmpty(dataSources))
            {
                XmlDocument definition = new XmlDocument();
                definition.LoadXml(dataSources);
                DBConnectionProperties connection = settings.DialerConnection;
                if (admin != null && extraData["CampaignId"] != null)
                {
                    Campaign campaign = admin.GetCampaign(extraData["CampaignId"]);
                    if (campaign != null && campaign.ConnectionProperties != null)
                        connection = campaign.ConnectionProperties;
                }

                foreach (XmlNode node in definition.SelectNodes("//DataSource"))
                {
                    string id = Attribute(node, "id");
                    string typeName = Attribute(node, "type");
                    string table = Attribute(node, "table");
                    Type type = string.IsNullOrEmpty(typeName) ? typeof(SqlContactsProvider) : Type.GetType(typeName, true);
                    IContactsDataSource ds = (IContactsDataSource)Activator.CreateInstance(type);
                    ds.Monitoring = Monitoring;

                    if (ds is IContactsDataSource5 && admin != null)
                        ((IContactsDataSource5)ds).Initialize(id, Attribute(node, "connection"), table, node.ChildNodes, extraData, admin);
                    else if (ds is IContactsDataSource4)
                        ((IContactsDataSource4)ds).Initialize(id, connection, table, node.ChildNodes, extraData);
                    else
                        ds.Initialize(id, Attribute(node, "connection") ?? connection.GetConnectionString(null, null), table, node.ChildNodes, extraData);

                    string value = Attribute(node, "maxConsecutiveEndDetections");
                    if (value != null)
                        ds.MaxConsecutiveEndDetections = int.Parse(value);
                    value = Attribute(node, "maxRetrievalSkipped");
                    if (value != null)
                        ds.MaxRetrievalSkipped = int.Parse(value);
                    value = Attribute(node, "useConnectionPool");
                    if (value != null)
                        ds.UseConnectionPool = bool.Parse(value);
                    sources.Add(ds);
                }
            }
            m_DataSources = sources.ToArray();
        }

        private static string Attribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }

        public IMonitoring Monitoring
        {
            get
            {
                if (m_Monitoring == null)
                {
                    m_Monitoring = new NullMonitoring();
                    m_Monitoring.LogLevel = MonitoringLevel.All;
                }
                return m_Monitoring;
            }
            set
            {
                m_Monitoring = value;
                foreach (IContactsDataSource ds in m_DataSources)
                    ds.Monitoring = value;
            }
        }

        public IContactsDataSource[] DataSources
        {
            get { return m_DataSources; }
        }

        public void Dispose()
        {
            foreach (IContactsDataSource ds in m_DataSources)
                ds.Dispose();
        }
    }
}
