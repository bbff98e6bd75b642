using System;
using System.Data.SqlClient;

namespace ZalriRex.Data
{
  /// <summary>
  /// An open connection and the transaction its commands run in
  /// </summary>
  public class TransactedConnection
  {
    private SqlConnection m_Connection;
    private SqlTransaction m_Transaction;

    /// <summary>
    /// Begins a transaction on an open connection
    /// </summary>
    public TransactedConnection(SqlConnection connection)
    {
      m_Connection = connection;
      m_Transaction = connection.BeginTransaction();
    }

    public SqlConnection Connection
    {
      get { return m_Connection; }
    }

    public SqlTransaction Transaction
    {
      get { return m_Transaction; }
    }

    /// <summary>
    /// Creates a command enlisted in the transaction
    /// </summary>
    public SqlCommand CreateCommand()
    {
      SqlCommand command = m_Connection.CreateCommand();
      command.Transaction = m_Transaction;
      return command;
    }

    /// <summary>
    /// Commits the transaction and closes the connection
    /// </summary>
    public void Commit()
    {
      try
      {
        m_Transaction.Commit();
      }
      finally
      {
        m_Connection.Close();
      }
    }

    /// <summary>
    /// Rolls the transaction back and closes the connection
    /// </summary>
    public void Rollback()
    {
      try
      {
        m_Transaction.Rollback();
      }
      finally
      {
        m_Connection.Close();
      }
    }
  }
}
