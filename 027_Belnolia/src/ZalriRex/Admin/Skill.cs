using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A skill or a language agents have and activities ask for (admin table Skills)
    /// </summary>
    [DBSerializable(Description = "A skill or a language agents have and activities ask for", TableName = "Skills")]
    public class Skill
    {
        private string m_Id;
        private string m_Description;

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
    }
}
