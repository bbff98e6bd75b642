using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;

namespace ZalriRex.Data
{
  /// <summary>
  /// Properties of a SQL Server connection, layered from several connection strings (a later
  /// Load overrides the keys it holds). Keys prefixed with "Design " (e.g. "Design User ID",
  /// "Design Password", "Design Initial Catalog") override their key for the design connection,
  /// the one used to create and alter databases. "{0}", "{1}"... in the initial catalog are
  /// replaced by the ReplacementList entries, followed by the replacement given to each call.
  /// </summary>
  public class DBConnectionProperties
  {
    private const string DesignPrefix = "Design ";
    private const string InitialCatalogKey = "Initial Catalog";

    private SqlConnectionStringBuilder m_Properties = new SqlConnectionStringBuilder();
    private DbConnectionStringBuilder m_DesignProperties = new DbConnectionStringBuilder();
    private List<string> m_ReplacementList = new List<string>();
    private TransactedConnection m_TransactedDesignConnection = null;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="connectionString">Connection string (may be null)</param>
    public DBConnectionProperties(string connectionString)
    {
      Load(connectionString);
    }

    /// <summary>
    /// Copy constructor
    /// </summary>
    public DBConnectionProperties(DBConnectionProperties connectionProperties)
    {
      m_Properties.ConnectionString = connectionProperties.m_Properties.ConnectionString;
      m_DesignProperties.ConnectionString = connectionProperties.m_DesignProperties.ConnectionString;
      m_ReplacementList.AddRange(connectionProperties.m_ReplacementList);
    }

    /// <summary>
    /// True when a server is given, so a connection can be attempted
    /// </summary>
    public bool SeemsValid
    {
      get { return !string.IsNullOrEmpty(m_Properties.DataSource); }
    }

    /// <summary>
    /// Values replacing {0}, {1}... in the initial catalog, in the order added
    /// </summary>
    public List<string> ReplacementList
    {
      get { return m_ReplacementList; }
    }

    /// <summary>
    /// Loads the keys of a connection string (or a database name) over the current ones; a
    /// malformed string or an unknown key throws the ArgumentException of the connection string
    /// builder
    /// </summary>
    public void Load(string connectionString)
    {
      if (string.IsNullOrEmpty(connectionString))
        return;
      // a bare name is the initial catalog (the agenda loads "Main" when none is set)
      if (connectionString.IndexOf('=') < 0)
        connectionString = InitialCatalogKey + "=" + connectionString;

      DbConnectionStringBuilder b = new DbConnectionStringBuilder();
      b.ConnectionString = connectionString;
      foreach (string key in b.Keys)
      {
        if (key.StartsWith(DesignPrefix, StringComparison.OrdinalIgnoreCase))
        {
          // checks the key against the SqlClient keywords
          new SqlConnectionStringBuilder()[key.Substring(DesignPrefix.Length)] = b[key];
          m_DesignProperties[key.Substring(DesignPrefix.Length)] = b[key];
        }
        else
          m_Properties[key] = b[key];
      }
    }

    private string Replace(string value, string replacement)
    {
      if (string.IsNullOrEmpty(value))
        return value;

      int i = 0;
      for (; i < m_ReplacementList.Count; i++)
        value = value.Replace("{" + i + "}", m_ReplacementList[i]);
      if (replacement != null)
        value = value.Replace("{" + i + "}", replacement);
      return value;
    }

    private SqlConnectionStringBuilder Build(bool design, bool initialCatalog, string replacement, bool? pooling)
    {
      SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(m_Properties.ConnectionString);
      if (design)
      {
        foreach (string key in m_DesignProperties.Keys)
          b[key] = m_DesignProperties[key];
      }
      if (!initialCatalog)
        b.Remove(InitialCatalogKey);
      else if (!string.IsNullOrEmpty(b.InitialCatalog))
        b.InitialCatalog = Replace(b.InitialCatalog, replacement);
      if (pooling.HasValue)
        b.Pooling = pooling.Value;
      return b;
    }

