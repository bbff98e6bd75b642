using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A preprocessor, postprocessor or predefined script: an IVR or a script page run for a contact (admin table Preprocessors)
    /// </summary>
    [DBSerializable(Description = "A preprocessor, postprocessor or predefined script: an IVR or a script page run for a contact", TableName = "Preprocessors")]
    public class Preprocessor
    {
        private string m_Id;
        private string m_Description;
        private string m_Resource;
        private string m_Address;
        private string m_DeviceDescription;
        private bool m_SendDtmf;
        private bool m_DropAfter;
        private string m_EditorUrl;
        private string m_EditorParams;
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

        [DBSerializableField(Length = 200)]
        public string Resource
        {
            get { return m_Resource; }
            set { m_Resource = value; }
        }

        [DBSerializableField(Length = 200)]
        public string Address
        {
            get { return m_Address; }
            set { m_Address = value; }
        }

        [DBSerializableField(Length = 500)]
        public string DeviceDescription
        {
            get { return m_DeviceDescription; }
            set { m_DeviceDescription = value; }
        }

        [DBSerializableField()]
        public bool SendDtmf
        {
            get { return m_SendDtmf; }
            set { m_SendDtmf = value; }
        }

        [DBSerializableField()]
        public bool DropAfter
        {
            get { return m_DropAfter; }
            set { m_DropAfter = value; }
        }

        [DBSerializableField(Length = 500)]
        public string EditorUrl
        {
            get { return m_EditorUrl; }
            set { m_EditorUrl = value; }
        }

        [DBSerializableField(Length = 500)]
        public string EditorParams
        {
            get { return m_EditorParams; }
            set { m_EditorParams = value; }
        }

        [DBSerializableField()]
        public bool Active
        {
            get { return m_Active; }
            set { m_Active = value; }
        }
    }
}
