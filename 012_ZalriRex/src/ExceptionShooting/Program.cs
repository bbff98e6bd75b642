using System;
using System.Diagnostics;

namespace ExceptionShooting
{
    /// <summary>
    /// Start-up hook of the program: Wrap makes every exception that escapes a thread of the
    /// process reported (to Trace and the error console) before the runtime ends the process.
    /// </summary>
    internal static class Program
    {
        private static bool m_Wrapped;

        internal static void Wrap()
        {
            if (m_Wrapped)
                return;
            m_Wrapped = true;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string text = string.Format("Unhandled exception{0}: {1}", e.IsTerminating ? " (terminating)" : "", e.ExceptionObject);
            try
            {
                Trace.WriteLine(text, "ExceptionShooting");
                Trace.Flush();
                Console.Error.WriteLine(text);
            }
            catch
            {
            }
        }
    }
}
