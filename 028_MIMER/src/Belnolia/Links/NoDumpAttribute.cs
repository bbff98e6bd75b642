using System;

namespace Belnolia.Links
{
    /// <summary>
    /// Marks a property that status dumps leave out (passwords).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoDumpAttribute : Attribute
    {
    }
}