    /// <summary>
    /// Get the initial catalog, null when none is set
    /// </summary>
    public string GetInitialCatalog(string replacement = null)
    {
      string catalog = Build(false, true, replacement, null).InitialCatalog;
      return string.IsNullOrEmpty(catalog) ? null : catalog;
    }

    /// <summary>
    /// Get the initial catalog of the design connection, null when none is set
    /// </summary>
    public string GetDesignInitialCatalog(string replacement = null)
    {
      string catalog = Build(true, true, replacement, null).InitialCatalog;
      return string.IsNullOrEmpty(catalog) ? null : catalog;
    }

    /// <summary>
    /// Get the connection string
    /// </summary>
    /// <param name="replacement">Last replacement value of the initial catalog</param>
    /// <param name="pooling">Pooling to set, null to keep the configured one</param>
    public string GetConnectionString(string replacement = null, bool? pooling = null)
    {
      return Build(false, true, replacement, pooling).ConnectionString;
    }

    /// <summary>
    /// Get the connection string without initial catalog
    /// </summary>
    public string GetConnectionStringNoInitialCatalog(string replacement = null)
    {
      return Build(false, false, replacement, null).ConnectionString;
    }

    /// <summary>
    /// Get the design connection string
    /// </summary>
    public string GetDesignConnectionString(string replacement = null, bool? pooling = null)
    {
      return Build(true, true, replacement, pooling).ConnectionString;
    }

    /// <summary>
    /// Get the design connection string without initial catalog
    /// </summary>
    public string GetDesignConnectionStringNoInitialCatalog(string replacement = null)
    {
      return Build(true, false, replacement, null).ConnectionString;
    }

    public SqlConnection CreateConnection(string replacement = null, bool? pooling = null)
    {
      return new SqlConnection(GetConnectionString(replacement, pooling));
    }

    public SqlConnection CreateConnectionNoInitialCatalog(string replacement = null)
    {
      return new SqlConnection(GetConnectionStringNoInitialCatalog(replacement));
    }

    public SqlConnection CreateDesignConnection(string replacement = null, bool? pooling = null)
    {
      return new SqlConnection(GetDesignConnectionString(replacement, pooling));
    }

    public SqlConnection CreateDesignConnectionNoInitialCatalog(string replacement = null)
    {
      return new SqlConnection(GetDesignConnectionStringNoInitialCatalog(replacement));
    }

    /// <summary>
    /// Tries to open the connection until it succeeds or the timeout is elapsed
    /// </summary>
    /// <param name="timeout">Timeout in milliseconds</param>
    /// <returns>true when the connection could be opened</returns>
    public bool VerifyConnection(int timeout, string replacement = null)
    {
      Stopwatch watch = Stopwatch.StartNew();
      while (true)
      {
        try
        {
          using (SqlConnection connection = CreateConnection(replacement, false))
          {
            connection.Open();
            return true;
          }
        }
        catch (Exception e)
        {
          if (watch.ElapsedMilliseconds >= timeout)
          {
            Trace.WriteLine(e.Message, "DBConnectionProperties");
            return false;
          }
        }
        Thread.Sleep(500);
      }
    }

    /// <summary>
    /// Opens a design connection in a transaction, ended by CommitTransactedOpenedDesignConnection
    /// or RollbackTransactedOpenedDesignConnection
    /// </summary>
    public TransactedConnection GetTransactedOpenedDesignConnection()
    {
      SqlConnection connection = CreateDesignConnection();
      connection.Open();
      m_TransactedDesignConnection = new TransactedConnection(connection);
      return m_TransactedDesignConnection;
    }

    public void CommitTransactedOpenedDesignConnection()
    {
      TransactedConnection transacted = m_TransactedDesignConnection;
      m_TransactedDesignConnection = null;
      if (transacted != null)
        transacted.Commit();
    }

    public void RollbackTransactedOpenedDesignConnection()
    {
      TransactedConnection transacted = m_TransactedDesignConnection;
      m_TransactedDesignConnection = null;
      if (transacted != null)
        transacted.Rollback();
    }
  }
}
