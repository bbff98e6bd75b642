using System;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Accessors of the dialer's hidden string resources; the resources are not decoded, so
    /// reading one stops here.
    /// </summary>
    internal static class Resources
    {
        internal static string String026 { get { throw new NotSupportedException("Hidden string resource is not available"); } }
        internal static string String027 { get { throw new NotSupportedException("Hidden string resource is not available"); } }
        internal static string String028 { get { throw new NotSupportedException("Hidden string resource is not available"); } }
    }
}
