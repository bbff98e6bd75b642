using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// The _Log_RunStoreProc table, written by the reporting scripts, which are not part of this
    /// build; no column of it is known here.
    /// </summary>
    [Serializable]
    [DBSerializable]
    public class db_Log_RunStoreProc
    {
    }
}
