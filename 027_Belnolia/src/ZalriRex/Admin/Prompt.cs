using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A prompt, one file per language (admin table Prompts)
    /// </summary>
    [DBSerializable(Description = "A prompt, one file per language", TableName = "Prompts")]
    public class Prompt
    {
        private string m_Id;
        private string m_ShortCode;
        private string m_Description;
        private string m_Language;
        private string m_Path;
        private string m_RelativePath;
        private string m_MohClass;
        private bool m_Active;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ShortCode
        {
            get { return m_ShortCode; }
            set { m_ShortCode = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 10)]
        public string Language
        {
            get { return m_Language; }
            set { m_Language = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Path
        {
            get { return m_Path; }
            set { m_Path = value; }
        }

        [DBSerializableField(Length = 500)]
        public string RelativePath
        {
            get { return m_RelativePath; }
            set { m_RelativePath = value; }
        }

        [DBSerializableField(Length = 50)]
        public string MohClass
        {
            get { return m_MohClass; }
            set { m_MohClass = value; }
        }

        [DBSerializableField()]
        public bool Active
        {
            get { return m_Active; }
            set { m_Active = value; }
        }
    }
}
