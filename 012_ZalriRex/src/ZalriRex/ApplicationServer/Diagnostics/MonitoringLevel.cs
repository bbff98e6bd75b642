using System;

namespace ZalriRex.ApplicationServer.Diagnostics
{
    /// <summary>
    /// Flags selecting which messages a monitor writes. The parts of the server spell the same
    /// level several ways; those spellings are members with the same value.
    /// </summary>
    [Flags]
    public enum MonitoringLevel
    {
        None = 0,
        Empty = None,
        MUTED = None,

        Critical = 0x1,
        CRITICAL = Critical,
        CriticalError = Critical,
        Fatal = Critical,
        Alarm = Critical,
        Serious = Critical,

        Error = 0x2,
        ERROR = Error,
        Errors = Error,
        Exception = Error,
        Exceptions = Error,
        Flaw = Error,
        ImportantErrors = Error,

        Warning = 0x4,
        WARNING = Warning,
        Warn = Warning,

        Information = 0x8,
        INFORMATION = Information,
        Info = Information,
        Informational = Information,
        Standard = Information,
        STANDARD = Information,
        Normal = Information,
        Essential = Information,

        Verbose = 0x10,
        Detail = Verbose,
        Detailed = Verbose,
        Advanced = Verbose,
        Low = Verbose,

        Debug = 0x20,
        DEBUG = Debug,
        DIAGNOSIS = Debug,
        DetailedDiagnostics = Debug,
        Variable = Debug,

        Trace = 0x40,
        AgentTrace = Trace,
        Dump = Trace,
        Dump1 = Trace,
        Writedown = Trace,
        Data = Trace,

        High = 0x80,
        HIGH = High,
        Hight = High,
        Important = High,
        IMPORTANT = High,
        IMPORTANT_INFORMATION = High,
        Major = High,
        MAJOR = High,
        Emphasized = High,

        Medium = 0x100,

        Component = 0x200,
        Management = 0x400,
        Business = 0x800,
        UserActivity = 0x1000,
        StartStop = 0x2000,
        Dialer = 0x4000,
        Dialing = Dialer,
        ContactOperation = 0x8000,
        Cleaning = 0x10000,
        Cwe = 0x20000,
        // the state machine writes these even with its debug off (Verbose only with it on)
        FullInformation = 0x40000,

        MajorWarning = Warning | High,
        WarningInformation = Warning | Information,
        ErrorWarningDevData = Error | Warning | Debug | Data,

        All = 0x7FFFFFFF
    }
}
