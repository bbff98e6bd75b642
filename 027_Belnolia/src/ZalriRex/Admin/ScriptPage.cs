using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A page of a script (admin table ScriptPages)
    /// </summary>
    [DBSerializable(Description = "A page of a script", TableName = "ScriptPages")]
    public class ScriptPage
    {
        private string m_Id;
        private string m_ScriptId;
        private int m_PageOrder;
        private string m_Description;
        private string m_Content;
        private string m_Links;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ScriptId
        {
            get { return m_ScriptId; }
            set { m_ScriptId = value; }
        }

        [DBSerializableField()]
        public int PageOrder
        {
            get { return m_PageOrder; }
            set { m_PageOrder = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 4000)]
        public string Content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }

        [DBSerializableField(Length = 4000)]
        public string Links
        {
            get { return m_Links; }
            set { m_Links = value; }
        }
    }
}
