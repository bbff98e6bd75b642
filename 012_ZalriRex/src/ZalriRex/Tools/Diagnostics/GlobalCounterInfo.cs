using System;
using System.Diagnostics;

namespace ZalriRex.Tools.Diagnostics
{
    /// <summary>
    /// Describes one counter of a <see cref="CounterRegistration"/>: the key (the name of the
    /// PerformanceCounter field bound to it), the counter name, its help text and its type.
    /// </summary>
    public class GlobalCounterInfo
    {
        public GlobalCounterInfo(string key, string name, string help, PerformanceCounterType type)
        {
            Key = key;
            Name = name;
            Help = help;
            CounterType = type;
        }

        public string Key { get; private set; }
        public string Name { get; private set; }
        public string Help { get; private set; }
        public PerformanceCounterType CounterType { get; private set; }
    }
}
