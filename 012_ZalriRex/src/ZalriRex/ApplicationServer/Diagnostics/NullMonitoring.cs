using System;

namespace ZalriRex.ApplicationServer.Diagnostics
{
    /// <summary>
    /// A monitor that discards every message and alert. Level, context and lock handling behave as
    /// in <see cref="TraceMonitoring"/>, so callers may use it wherever a monitor is expected.
    /// </summary>
    public class NullMonitoring : TraceMonitoring
    {
        protected override void Write(string text, string context, MonitoringLevel level, bool alert)
        {
        }
    }
}
