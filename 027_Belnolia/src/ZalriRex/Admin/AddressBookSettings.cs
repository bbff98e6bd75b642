using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// The address book of a qualification, an activity, an agent or a team (admin table
    /// AddressBookSettings): Action 0 (allowed) lets the agent type other destinations, 1
    /// (denied) limits him to the book
    /// </summary>
    [DBSerializable(Description = "The address book of a qualification, an activity, an agent or a team", TableName = "AddressBookSettings")]
    public class AddressBookSettings
    {
        private string m_Id;
        private string m_OwnerId;
        private string m_AddressBookId;
        private int m_Action;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string OwnerId
        {
            get { return m_OwnerId; }
            set { m_OwnerId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string AddressBookId
        {
            get { return m_AddressBookId; }
            set { m_AddressBookId = value; }
        }

        [DBSerializableField()]
        public int Action
        {
            get { return m_Action; }
            set { m_Action = value; }
        }
    }
}
