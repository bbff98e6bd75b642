using System;
using System.Data.SqlClient;

namespace ZalriRex.Data
{
    /// <summary>
    /// Delete query on a managed table (all its rows)
    /// </summary>
    public class DeleteManager
    {
        private DataManager m_DataManager;
        private Table m_Table;

        internal DeleteManager(DataManager dataManager, Table table)
        {
            m_DataManager = dataManager;
            m_Table = table;
        }

        internal SqlCommand Command
        {
            get { return new SqlCommand(string.Format("DELETE FROM {0}", m_Table.Name)); }
        }

        /// <summary>
        /// Runs the delete
        /// </summary>
        /// <returns>Number of rows deleted</returns>
        public int Execute()
        {
            return m_DataManager.Delete(this);
        }
    }
}
