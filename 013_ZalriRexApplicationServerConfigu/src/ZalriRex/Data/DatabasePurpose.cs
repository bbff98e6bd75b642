using System;

namespace ZalriRex.Data
{
  /// <summary>
  /// What a database created by the server is used for
  /// </summary>
  public enum DatabasePurpose
  {
    All = 0,
    NodeState,
    DataLogging,
    Reporting,
    ReportingLogging,
    Statistics,
    Supervision,
    DispatcherLink,
    BlackList,
    Blacklist = BlackList,
    StarterPack
  }
}
