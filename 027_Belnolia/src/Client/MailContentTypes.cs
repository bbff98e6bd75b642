using System;

namespace Belnolia.Client
{
    /// <summary>
    /// Content flags of a mail contact (ContactInfo.ContentType)
    /// </summary>
    [Flags]
    public enum MailContentTypes
    {
        None = 0,
        /// <summary>
        /// HTML mail: answered by forwarding only
        /// </summary>
        HTML = 4
    }
}
