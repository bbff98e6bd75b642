using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// An entry of an address book (admin table AddressBookEntries): a number, e-mail and IM
    /// address of its own, or the agent, queue, activity or team named by Target; Goals limits it
    /// to some AddressBookGoal (0: every goal)
    /// </summary>
    [DBSerializable(Description = "An entry of an address book", TableName = "AddressBookEntries")]
    public class AddressBookEntry
    {
        private string m_Id;
        private string m_AddressBookId;
        private int m_Type;
        private string m_Target;
        private string m_ShortCode;
        private string m_Description;
        private string m_Category;
        private string m_Phone;
        private string m_Email;
        private string m_IMAddress;
        private int m_Goals;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string AddressBookId
        {
            get { return m_AddressBookId; }
            set { m_AddressBookId = value; }
        }

        [DBSerializableField()]
        public int Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Target
        {
            get { return m_Target; }
            set { m_Target = value; }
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

        [DBSerializableField(Length = 100)]
        public string Category
        {
            get { return m_Category; }
            set { m_Category = value; }
        }

        [DBSerializableField(Length = 100)]
        public string Phone
        {
            get { return m_Phone; }
            set { m_Phone = value; }
        }

        [DBSerializableField(Length = 200)]
        public string Email
        {
            get { return m_Email; }
            set { m_Email = value; }
        }

        [DBSerializableField(Length = 200)]
        public string IMAddress
        {
            get { return m_IMAddress; }
            set { m_IMAddress = value; }
        }

        [DBSerializableField()]
        public int Goals
        {
            get { return m_Goals; }
            set { m_Goals = value; }
        }

        public AddressBookEntryType TypeValue
        {
            get { return (AddressBookEntryType)m_Type; }
        }
    }
}
