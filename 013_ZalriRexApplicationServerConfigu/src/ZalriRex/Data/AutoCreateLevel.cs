using System;

namespace ZalriRex.Data
{
  /// <summary>
  /// What BaseDbManagement may create for a configured credential (http.config credentials
  /// "autocreate"; All when not given)
  /// </summary>
  [Flags]
  public enum AutoCreateLevel
  {
    CreateWindowsAccount = 0x1,
    CreateLogins = 0x2,
    CreateUser = 0x4,
    AssignRoles = 0x8,
    SetDefaultDatabase = 0x10,
    All = CreateWindowsAccount | CreateLogins | CreateUser | AssignRoles | SetDefaultDatabase
  }
}
