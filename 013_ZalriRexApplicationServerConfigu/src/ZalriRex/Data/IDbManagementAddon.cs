using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using ZalriRex.ApplicationServer;

namespace ZalriRex.Data
{
  /// <summary>
  /// Extension of the database management, told of each database the server creates
  /// (the domain's "dbmanagementaddontype", BaseDbManagement by default)
  /// </summary>
  public interface IDbManagementAddon
  {
    /// <summary>
    /// Initializes the manager with the domain and the credentials of its settings
    /// </summary>
    void Init(string domain, IEnumerable<UserCredential> userCredentials);

    /// <summary>
    /// Called on the open connection of a database just created, switched to it
    /// </summary>
    void DatabaseCreated(SqlConnection connection, DatabasePurpose purpose);
  }
}
