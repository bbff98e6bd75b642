using System;
using ZalriRex.Data;
using System.Collections.Generic;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A script (admin table Scripts)
    /// </summary>
    [DBSerializable(Description = "A script", TableName = "Scripts")]
    public class Script
    {
        private string m_Id;
        private string m_Description;
        private bool m_Active;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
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

        [DBSerializableField()]
        public bool Active
        {
            get { return m_Active; }
            set { m_Active = value; }
        }

        internal AdminAccess m_Admin;
        private List<ScriptPage> m_Pages = new List<ScriptPage>();

        /// <summary>
        /// The pages of the script, in order, once FillItems has read them
        /// </summary>
        public List<ScriptPage> Pages
        {
            get { return m_Pages; }
        }

        /// <summary>
        /// Reads the pages of the script from the admin database (admin table ScriptPages)
        /// </summary>
        public void FillItems()
        {
            if (m_Admin != null)
                m_Pages = m_Admin.GetScriptPages(m_Id);
        }
    }
}
