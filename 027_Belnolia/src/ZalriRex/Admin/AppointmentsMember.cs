using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A member of an appointments context (an agent, or an area taken as a member) (admin table AppointmentsMembers)
    /// </summary>
    [DBSerializable(Description = "A member of an appointments context (an agent, or an area taken as a member)", TableName = "AppointmentsMembers")]
    public class AppointmentsMember
    {
        private string m_Id;
        private string m_Context;
        private string m_AreaId;
        private string m_Description;
        private string m_MailboxId;
        private string m_Password;
        private string m_PlanningId;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Context
        {
            get { return m_Context; }
            set { m_Context = value; }
        }

        [DBSerializableField(Length = 50)]
        public string AreaId
        {
            get { return m_AreaId; }
            set { m_AreaId = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 200)]
        public string MailboxId
        {
            get { return m_MailboxId; }
            set { m_MailboxId = value; }
        }

        [DBSerializableField(Length = 100)]
        public string Password
        {
            get { return m_Password; }
            set { m_Password = value; }
        }

        [DBSerializableField(Length = 50)]
        public string PlanningId
        {
            get { return m_PlanningId; }
            set { m_PlanningId = value; }
        }
    }
}
