using System;

namespace ZalriRex.Tools.Diagnostics
{
    /// <summary>
    /// Bitness of the operating system and of the current process.
    /// </summary>
    public static class RunningEnvironment
    {
        public static bool Is64BitOS
        { get { return Environment.Is64BitOperatingSystem; } }

        public static bool Is64BitProcess
        { get { return Environment.Is64BitProcess; } }
    }
}
