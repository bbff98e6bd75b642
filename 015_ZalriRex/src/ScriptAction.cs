using System;

namespace ZalriRex
{
    /// <summary>
    /// What a link of a script page does when the agent follows it (see ScriptHelper.ListLinks).
    /// </summary>
    public enum ScriptAction
    {
        CLOSE = 0,
        MODALDIALOG = 1,
        NAVIGATE = 2,
        QUALIFYANDCLOSE = 3,
        QUALIFY = 4,
        TRANSFER = 5,
        FINALIZETRANSFER = 6,
        FINALIZETRANSFERANDQUALIFY = 7,
        FINALIZETRANSFERQUALIFYANDCLOSE = 8,
        HTTPCALL = 9
    }
}
