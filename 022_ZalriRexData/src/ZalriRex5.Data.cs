/*
 * Declares log severity levels and bit-flag user roles; System is imported for the Flags
 * attribute.
 */
using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// Types of log events
    /// </summary>
    public enum LogType
    {
        Undefined = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Critical = 5,
        Other = 99
    };

    [Flags]
    public enum UserRoles
    {
        None = 0,
        Agent = 1,
        /// <summary>
        /// User reuses Agent's bit, so it adds no separate role.
        /// </summary>
        User = Agent,
        Supervisor = 2,
        Administrator = 4,
        SysAdmin = 8,
        ReportViewer = 16,
        WallDisplay = 32,
        QualityController = 64,
        Teleworker = 128,
        Manager = 256,
        Alerting = 512,
        Coaching = 1024,
        Monitoring = 2048,
        Interactive = 4096,
        HistoricalCompact = 8192,
        HistoricalPico = 16384,
        HistoricalPicoPersonnal = 32768,
        HistoricalPersonnal = 65536,
        /// <summary>
        /// 131071 is 2^17 − 1, the OR of all seventeen single-bit roles from 1 through 65536, so it
        /// sets every role.
        /// </summary>
        AllRoles = 131071,
    }
}
