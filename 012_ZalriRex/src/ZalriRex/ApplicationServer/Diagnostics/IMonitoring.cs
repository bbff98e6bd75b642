using System;

namespace ZalriRex.ApplicationServer.Diagnostics
{
    /// <summary>
    /// Logging and alerting service shared through the AppDomain data slot "Monitoring".
    /// Messages carry an optional context and a level; LogLevel selects the levels written.
    /// </summary>
    public interface IMonitoring
    {
        MonitoringLevel LogLevel { get; set; }

        void Log(string text);
        void Log(string text, MonitoringLevel level);
        void Log(string text, string context);
        void Log(string text, string context, MonitoringLevel level);
        void Log(object item);
        void Log(object item, MonitoringLevel level);
        void Log(object item, string context);
        void Log(object item, string context, MonitoringLevel level);
        void Log(byte[] data);
        void Log(byte[] data, MonitoringLevel level);
        void Log(byte[] data, string context);
        void Log(byte[] data, string context, MonitoringLevel level);
        void Log(Exception item);
        void Log(Exception item, MonitoringLevel level);
        void Log(Exception item, string context);
        void Log(Exception item, string context, MonitoringLevel level);

        void EnterContext(string context);
        void LeaveContext();
        string[] Context { get; }
        string ContextString { get; }

        MonitoringLevel AlertLevel { get; }
        void Alert(string text);
        void Alert(string text, MonitoringLevel level);
        void Alert(string text, string context);
        void Alert(string text, string context, MonitoringLevel level);
        void Alert(object item);
        void Alert(object item, MonitoringLevel level);
        void Alert(object item, string context);
        void Alert(object item, string context, MonitoringLevel level);
        void Alert(byte[] data);
        void Alert(byte[] data, MonitoringLevel level);
        void Alert(byte[] data, string context);
        void Alert(byte[] data, string context, MonitoringLevel level);
        void Alert(Exception item);
        void Alert(Exception item, MonitoringLevel level);
        void Alert(Exception item, string context);
        void Alert(Exception item, string context, MonitoringLevel level);
        bool LogAlerts { get; }

        /// <summary>
        /// Holds the monitor's output for the calling thread, so consecutive lines stay together.
        /// Returns the calling thread's lock depth.
        /// </summary>
        int EnterLock();
        int EnterLock(string context);
        int LeaveLock();
    }
}
