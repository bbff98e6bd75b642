using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// The _IvrMenuDescription table, filled and read by the reporting scripts, which are not part
    /// of this build; no column of it is known here.
    /// </summary>
    [Serializable]
    [DBSerializable]
    public class db_IvrMenuDescription
    {
    }
}
