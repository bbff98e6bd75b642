using System;
using System.Data.SqlClient;

namespace ZalriRex.Data
{
    /// <summary>
    /// Retrieve query whose rows are each then deleted by primary key; a row the delete misses
    /// was taken by another process
    /// </summary>
    public class RetrieveAndDeleteManager : RetrieveManager
    {
        private SqlCommand m_DeleteCommand = new SqlCommand();

        internal RetrieveAndDeleteManager(DataManager dataManager, Table table)
            : base(dataManager, table)
        {
        }

        internal SqlCommand RetrieveCommand
        {
            get { return Command; }
        }

        internal SqlCommand DeleteCommand
        {
            get { return m_DeleteCommand; }
        }

        internal void SetLock(object row)
        {
            m_Table.PrepareDeleteByPkCommand(m_DeleteCommand, row);
        }

        public new object[] Execute()
        {
            return m_DataManager.RetrieveAndDelete(this);
        }
    }
}
