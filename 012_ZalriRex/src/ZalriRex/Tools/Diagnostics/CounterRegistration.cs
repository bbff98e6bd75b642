using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;

namespace ZalriRex.Tools.Diagnostics
{
    /// <summary>
    /// A counter category and its counters. Bind fills the PerformanceCounter fields of a class
    /// (static fields for a Type, instance fields for an object) with the category's counters:
    /// a field whose name is the key of a listed counter gets that counter, any other
    /// PerformanceCounter field gets a counter named after the field. Counters are kept in memory.
    /// </summary>
    public class CounterRegistration
    {
        private readonly string m_CategoryName;
        private readonly string m_CategoryHelp;
        private readonly bool m_MultiInstance;
        private readonly GlobalCounterInfo[] m_Counters;

        public CounterRegistration(string categoryName, string categoryHelp, bool multiInstance, GlobalCounterInfo[] counters)
        {
            m_CategoryName = categoryName;
            m_CategoryHelp = categoryHelp;
            m_MultiInstance = multiInstance;
            m_Counters = counters ?? new GlobalCounterInfo[0];
        }

        /// <summary>
        /// Installer creating the category on Windows (installutil / -install).
        /// </summary>
        public Installer Installer
        {
            get
            {
                PerformanceCounterInstaller installer = new PerformanceCounterInstaller();
                installer.CategoryName = m_CategoryName;
                installer.CategoryHelp = m_CategoryHelp;
                installer.CategoryType = m_MultiInstance ? PerformanceCounterCategoryType.MultiInstance : PerformanceCounterCategoryType.SingleInstance;
                // Several keys may share one counter name; the category holds each name once.
                HashSet<string> names = new HashSet<string>();
                foreach (GlobalCounterInfo info in m_Counters)
                {
                    if (names.Add(info.Name))
                        installer.Counters.Add(new CounterCreationData(info.Name, info.Help, info.CounterType));
                }
                return installer;
            }
        }

        /// <summary>
        /// Binds the static counter fields of the type; reset sets the counters to zero.
        /// </summary>
        public void Bind(Type type, bool reset)
        {
            Bind(type, null, string.Empty, reset);
        }

        public void Bind(Type type, string instanceName, bool reset)
        {
            Bind(type, null, instanceName, reset);
        }

        /// <summary>
        /// Binds the instance counter fields of the object, under the given counter instance name.
        /// </summary>
        public void Bind(object target, string instanceName, bool reset)
        {
            Bind(target.GetType(), target, instanceName, reset);
        }

        private void Bind(Type type, object target, string instanceName, bool reset)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly
                | (target == null ? BindingFlags.Static : BindingFlags.Instance);
            for (Type t = type; t != null; t = (target == null ? null : t.BaseType))
            {
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    if (field.FieldType != typeof(PerformanceCounter))
                        continue;
                    string counterName = field.Name;
                    foreach (GlobalCounterInfo info in m_Counters)
                    {
                        if (info.Key == field.Name)
                        {
                            counterName = info.Name;
                            break;
                        }
                    }
                    PerformanceCounter counter = PerformanceCounter.GetCounter(m_CategoryName, counterName, instanceName ?? string.Empty);
                    if (reset)
                        counter.RawValue = 0;
                    field.SetValue(target, counter);
                }
            }
        }
    }
}
