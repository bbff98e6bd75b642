using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A phone (admin table Phones)
    /// </summary>
    [DBSerializable(Description = "A phone", TableName = "Phones")]
    public class Phone : AdminObject
    {
        private string m_Id;
        private string m_Code;
        private string m_ShortCode;
        private string m_Description;
        private string m_Address;
        private string m_UserAgent;
        private string m_LocationId;
        private string m_ResourceId;
        private string m_AgentAssociation;
        private string m_CallerIdentification;
        private bool m_Register;
        private bool m_KeepConnected;
        private bool m_AutoAnswer;
        private int m_AutoAnswerDelay;
        private bool m_IntegratedSoftphone;
        private bool m_ExternalLine;
        private string m_GroupKey;
        private int m_State;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public override string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Code
        {
            get { return m_Code; }
            set { m_Code = value; }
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

        [DBSerializableField(Length = 200)]
        public string Address
        {
            get { return m_Address; }
            set { m_Address = value; }
        }

        [DBSerializableField(Length = 200)]
        public string UserAgent
        {
            get { return m_UserAgent; }
            set { m_UserAgent = value; }
        }

        [DBSerializableField(Length = 50)]
        public string LocationId
        {
            get { return m_LocationId; }
            set { m_LocationId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ResourceId
        {
            get { return m_ResourceId; }
            set { m_ResourceId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string AgentAssociation
        {
            get { return m_AgentAssociation; }
            set { m_AgentAssociation = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CallerIdentification
        {
            get { return m_CallerIdentification; }
            set { m_CallerIdentification = value; }
        }

        [DBSerializableField()]
        public bool Register
        {
            get { return m_Register; }
            set { m_Register = value; }
        }

        [DBSerializableField()]
        public bool KeepConnected
        {
            get { return m_KeepConnected; }
            set { m_KeepConnected = value; }
        }

        [DBSerializableField()]
        public bool AutoAnswer
        {
            get { return m_AutoAnswer; }
            set { m_AutoAnswer = value; }
        }

        [DBSerializableField()]
        public int AutoAnswerDelay
        {
            get { return m_AutoAnswerDelay; }
            set { m_AutoAnswerDelay = value; }
        }

        [DBSerializableField()]
        public bool IntegratedSoftphone
        {
            get { return m_IntegratedSoftphone; }
            set { m_IntegratedSoftphone = value; }
        }

        [DBSerializableField()]
        public bool ExternalLine
        {
            get { return m_ExternalLine; }
            set { m_ExternalLine = value; }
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

        /// <summary>
        /// Active when State is above 0
        /// </summary>
        public bool Active
        {
            get { return m_State > 0; }
        }

        internal AdminAccess m_Admin;

        /// <summary>
        /// The location of the phone: its own, else the one of its resource
        /// </summary>
        public string ComputedLocationId
        {
            get
            {
                if (!string.IsNullOrEmpty(m_LocationId) || m_Admin == null)
                    return m_LocationId;
                Resource resource = m_Admin.GetResource(m_ResourceId);
                return resource != null ? resource.LocationId : null;
            }
        }
    }
}
