using System;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Content flags of an e-mail contact (its "@@ContentType"): a draft is a mail the agent
    /// writes, closed without being sent.
    /// </summary>
    [Flags]
    public enum EmailContentType
    {
        None = 0,
        Draft = 1
    }
}
