using System;
using System.Data.SqlClient;

namespace ZalriRex.Data
{
    /// <summary>
    /// Retrieve query whose rows are each then locked: updated, by primary key, with the values
    /// of LockObject; a row the update misses was taken by another process
    /// </summary>
    public class RetrieveAndLockManager : RetrieveManager
    {
        private SqlCommand m_UpdateCommand = new SqlCommand();

        internal RetrieveAndLockManager(DataManager dataManager, Table table)
            : base(dataManager, table)
        {
        }

        /// <summary>
        /// Object holding the values a locked row gets
        /// </summary>
        public object LockObject { get; set; }

        internal SqlCommand RetrieveCommand
        {
            get { return Command; }
        }

        internal SqlCommand UpdateCommand
        {
            get { return m_UpdateCommand; }
        }

        internal void SetLock(object row)
        {
            m_Table.PrepareUpdateCommand(m_UpdateCommand, row, LockObject, new string[0]);
        }

        public new object[] Execute()
        {
            return m_DataManager.RetrieveAndLock(this);
        }
    }
}
