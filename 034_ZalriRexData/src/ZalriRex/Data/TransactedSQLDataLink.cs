using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ZalriRex.Data
{
    /// <summary>
    /// IDatalink on SQL Server (the reporting database's default type): each call sends one
    /// INSERT or UPDATE with its values as parameters, inside the transaction opened by
    /// BeginTransaction when there is one.
    /// </summary>
    public class TransactedSQLDataLink : IDatalink
    {
        private string m_ConnectionString;
        private bool m_DebugActive;
        private Exception m_LastException;
        private SqlConnection m_TransactionConnection;
        private SqlTransaction m_Transaction;

        public string ConnectionProperties
        {
            get { return m_ConnectionString; }
            set { m_ConnectionString = value; }
        }

        public bool DebugActive
        {
            get { return m_DebugActive; }
            set { m_DebugActive = value; }
        }

        public Exception LastException
        {
            get { return m_LastException; }
        }

        public int Insert(IList fields, IList values, string tableName)
        {
            return Execute(InsertCommand(fields, values, tableName), false);
        }

        public int InsertReturnIdentity(IList fields, IList values, string tableName)
        {
            SqlCommand command = InsertCommand(fields, values, tableName);
            command.CommandText += "; SELECT CAST(SCOPE_IDENTITY() AS int)";
            return Execute(command, true);
        }

        public int Update(IList fields, IList values, string tableName, string condition, params object[] conditionArguments)
        {
            SqlCommand command = new SqlCommand();
            List<string> sets = new List<string>();
            for (int i = 0; i < fields.Count; i++)
            {
                sets.Add(string.Format("[{0}] = @p{1}", fields[i], i));
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            if (conditionArguments != null && conditionArguments.Length > 0)
                condition = string.Format(condition, conditionArguments);
            command.CommandText = string.Format("UPDATE [{0}] SET {1} WHERE {2}", tableName, string.Join(", ", sets), condition);
            return Execute(command, false);
        }

        public void BeginTransaction()
        {
            m_TransactionConnection = new SqlConnection(m_ConnectionString);
            m_TransactionConnection.Open();
            m_Transaction = m_TransactionConnection.BeginTransaction();
        }

        public bool CommitTransaction()
        {
            try
            {
                if (m_Transaction != null)
                    m_Transaction.Commit();
                return true;
            }
            catch (Exception e)
            {
                m_LastException = e;
                return false;
            }
            finally
            {
                m_Transaction = null;
                if (m_TransactionConnection != null)
                    m_TransactionConnection.Close();
                m_TransactionConnection = null;
            }
        }

        private SqlCommand InsertCommand(IList fields, IList values, string tableName)
        {
            SqlCommand command = new SqlCommand();
            List<string> names = new List<string>();
            List<string> parameters = new List<string>();
            for (int i = 0; i < fields.Count; i++)
            {
                names.Add("[" + fields[i] + "]");
                parameters.Add("@p" + i);
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            command.CommandText = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName, string.Join(", ", names), string.Join(", ", parameters));
            return command;
        }

        /// <summary>
        /// Rows affected, or the scalar of an identity insert; -1 on failure.
        /// </summary>
        private int Execute(SqlCommand command, bool scalar)
        {
            SqlConnection connection = m_Transaction != null ? m_TransactionConnection : new SqlConnection(m_ConnectionString);
            try
            {
                command.Connection = connection;
                command.Transaction = m_Transaction;
                if (m_Transaction == null)
                    connection.Open();
                if (m_DebugActive)
                    System.Diagnostics.Trace.WriteLine(command.CommandText, "TransactedSQLDataLink");
                return scalar ? Convert.ToInt32(command.ExecuteScalar()) : command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                m_LastException = e;
                return -1;
            }
            finally
            {
                if (m_Transaction == null)
                    connection.Close();
            }
        }
    }
}
