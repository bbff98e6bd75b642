using System;
using ZalriRex.Data;
using System.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A plugin of the agent's client (admin table Plugins)
    /// </summary>
    [DBSerializable(Description = "A plugin of the agent's client", TableName = "Plugins")]
    public class Plugin
    {
        private string m_Id;
        private string m_Description;
        private byte[] m_Icon;
        private int m_CapabilityFlags;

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

        [DBSerializableField(FieldType = SqlDbType.VarBinary, Length = -1)]
        public byte[] Icon
        {
            get { return m_Icon; }
            set { m_Icon = value; }
        }

        [DBSerializableField()]
        public int CapabilityFlags
        {
            get { return m_CapabilityFlags; }
            set { m_CapabilityFlags = value; }
        }

        public PluginCapabilities Capabilities
        {
            get { return (PluginCapabilities)m_CapabilityFlags; }
        }
    }
}
