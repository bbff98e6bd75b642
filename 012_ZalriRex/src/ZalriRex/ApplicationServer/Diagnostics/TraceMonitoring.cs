using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ZalriRex.ApplicationServer.Diagnostics
{
    /// <summary>
    /// Implements <see cref="IMonitoring"/> by writing one line per message to
    /// System.Diagnostics.Trace. When no trace listener other than the default one is configured,
    /// the lines are also written to the console. Messages are written when their level is in
    /// LogLevel; alert levels (Critical, Error) are always written, and alerts are written whatever
    /// their level.
    /// </summary>
    public class TraceMonitoring : MarshalByRefObject, IMonitoring
    {
        #region Private members

        private MonitoringLevel m_LogLevel = MonitoringLevel.Critical | MonitoringLevel.Error | MonitoringLevel.Warning | MonitoringLevel.Information;
        private readonly object m_OutputLock = new object();
        private readonly bool m_ConsoleEcho;

        // Context stack and lock depth are kept per thread.
        private readonly ThreadLocal<List<string>> m_Context = new ThreadLocal<List<string>>(() => new List<string>());
        private readonly ThreadLocal<Stack<bool>> m_Locks = new ThreadLocal<Stack<bool>>(() => new Stack<bool>());

        #endregion

        public TraceMonitoring()
        {
            m_ConsoleEcho = true;
            foreach (TraceListener listener in Trace.Listeners)
            {
                if (!(listener is DefaultTraceListener))
                    m_ConsoleEcho = false;
            }
        }

        #region Output

        /// <summary>
        /// Writes one formatted line. NullMonitoring overrides this to discard the line.
        /// </summary>
        protected virtual void Write(string text, string context, MonitoringLevel level, bool alert)
        {
            if (context == null)
                context = ContextString;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3} {4}: {5}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, alert ? "ALERT " : "", LevelName(level), context, text);
            lock (m_OutputLock)
            {
                Trace.WriteLine(line);
                if (m_ConsoleEcho)
                    Console.WriteLine(line);
            }
        }

        private static string LevelName(MonitoringLevel level)
        {
            if ((level & MonitoringLevel.Critical) != 0) return "CRITICAL";
            if ((level & MonitoringLevel.Error) != 0) return "ERROR";
            if ((level & MonitoringLevel.Warning) != 0) return "WARNING";
            if ((level & MonitoringLevel.High) != 0) return "HIGH";
            if ((level & MonitoringLevel.Information) != 0) return "INFO";
            if ((level & MonitoringLevel.Medium) != 0) return "MEDIUM";
            if ((level & MonitoringLevel.Verbose) != 0) return "VERBOSE";
            if ((level & MonitoringLevel.Debug) != 0) return "DEBUG";
            if ((level & MonitoringLevel.Trace) != 0) return "TRACE";
            return level == MonitoringLevel.None ? "NONE" : "LOG";
        }

        private bool IsLogged(MonitoringLevel level)
        {
            return (level & m_LogLevel) != 0 || (LogAlerts && (level & AlertLevel) != 0);
        }

        private static string Text(object item)
        {
            return item == null ? "(null)" : item.ToString();
        }

        private static string Text(byte[] data)
        {
            return data == null ? "(null)" : string.Format("{0} bytes: {1}", data.Length, BitConverter.ToString(data));
        }

        #endregion

        #region IMonitoring implementation

        public MonitoringLevel LogLevel
        {
            get { return m_LogLevel; }
            set { m_LogLevel = value; }
        }

        public void Log(string text, string context, MonitoringLevel level)
        {
            if (IsLogged(level))
                Write(text, context, level, false);
        }

        public void Log(string text) { Log(text, null, MonitoringLevel.Information); }
        public void Log(string text, MonitoringLevel level) { Log(text, null, level); }
        public void Log(string text, string context) { Log(text, context, MonitoringLevel.Information); }

        public void Log(object item) { Log(item, null, MonitoringLevel.Information); }
        public void Log(object item, MonitoringLevel level) { Log(item, null, level); }
        public void Log(object item, string context) { Log(item, context, MonitoringLevel.Information); }
        public void Log(object item, string context, MonitoringLevel level)
        {
            if (IsLogged(level))
                Write(Text(item), context, level, false);
        }

        public void Log(byte[] data) { Log(data, null, MonitoringLevel.Information); }
        public void Log(byte[] data, MonitoringLevel level) { Log(data, null, level); }
        public void Log(byte[] data, string context) { Log(data, context, MonitoringLevel.Information); }
        public void Log(byte[] data, string context, MonitoringLevel level)
        {
            if (IsLogged(level))
                Write(Text(data), context, level, false);
        }

        public void Log(Exception item) { Log(item, null, MonitoringLevel.Error); }
        public void Log(Exception item, MonitoringLevel level) { Log(item, null, level); }
        public void Log(Exception item, string context) { Log(item, context, MonitoringLevel.Error); }
        public void Log(Exception item, string context, MonitoringLevel level)
        {
            if (IsLogged(level))
                Write(Text(item), context, level, false);
        }

        public void EnterContext(string context)
        {
            m_Context.Value.Add(context);
        }

        public void LeaveContext()
        {
            List<string> ctx = m_Context.Value;
            if (ctx.Count > 0)
                ctx.RemoveAt(ctx.Count - 1);
        }

        public string[] Context
        { get { return m_Context.Value.ToArray(); } }

        public string ContextString
        { get { return string.Join("/", m_Context.Value.ToArray()); } }

        public MonitoringLevel AlertLevel
        { get { return MonitoringLevel.Critical | MonitoringLevel.Error; } }

        public bool LogAlerts
        { get { return true; } }

        public void Alert(string text) { Alert(text, null, MonitoringLevel.Critical); }
        public void Alert(string text, MonitoringLevel level) { Alert(text, null, level); }
        public void Alert(string text, string context) { Alert(text, context, MonitoringLevel.Critical); }
        public void Alert(string text, string context, MonitoringLevel level) { Write(text, context, level, true); }

        public void Alert(object item) { Alert(item, null, MonitoringLevel.Critical); }
        public void Alert(object item, MonitoringLevel level) { Alert(item, null, level); }
        public void Alert(object item, string context) { Alert(item, context, MonitoringLevel.Critical); }
        public void Alert(object item, string context, MonitoringLevel level) { Write(Text(item), context, level, true); }

        public void Alert(byte[] data) { Alert(data, null, MonitoringLevel.Critical); }
        public void Alert(byte[] data, MonitoringLevel level) { Alert(data, null, level); }
        public void Alert(byte[] data, string context) { Alert(data, context, MonitoringLevel.Critical); }
        public void Alert(byte[] data, string context, MonitoringLevel level) { Write(Text(data), context, level, true); }

        public void Alert(Exception item) { Alert(item, null, MonitoringLevel.Critical); }
        public void Alert(Exception item, MonitoringLevel level) { Alert(item, null, level); }
        public void Alert(Exception item, string context) { Alert(item, context, MonitoringLevel.Critical); }
        public void Alert(Exception item, string context, MonitoringLevel level) { Write(Text(item), context, level, true); }

        /// <summary>
        /// Takes the output lock for the calling thread (re-entrant); a context given here is
        /// entered until the matching LeaveLock.
        /// </summary>
        public int EnterLock() { return EnterLock(null); }

        public int EnterLock(string context)
        {
            Monitor.Enter(m_OutputLock);
            Stack<bool> locks = m_Locks.Value;
            locks.Push(context != null);
            if (context != null)
                EnterContext(context);
            return locks.Count;
        }

        public int LeaveLock()
        {
            Stack<bool> locks = m_Locks.Value;
            if (locks.Count == 0)
                return 0;
            if (locks.Pop())
                LeaveContext();
            Monitor.Exit(m_OutputLock);
            return locks.Count;
        }

        #endregion
    }
}
