using System;

namespace ZalriRex.Data
{
  /// <summary>
  /// Database roles; each single flag's name is the SQL role name it grants to
  /// </summary>
  [Flags]
  public enum DbRole
  {
    None = 0,
    Public = 0x1,
    User = 0x2,
    Supervisor = 0x4,
    Administrator = 0x8,
    BelnoliaAdminRole = 0x10,
    Admin = 0x20,
    ConfigurationAdmin = 0x40,
    DataReader = 0x80,
    Reporting = 0x100,
    NodeLowPrivilege = 0x200,
    NodeNormalPrivilege = 0x400,
    NodeHighPrivilege = 0x800,
    Recorder = 0x1000,
    SpecialReader = 0x2000,
    DbReader = 0x4000,
    DbWriter = 0x8000,
    DbOperator = 0x10000,
    DBA = 0x20000,
    Provisionning = 0x40000,
    cr_comm_user = 0x80000,
    cr_client_user = 0x100000,
    cr_integration_user = 0x200000,
    db_owner = 0x400000,
    sysadmin = 0x800000,

    /// <summary>
    /// The roles created in each database of the product (DataManager.CreateDefaultRoles)
    /// </summary>
    BelnoliaRoles = User | Supervisor | Administrator | BelnoliaAdminRole | Admin | ConfigurationAdmin | DataReader | Reporting | NodeLowPrivilege | NodeNormalPrivilege | NodeHighPrivilege,
    All = Public | BelnoliaRoles
  }
}
