using System;

namespace Belnolia.Api.ContextData.Models
{
    /// <summary>
    /// Parts of a context data record to read.
    /// </summary>
    [Flags]
    public enum DataOptions
    {
        None = 0,
        Internal = 1,
        User = 2,
        System = 4
    }
}
