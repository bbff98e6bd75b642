using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A document of a campaign the agents may attach to their messages (admin table Attachments)
    /// </summary>
    [DBSerializable(Description = "A document of a campaign the agents may attach to their messages", TableName = "Attachments")]
    public class Attachment
    {
        private string m_Id;
        private string m_CampaignId;
        private string m_Description;
        private string m_Language;
        private int m_CompatibleMedias;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CampaignId
        {
            get { return m_CampaignId; }
            set { m_CampaignId = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Language
        {
            get { return m_Language; }
            set { m_Language = value; }
        }

        [DBSerializableField()]
        public int CompatibleMedias
        {
            get { return m_CompatibleMedias; }
            set { m_CompatibleMedias = value; }
        }

        public MediaType CompatibleMediasValue
        {
            get { return (MediaType)m_CompatibleMedias; }
        }
    }
}
