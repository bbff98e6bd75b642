using System;
using ZalriRex.Data;
using System.Collections.Generic;
using System.Xml;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A campaign and its contacts database (admin table Campaigns)
    /// </summary>
    [DBSerializable(Description = "A campaign and its contacts database", TableName = "Campaigns")]
    public class Campaign : AdminObject
    {
        private string m_Id;
        private string m_Description;
        private string m_ConnectionString;
        private string m_UserTable;
        private string m_SystemTable;
        private string m_GroupKey;
        private int m_State;
        private string m_Qualification;
        private string m_NumberFormat;
        private string m_WorkflowId;
        private string m_AppointmentsContext;
        private XmlDocument m_FieldsConfig;
        private XmlDocument m_ExternalData;
        private string m_QuotasTable;
        private string m_QuotasTimeRelatedField;
        private bool m_QuotasTimeRelatedFieldIsNow;
        private int m_QuotasGranularity;
        private int m_QuotasMinimumDelay;
        private int m_QuotasMaximumDelay;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public override string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 500)]
        public string ConnectionString
        {
            get { return m_ConnectionString; }
            set { m_ConnectionString = value; }
        }

        [DBSerializableField(Length = 50)]
        public string UserTable
        {
            get { return m_UserTable; }
            set { m_UserTable = value; }
        }

        [DBSerializableField(Length = 50)]
        public string SystemTable
        {
            get { return m_SystemTable; }
            set { m_SystemTable = value; }
        }

        [DBSerializableField(Length = 50)]
        public override string GroupKey
        {
            get { return m_GroupKey; }
            set { m_GroupKey = value; }
        }

        [DBSerializableField()]
        public int State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Qualification
        {
            get { return m_Qualification; }
            set { m_Qualification = value; }
        }

        [DBSerializableField(Length = 50)]
        public string NumberFormat
        {
            get { return m_NumberFormat; }
            set { m_NumberFormat = value; }
        }

        [DBSerializableField(Length = 50)]
        public string WorkflowId
        {
            get { return m_WorkflowId; }
            set { m_WorkflowId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string AppointmentsContext
        {
            get { return m_AppointmentsContext; }
            set { m_AppointmentsContext = value; }
        }

        [DBSerializableField()]
        public XmlDocument FieldsConfig
        {
            get { return m_FieldsConfig; }
            set { m_FieldsConfig = value; }
        }

        [DBSerializableField()]
        public XmlDocument ExternalData
        {
            get { return m_ExternalData; }
            set { m_ExternalData = value; }
        }

        [DBSerializableField(Length = 50)]
        public string QuotasTable
        {
            get { return m_QuotasTable; }
            set { m_QuotasTable = value; }
        }

        [DBSerializableField(Length = 50)]
        public string QuotasTimeRelatedField
        {
            get { return m_QuotasTimeRelatedField; }
            set { m_QuotasTimeRelatedField = value; }
        }

        [DBSerializableField()]
        public bool QuotasTimeRelatedFieldIsNow
        {
            get { return m_QuotasTimeRelatedFieldIsNow; }
            set { m_QuotasTimeRelatedFieldIsNow = value; }
        }

        [DBSerializableField()]
        public int QuotasGranularity
        {
            get { return m_QuotasGranularity; }
            set { m_QuotasGranularity = value; }
        }

        [DBSerializableField()]
        public int QuotasMinimumDelay
        {
            get { return m_QuotasMinimumDelay; }
            set { m_QuotasMinimumDelay = value; }
        }

        [DBSerializableField()]
        public int QuotasMaximumDelay
        {
            get { return m_QuotasMaximumDelay; }
            set { m_QuotasMaximumDelay = value; }
        }

        /// <summary>
        /// Active when State is above 0
        /// </summary>
        public bool Active
        {
            get { return m_State > 0; }
        }

        internal AdminAccess m_Admin;
        private DBConnectionProperties m_ConnectionProperties;
        private DataFieldsConfiguration m_DataFieldsConfiguration;

        /// <summary>
        /// Connection to the campaign database, from ConnectionString
        /// </summary>
        public DBConnectionProperties ConnectionProperties
        {
            get
            {
                if (m_ConnectionProperties == null)
                    m_ConnectionProperties = new DBConnectionProperties(m_ConnectionString);
                return m_ConnectionProperties;
            }
        }

        /// <summary>
        /// The database of ConnectionString (its initial catalog)
        /// </summary>
        public string DatabaseName
        {
            get { return string.IsNullOrEmpty(m_ConnectionString) ? null : ConnectionProperties.GetInitialCatalog(); }
        }

        /// <summary>
        /// The fields of the campaign data, read from FieldsConfig
        /// </summary>
        public DataFieldsConfiguration DataFieldsConfiguration
        {
            get
            {
                if (m_DataFieldsConfiguration == null && m_FieldsConfig != null)
                    m_DataFieldsConfiguration = new DataFieldsConfiguration(m_FieldsConfig);
                return m_DataFieldsConfiguration;
            }
        }

        public AppointmentsContext AppointmentsContextValue
        {
            get { return m_Admin != null ? m_Admin.GetAppointmentsContext(m_AppointmentsContext) : null; }
        }

        public List<InboundActivity> InboundActivities
        {
            get { return m_Admin != null ? new List<InboundActivity>(m_Admin.InboundActivities).FindAll(a => string.Equals(a.CampaignId, m_Id, StringComparison.OrdinalIgnoreCase)) : new List<InboundActivity>(); }
        }

        public List<Attachment> Attachments
        {
            get { return m_Admin != null ? m_Admin.GetCampaignItems(m_Admin.m_Attachments, a => a.CampaignId, m_Id) : new List<Attachment>(); }
        }

        public List<PredefinedText> PredefinedTexts
        {
            get { return m_Admin != null ? m_Admin.GetCampaignItems(m_Admin.m_PredefinedTexts, t => t.CampaignId, m_Id) : new List<PredefinedText>(); }
        }

        public List<OutboundActivity> OutboundActivities
        {
            get { return m_Admin != null ? new List<OutboundActivity>(m_Admin.OutboundActivities).FindAll(a => string.Equals(a.CampaignId, m_Id, StringComparison.OrdinalIgnoreCase)) : new List<OutboundActivity>(); }
        }
    }
}
