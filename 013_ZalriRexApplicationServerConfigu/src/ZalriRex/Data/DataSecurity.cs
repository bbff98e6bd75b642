/*
 * Builds database connection properties for a domain and application, expanding
 * {{Credential.key.user}} and {{Credential.key.password}} placeholders from the domain's
 * credentials. It also provisions SQL Server logins, database users, role memberships and default
 * databases for configured credentials when a database is created. The connection properties come
 * from three strings loaded in a fixed order, and the domain id and application id are then
 * appended to ReplacementList. BaseDbManagement needs Init to supply credentials before
 * DatabaseCreated does anything. Each provisioning step catches and traces its own exceptions, so
 * a failed step does not stop the later steps or the remaining credentials.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using ZalriRex.ApplicationServer;

namespace ZalriRex.Data
{
  public static class DBConnectionHelper
  {

    /// <summary>
    /// Loads the domain connection string, then the domain's extended string, then the application
    /// setting under connectionStringKey, each after placeholder expansion. It then appends the
    /// domain id and the application id to ReplacementList in that order.
    /// </summary>
    public static DBConnectionProperties GetDBConnectionProperties(ApplicationServer.Configuration.HttpDomainSettings domainSettings, ApplicationServer.IApplicationDefinition appDefinition, string connectionStringKey = "connectionString")
    {
      DBConnectionProperties cp = new DBConnectionProperties(ProcessReplacements(domainSettings.ConnectionString, domainSettings));
      cp.Load(ProcessReplacements(domainSettings.ExtendedConnectionString, domainSettings));
      cp.Load(ProcessReplacements(appDefinition.Settings[connectionStringKey], domainSettings));
      cp.ReplacementList.Add(domainSettings.Domain.DomainId);
      cp.ReplacementList.Add(appDefinition.ApplicationID);
      return cp;
    }

    /// <summary>
    /// Uses the same layering as the overload above, but takes the application id and its
    /// connection string directly instead of reading them from an application definition.
    /// </summary>
    public static DBConnectionProperties GetDBConnectionProperties(ApplicationServer.Configuration.HttpDomainSettings domainSettings, string appId, string connectionString)
    {
      DBConnectionProperties cp = new DBConnectionProperties(ProcessReplacements(domainSettings.ConnectionString, domainSettings));
      cp.Load(ProcessReplacements(domainSettings.ExtendedConnectionString, domainSettings));
      cp.Load(ProcessReplacements(connectionString, domainSettings));
      cp.ReplacementList.Add(domainSettings.Domain.DomainId);
      cp.ReplacementList.Add(appId);
      return cp;
    }

    private static string ProcessReplacements(string strConnection, ApplicationServer.Configuration.HttpDomainSettings domainSettings)
    {
      // Null passes through unchanged, so an absent extended or application string reaches Load as
      // null.
      if (strConnection == null) return strConnection;
      // The lazy "+?" ends each match at the first "}}", so "{{a}}x{{b}}" gives two matches rather
      // than one spanning both.
      System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex("({{.+?}})");
      strConnection = regEx.Replace(strConnection, m => GenerateReplacement(m.Value, domainSettings));
      return strConnection;
    }

    private static string GenerateReplacement(string strValue, ApplicationServer.Configuration.HttpDomainSettings domainSettings)
    {
      //{{Credential.app.user}} 
      var parts = strValue.Split(new char[] { '.', '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
      // Any placeholder that is not exactly three parts led by "credential" (in any case) is left
      // as written.
      if (parts.Length == 3 && parts[0].Equals("credential", StringComparison.InvariantCultureIgnoreCase))
      {
        // Keys are compared case-insensitively, and the first credential with a matching key wins.
        var cred = domainSettings.Credentials.FirstOrDefault(c=>c.Key.Equals(parts[1], StringComparison.InvariantCultureIgnoreCase));
        if (cred != null)
        {
          if (parts[2].Equals("user", StringComparison.InvariantCultureIgnoreCase))
          {
            return cred.User;
          }
          else if (parts[2].Equals("password", StringComparison.InvariantCultureIgnoreCase))
          {
            return cred.Password;
          }
        }
      }
      // Unknown keys, fields other than user or password, and other placeholders come back as the
      // original text, braces included.
      return strValue;
    }
  }

  /// <summary>
  /// Represents the class implenting IDbManagement addon
  /// </summary>
  public class BaseDbManagement : MarshalByRefObject, IDbManagementAddon
  {
    /// <summary>
    /// Init sets this property, and DatabaseCreated does nothing while it is null.
    /// </summary>
    protected IEnumerable<UserCredential> UserCredentials { get; set; }

    /// <summary>
    /// Initializes the manager
    /// </summary>
    /// <param name="domain">Current domain</param>
    /// <param name="userCredentials">User credentials</param>
    public virtual void Init(string domain, IEnumerable<UserCredential> userCredentials)
    {
      UserCredentials = userCredentials;
    }

    /// <summary>
    /// Receives a connection to a newly created database. For each credential whose roles qualify
    /// it for this purpose, it runs up to four independent steps: server login, database user, role
    /// membership and default database. Each step is gated by its own AutoCreate flag.
    /// </summary>
    public virtual void DatabaseCreated(SqlConnection connection, DatabasePurpose purpose)
    {
      if (UserCredentials != null)
      {
        foreach (var uc in UserCredentials)
        {
          bool Apply = false;
          // Admin or DataReader qualifies for any purpose. A credential with only
          // ConfigurationAdmin qualifies for NodeState but not for DataLogging or
          // ReportingLogging. A credential with no qualifying role is skipped entirely.
          if (uc.Roles.HasFlag(DbRole.Admin) || uc.Roles.HasFlag(DbRole.DataReader))
          { // Admin or DataReader goes into all DBs
            Apply = true;
          }
          else if (uc.Roles.HasFlag(DbRole.ConfigurationAdmin))
          {
            if (!(purpose == DatabasePurpose.DataLogging || purpose == DatabasePurpose.ReportingLogging))
            { // ConfigurationAdmin does not go into logging dbs
              Apply = true;
            }
          }

          if (Apply)
          {

            if (uc.IsWindowsUser)
            {
              if (!uc.IsExistingWindowsUser && uc.AutoCreate.HasFlag(AutoCreateLevel.CreateWindowsAccount))
              {
                //try to create user
                uc.CreateWindowUser();
              }

              try
              {//see if user exists
                // A Windows login is created only when CreateLogins is set and either the account
                // exists or CreateWindowsAccount was not requested; otherwise the message below is
                // traced.
                if ((uc.IsExistingWindowsUser || !uc.AutoCreate.HasFlag(AutoCreateLevel.CreateWindowsAccount)) && uc.AutoCreate.HasFlag(AutoCreateLevel.CreateLogins))
                {
                  using (var cmd = connection.CreateCommand())
                  {
                    cmd.CommandText = "select name from sys.server_principals where type = 'U' and name=@name";
                    cmd.Parameters.AddWithValue("@name", string.Format("{0}\\{1}", uc.Domain, uc.User));
                    var r = cmd.ExecuteScalar();
                    if (r == null || r == DBNull.Value)
                    {
                      // CREATE LOGIN cannot take its name as a parameter, so the name is wrapped
                      // with quotename and run as dynamic SQL. The reused command still carries
                      // @name alongside @user.
                      cmd.CommandText = "declare @cmd varchar(250);set @cmd ='CREATE LOGIN ' + quotename(@user) + ' FROM WINDOWS'; EXEC(@cmd)";
                      cmd.Parameters.AddWithValue("@user", string.Format("{0}\\{1}", uc.Domain, uc.User));
                      cmd.ExecuteNonQuery();
                    }
                  }
                }
                else
                {
                  Trace.WriteLine(string.Format("Aborting user creation {0} because current context does not have right to create a new user", uc.User),"BaseDbManagement");
                }
              }
              catch (Exception ex)
              {
                Trace.WriteLine(ex.ToString(), "BaseDbManagementAddon");
              }
            }
            else
            {
              if (uc.AutoCreate.HasFlag(AutoCreateLevel.CreateLogins))
              {
                //see if user exists
                try
                {
                  using (var cmd = connection.CreateCommand())
                  {
                    // Type 'S' limits the lookup to SQL logins.
                    cmd.CommandText = "select name from sys.server_principals where type = 'S' and name=@name";
                    cmd.Parameters.AddWithValue("@name", string.Format("{0}", uc.User));
                    var r = cmd.ExecuteScalar();
                    if (r == null || r == DBNull.Value)
                    {
                      // The password is embedded as a string literal through quotename(@pwd,
                      // ''''), and expiration and policy checks are turned off for the login.
                      cmd.CommandText = "declare @cmd varchar(250);set @cmd ='CREATE LOGIN ' + quotename(@user) + ' WITH PASSWORD=N' + quotename(@pwd, '''') + ', CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF'; EXEC(@cmd)";
                      cmd.Parameters.AddWithValue("@user", string.Format("{0}", uc.User));
                      cmd.Parameters.AddWithValue("@pwd", string.Format("{0}", uc.Password));
                      cmd.ExecuteNonQuery();
                    }
                  }
                }
                catch (Exception ex)
                {
                  Trace.WriteLine(ex.ToString(), "BaseDbManagementAddon");
                }
              }
            }
            if (uc.AutoCreate.HasFlag(AutoCreateLevel.CreateUser))
            {
              try
              {
                using (var cmd = connection.CreateCommand())
                {
                  // No existence check is made first, so if the user already exists the statement
                  // throws, and the exception is caught and traced below.
                  cmd.CommandText = "declare @cmd nvarchar(max);set @cmd ='CREATE USER ' + quotename(@user) + ' FOR LOGIN ' + quotename(@user); EXEC(@cmd)";
                  if (uc.IsWindowsUser)
                  {
                    //Note: assuming user is already created
                    cmd.Parameters.AddWithValue("@user", string.Format("{0}\\{1}", uc.Domain, uc.User));
                  }
                  else
                  {
                    cmd.Parameters.AddWithValue("@user", string.Format("{0}", uc.User));
                  }
                  cmd.ExecuteNonQuery();
                }
              }
              catch (Exception ex)
              {
                Trace.WriteLine(ex.ToString(), "BaseDbManagementAddon");
              }
            }
            if (uc.AutoCreate.HasFlag(AutoCreateLevel.AssignRoles))
            {
              try
              {
                using (var cmd = connection.CreateCommand())
                {
                  // The two parameters are created once and reused for every call. Each role
                  // yielded by ToEnumerable gives one sp_addrolemember call, with the role's enum
                  // name used as the database role. Because the catch sits outside the loop, a
                  // failure on one role skips the roles after it.
                  cmd.CommandText = "sp_addrolemember @role, @user";
                  cmd.Parameters.Add(cmd.CreateParameter());
                  cmd.Parameters[0].ParameterName = "@role";
                  cmd.Parameters[0].DbType = DbType.String;
                  cmd.Parameters.Add(cmd.CreateParameter());
                  cmd.Parameters[1].ParameterName = "@user";
                  cmd.Parameters[1].DbType = DbType.String;
                  foreach (var r in uc.Roles.ToEnumerable())
                  {
                    cmd.Parameters[0].Value = r.ToString();
                    cmd.Parameters[1].Value = uc.IsWindowsUser ? string.Format("{0}\\{1}", uc.Domain, uc.User) : uc.User.ToString();
                    cmd.ExecuteNonQuery();
                  }
                }
              }
              catch (Exception ex)
              {
                Trace.WriteLine(ex.ToString(), "BaseDbManagementAddon");
              }
            }
            if (uc.AutoCreate.HasFlag(AutoCreateLevel.SetDefaultDatabase))
            {
              // ConfigurationAdmin is tested with equality, so the default database is set for
              // NodeState only when it is the sole role. For Reporting, the Admin flag is enough.
              if ((purpose == DatabasePurpose.NodeState && uc.Roles == DbRole.ConfigurationAdmin) ||
                (purpose == DatabasePurpose.Reporting && uc.Roles.HasFlag(DbRole.Admin)))
              {
                // Skips Windows credentials whose account does not exist, unless CreateLogins was
                // requested.
                if (!uc.IsWindowsUser || uc.IsExistingWindowsUser || uc.AutoCreate.HasFlag(AutoCreateLevel.CreateLogins))
                {
                  try
                  {
                    using (var cmd = connection.CreateCommand())
                    {
                      cmd.CommandText = "declare @cmd varchar(250);set @cmd ='ALTER LOGIN ' + quotename(@user) + ' WITH DEFAULT_DATABASE=' + quotename(@db); EXEC(@cmd)";
                      // The default database is the one this connection points at, which is the
                      // newly created database.
                      cmd.Parameters.AddWithValue("@db", string.Format("{0}", connection.Database));
                      if (!uc.IsWindowsUser)
                        cmd.Parameters.AddWithValue("@user", string.Format("{0}", uc.User));
                      else
                        cmd.Parameters.AddWithValue("@user", string.Format("{0}\\{1}", uc.Domain, uc.User));
                      cmd.ExecuteNonQuery();
                    }
                  }
                  catch (Exception ex)
                  {
                    Trace.WriteLine(ex.ToString(), "BaseDbManagementAddon");
                  }
                }
              }
            }
          }
        }
      }
    }
  }
}
