using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A ready-made text of a campaign the agents may insert in their messages, as plain text and
    /// as HTML (admin table PredefinedTexts)
    /// </summary>
    [DBSerializable(Description = "A ready-made text of a campaign the agents may insert in their messages", TableName = "PredefinedTexts")]
    public class PredefinedText
    {
        private string m_Id;
        private string m_CampaignId;
        private string m_Description;
        private string m_Language;
        private int m_CompatibleMedias;
        private string m_TextContent;
        private string m_HtmlContent;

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

        [DBSerializableField(Length = -1)]
        public string TextContent
        {
            get { return m_TextContent; }
            set { m_TextContent = value; }
        }

        [DBSerializableField(Length = -1)]
        public string HtmlContent
        {
            get { return m_HtmlContent; }
            set { m_HtmlContent = value; }
        }

        public MediaType CompatibleMediasValue
        {
            get { return (MediaType)m_CompatibleMedias; }
        }
    }
}
