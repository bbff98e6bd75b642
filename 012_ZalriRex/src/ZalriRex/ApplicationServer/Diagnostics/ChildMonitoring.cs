using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer.Diagnostics
{
    /// <summary>
    /// Implements <see cref="IMonitoring"/> by forwarding events to a parent monitor,
    /// using a default context and logging only while active
    /// </summary>

    public class ChildMonitoring : IMonitoring
    {
        #region Private members

        private IMonitoring m_Parent;
        private string m_DefaultContext;
        private bool m_Active;
        #endregion

        #region Constructors

        /// <summary>
        /// Never used inside the class; it leaves m_Parent null, and any member that forwards to
        /// the parent would throw NullReferenceException.
        /// </summary>
        private ChildMonitoring()
        { }

        public ChildMonitoring(IMonitoring parent, string defaultContext, string activationKey)
        {
            m_Parent = parent;
            m_DefaultContext = defaultContext;

            // A null or empty key means no registration: the wrapper starts active and can never
            // be switched off through ActivateKey. A non-empty key leaves m_Active at its default
            // of false until that key is switched on.
            if(string.IsNullOrEmpty(activationKey))
                m_Active = true;
            else
            {
                // The key is registered under a lock because the registry is shared by all
                // instances; Dictionary.Add throws ArgumentException when the key is already
                // present, so two keyed wrappers can never share a key and the second constructor
                // call fails.
                lock(m_RegisteredKeys)
                { m_RegisteredKeys.Add(activationKey, new WeakReference(this)); }
            }
        }

        #endregion

        #region Activation control

        /// <summary>
        /// Holds a WeakReference so the registry alone does not keep a wrapper alive; once a
        /// wrapper is collected its entry stays in the dictionary, but its key can no longer be
        /// switched.
        /// </summary>
        private static SortedDictionary<string, WeakReference> m_RegisteredKeys = new SortedDictionary<string, WeakReference>();

        /// <summary>
        /// Sets the active flag of the wrapper registered under the key. Returns true only when the
        /// key exists and its wrapper is still alive; an unknown key or a collected wrapper returns
        /// false and changes nothing.
        /// </summary>
        private static bool ActivateKey(string activationKey, bool active)
        {
            lock(m_RegisteredKeys)
            {
                if(m_RegisteredKeys.ContainsKey(activationKey))
                {
                    // Target becomes null after the wrapper is collected, so the null check below
                    // also covers entries whose wrapper no longer exists.
                    ChildMonitoring obj = m_RegisteredKeys[activationKey].Target as ChildMonitoring;

                    if(obj != null)
                    {
                        // The flag is written inside the lock but read without it by the Log and
                        // Alert overloads, so a call already running on another thread may still
                        // pass or fail the check made just before the switch.
                        obj.m_Active = active;
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #region IMonitoring implementation

        /// <summary>
        /// Reads and writes go straight to the parent regardless of m_Active, so setting the level
        /// here changes it for every user of that parent.
        /// </summary>
        public MonitoringLevel LogLevel
        {
            get
            { return m_Parent.LogLevel; }
            set
            { m_Parent.LogLevel = value; }
        }

        /// <summary>
        /// Overloads without a context pass m_DefaultContext to the parent; overloads with a
        /// context pass the caller's context through unchanged, so the default context is never
        /// added to it.
        /// </summary>
        public void Log(string text)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(text, m_DefaultContext);
        }

        public void Log(string text, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(text, m_DefaultContext, level);
        }

        public void Log(string text, string context)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(text, context);
        }

        public void Log(string text, string context, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(text, context, level);
        }

        public void Log(object item)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(item, m_DefaultContext);
        }

        public void Log(object item, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(item, m_DefaultContext, level);
        }

        public void Log(object item, string context)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(item, context);
        }

        public void Log(object item, string context, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(item, context, level);
        }

        public void Log(byte[] data)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(data, m_DefaultContext);
        }

        public void Log(byte[] data, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(data, m_DefaultContext, level);
        }

        public void Log(byte[] data, string context)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(data, context);
        }

        public void Log(byte[] data, string context, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(data, context, level);
        }

        public void Log(Exception item)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(item, m_DefaultContext);
        }

        public void Log(Exception item, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(item, m_DefaultContext, level);
        }

        public void Log(Exception item, string context)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(item, context);
        }

        public void Log(Exception item, string context, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Log(item, context, level);
        }

        /// <summary>
        /// Entering and leaving are both skipped while inactive. If the wrapper is switched between
        /// the two calls, only one of them reaches the parent and the parent's context stack gets
        /// out of step.
        /// </summary>
        public void EnterContext(string context)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.EnterContext(context);
        }

        public void LeaveContext()
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.LeaveContext();
        }

        /// <summary>
        /// The context properties, AlertLevel and LogAlerts read the parent's state even while
        /// inactive, so they reflect what other users of the parent have done.
        /// </summary>
        public string[] Context
        { get { return m_Parent.Context; } }

        public string ContextString
        { get { return m_Parent.ContextString; } }

        public MonitoringLevel AlertLevel
        { get { return m_Parent.AlertLevel; } }

        public void Alert(string text)
        {
            //Prevents logging of events not managed by active objects
            if(m_Active)
                m_Parent.Alert(text, m_DefaultContext);
        }

        public void Alert(string text, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(text, m_DefaultContext, level);
        }

        public void Alert(string text, string context)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(text, context);
        }

        public void Alert(string text, string context, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(text, context, level);
        }

        public void Alert(object item)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(item, m_DefaultContext);
        }

        public void Alert(object item, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(item, m_DefaultContext, level);
        }

        public void Alert(object item, string context)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(item, context);
        }

        public void Alert(object item, string context, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(item, context, level);
        }

        public void Alert(byte[] data)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(data, m_DefaultContext);
        }

        public void Alert(byte[] data, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(data, m_DefaultContext, level);
        }

        public void Alert(byte[] data, string context)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(data, context);
        }

        public void Alert(byte[] data, string context, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(data, context, level);
        }

        public void Alert(Exception item)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(item, m_DefaultContext);
        }

        public void Alert(Exception item, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(item, m_DefaultContext, level);
        }

        public void Alert(Exception item, string context)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(item, context);
        }

        public void Alert(Exception item, string context, MonitoringLevel level)
        {
            //Prevents logging of events not managed by active objects
            if (m_Active)
                m_Parent.Alert(item, context, level);
        }

        public bool LogAlerts
        { get { return m_Parent.LogAlerts; } }

        /// <summary>
        /// The lock calls ignore m_Active and always reach the parent, so EnterLock and LeaveLock
        /// stay paired whatever the activation state. Only the overload without a context adds
        /// m_DefaultContext.
        /// </summary>
        public int EnterLock()
        { return m_Parent.EnterLock(m_DefaultContext); }

        public int EnterLock(string context)
        { return m_Parent.EnterLock(context); }

        public int LeaveLock()
        { return m_Parent.LeaveLock(); }

        #endregion
    }
}
