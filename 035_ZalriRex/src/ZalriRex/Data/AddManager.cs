using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ZalriRex.Data
{
    /// <summary>
    /// Insert query of objects into a managed table
    /// </summary>
    public class AddManager
    {
        private DataManager m_DataManager;
        private Table m_Table;
        private bool m_AllFields = false;
        private bool m_CheckPKBeforeInsert = false;
        private object m_Object = null;

        internal AddManager(DataManager dataManager, Table table)
        {
            m_DataManager = dataManager;
            m_Table = table;
        }

        /// <summary>
        /// When set, a row whose primary key already exists is not inserted (0 rows affected)
        /// </summary>
        public bool CheckPKBeforeInsert
        {
            get { return m_CheckPKBeforeInsert; }
            set { m_CheckPKBeforeInsert = value; }
        }

        /// <summary>
        /// Inserts every field of the table
        /// </summary>
        public void AddAllFields()
        {
            m_AllFields = true;
        }

        /// <summary>
        /// Sets the object the next Execute inserts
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
                List<string> ignore = new List<string>();
                if (!m_AllFields)
                {
                    // the server fills identity and computed columns
                    foreach (Field fld in m_Table.m_Fields)
                        if (fld.IsIdentity || fld.IsComputed)
                            ignore.Add(fld.PropertyInfo.Name);
                }
                m_Table.PrepareAddCommand(command, m_Object, ignore.ToArray(), true);
                if (m_CheckPKBeforeInsert && m_Table.m_PrimaryKey != null && m_Table.m_PrimaryKey.Fields.Length > 0)
                {
                    List<string> keys = new List<string>();
                    foreach (string key in m_Table.m_PrimaryKey.Fields)
                        keys.Add(command.Parameters.Contains("@" + key) ? key + "=@" + key : key + " is null");
                    command.CommandText = string.Format("IF NOT EXISTS (SELECT * FROM {0} WHERE {1}) {2}", m_Table.Name, string.Join(" AND ", keys.ToArray()), command.CommandText);
                }
                return command;
            }
        }

        /// <summary>
        /// Inserts the object set
        /// </summary>
        /// <returns>Number of rows inserted</returns>
        public int Execute()
        {
            return m_DataManager.Add(this);
        }
    }
}
