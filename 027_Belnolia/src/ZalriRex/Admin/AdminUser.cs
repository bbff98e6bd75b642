using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A user of the administration (admin table Users)
    /// </summary>
    [DBSerializable(Description = "A user of the administration", TableName = "Users")]
    public class AdminUser
    {
        private string m_Id;
        private string m_Login;
        private string m_Password;
        private string m_FirstName;
        private string m_LastName;
        private string m_ProfileId;
        private int m_State;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Login
        {
            get { return m_Login; }
            set { m_Login = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Password
        {
            get { return m_Password; }
            set { m_Password = value; }
        }

        [DBSerializableField(Length = 50)]
        public string FirstName
        {
            get { return m_FirstName; }
            set { m_FirstName = value; }
        }

        [DBSerializableField(Length = 50)]
        public string LastName
        {
            get { return m_LastName; }
            set { m_LastName = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ProfileId
        {
            get { return m_ProfileId; }
            set { m_ProfileId = value; }
        }

        [DBSerializableField()]
        public int State
        {
            get { return m_State; }
            set { m_State = value; }
        }
    }
}
