using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ZalriRex.Data
{
    /// <summary>
    /// Retrieve query on a managed table: filters on properties, joined by bool operations and
    /// grouped in parentheses, e.g. BeginGroup, AddFilter("A", 1), AddBoolOperation(And),
    /// AddFilter("B", "x"), EndGroup gives "SELECT TOP n * FROM T WHERE (A=@p0 AND B=@p1)"
    /// </summary>
    public class RetrieveManager
    {
        private static readonly string[] Operators = { "=", ">", ">=", "<", "<=" };

        internal DataManager m_DataManager;
        internal Table m_Table;
        private int m_MaxRecords = int.MaxValue;
        private List<string> m_Where = new List<string>();
        private List<SqlParameter> m_Parameters = new List<SqlParameter>();

        internal RetrieveManager(DataManager dataManager, Table table)
        {
            m_DataManager = dataManager;
            m_Table = table;
        }

        /// <summary>
        /// Get or set the maximum number of rows returned
        /// </summary>
        public int MaxRecords
        {
            get { return m_MaxRecords; }
            set { m_MaxRecords = value; }
        }

        public void BeginGroup()
        {
            m_Where.Add("(");
        }

        public void EndGroup()
        {
            m_Where.Add(")");
        }

        public void AddBoolOperation(BoolOperation operation)
        {
            m_Where.Add(operation == BoolOperation.And ? " AND " : " OR ");
        }

        /// <summary>
        /// Adds a condition on the column of a property; a null value tests "is null"
        /// </summary>
        public void AddFilter(string propertyName, object value, SelectionOperation operation = SelectionOperation.Equal)
        {
            foreach (Field fld in m_Table.m_Fields)
            {
                if (fld.PropertyInfo.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    if (value == null)
                    {
                        m_Where.Add(fld.Name + " is null");
                        return;
                    }
                    SqlParameter param = new SqlParameter("@p" + m_Parameters.Count, fld.DbType);
                    if (fld.Size > 0)
                        param.Size = fld.Size;
                    param.Value = value;
                    m_Parameters.Add(param);
                    m_Where.Add(fld.Name + Operators[(int)operation] + param.ParameterName);
                    return;
                }
            }
            throw new ArgumentException(string.Format("{0} is not a field of {1}", propertyName, m_Table.Name), "propertyName");
        }

        /// <summary>
        /// The command of the query
        /// </summary>
        internal SqlCommand Command
        {
            get
            {
                SqlCommand command = new SqlCommand();
                m_Table.PrepareRetrieveCommand(command, m_MaxRecords, null, null, null, null);
                if (m_Where.Count > 0)
                {
                    command.CommandText = string.Format("SELECT TOP {0} * FROM {1} WHERE {2}", m_MaxRecords, m_Table.Name, string.Concat(m_Where.ToArray()));
                    foreach (SqlParameter param in m_Parameters)
                        command.Parameters.Add(((ICloneable)param).Clone());
                }
                return command;
            }
        }

        /// <summary>
        /// Runs the query
        /// </summary>
        /// <returns>The objects read</returns>
        public object[] Execute()
        {
            return m_DataManager.Retrieve(this);
        }
    }
}
