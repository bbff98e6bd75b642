using System;
using System.Data.SqlClient;

namespace ZalriRex.Data
{
    /// <summary>
    /// Update query of an object, found by its primary key, in a managed table
    /// </summary>
    public class UpdateManager
    {
        private DataManager m_DataManager;
        private Table m_Table;
        private object m_Object = null;

        internal UpdateManager(DataManager dataManager, Table table)
        {
            m_DataManager = dataManager;
            m_Table = table;
        }

        /// <summary>
        /// Sets the object the next Execute writes
        /// </summary>
        public void SetObject(object obj)
        {
            m_Object = obj;
        }

        internal SqlCommand Command
        {
            get
            {
                SqlCommand command = new SqlCommand();
                m_Table.PrepareUpdateCommand(command, m_Object, m_Object, new string[0]);
                return command;
            }
        }

        /// <summary>
        /// Runs the update
        /// </summary>
        /// <returns>Number of rows updated</returns>
        public int Execute()
        {
            return m_DataManager.Update(this);
        }
    }
}
