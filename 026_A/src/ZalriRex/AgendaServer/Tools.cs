/*
 * Writes one trace line per log call, combining the level name, the message and the current time
 * formatted with a fixed pattern.
 */
using System;

using System.Diagnostics;

namespace ZalriRex.AgendaServer
{
    public static class Tools
    {
        public enum LogType { Info, Warning, Error, Debug };
        public static void Log(string msg, LogType type)
        {
            Trace.WriteLine(string.Format(A.AL.A(150), type.ToString(), msg, DateTime.Now.ToString(A.AL.A(219))));
        }
    }
}
