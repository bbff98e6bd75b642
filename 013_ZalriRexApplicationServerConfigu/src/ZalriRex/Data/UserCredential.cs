using System;
using System.Diagnostics;
using System.Security.Principal;

namespace ZalriRex.Data
{
  /// <summary>
  /// A database credential of a domain (http.config: &lt;credentials&gt;&lt;add key credential
  /// roles autocreate/&gt;&lt;/credentials&gt;). The credential is "user:password"; a user written
  /// "domain\user" is a Windows account.
  /// </summary>
  public class UserCredential
  {
    public string Key { get; private set; }

    public string User { get; private set; }

    public string Password { get; private set; }

    /// <summary>
    /// Windows domain (or machine) of a Windows account, null for a SQL login
    /// </summary>
    public string Domain { get; private set; }

    public DbRole Roles { get; private set; }

    public AutoCreateLevel AutoCreate { get; private set; }

    public bool IsWindowsUser
    {
      get { return !string.IsNullOrEmpty(Domain); }
    }

    /// <summary>
    /// True when the Windows account is known to this machine
    /// </summary>
    public bool IsExistingWindowsUser
    {
      get
      {
        if (!IsWindowsUser) return false;
        try
        {
          new NTAccount(Domain, User).Translate(typeof(SecurityIdentifier));
          return true;
        }
        catch
        {
          return false;
        }
      }
    }

    public static UserCredential ParseUserCredential(string key, string credential, DbRole roles, AutoCreateLevel autoCreate)
    {
      UserCredential uc = new UserCredential();
      uc.Key = key;
      uc.Roles = roles;
      uc.AutoCreate = autoCreate;
      string user = credential ?? string.Empty;
      int sep = user.IndexOf(':');
      if (sep >= 0)
      {
        uc.Password = user.Substring(sep + 1);
        user = user.Substring(0, sep);
      }
      int dom = user.IndexOf('\\');
      if (dom >= 0)
      {
        uc.Domain = user.Substring(0, dom);
        user = user.Substring(dom + 1);
      }
      uc.User = user;
      return uc;
    }

    /// <summary>
    /// Creates the Windows account (local accounts only); a failure is traced
    /// </summary>
    public void CreateWindowUser()
    {
      try
      {
        ProcessStartInfo psi = new ProcessStartInfo("net", string.Format("user \"{0}\" \"{1}\" /add", User, Password));
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using (Process p = Process.Start(psi))
        {
          p.WaitForExit();
          if (p.ExitCode != 0) Trace.WriteLine(string.Format("Unable to create Windows user {0}\\{1}", Domain, User), "UserCredential");
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex.ToString(), "UserCredential");
      }
    }
  }
}
