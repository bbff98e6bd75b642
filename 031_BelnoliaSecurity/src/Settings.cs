using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Belnolia.Security
{
    /// <summary>
    /// One command-line option: "-ShortName" or "--LongName" ("/ShortName=value" or
    /// "/LongName=value"). Boolean options are flags that take no value.
    /// </summary>
    class SettingDefinition
    {
        public SettingDefinition(string shortName, string longName, Type valueType, object defaultValue)
        {
            ShortName = shortName;
            LongName = longName;
            ValueType = valueType;
            DefaultValue = defaultValue;
        }

        public string ShortName { get; private set; }
        public string LongName { get; private set; }
        public Type ValueType { get; private set; }
        public object DefaultValue { get; private set; }
    }

    /// <summary>
    /// The key tool's options and their values. A name is the option as typed without its first
    /// "-" or "/" ("d", "-domain", "domain"): leading dashes are dropped and the rest matches the
    /// short or the long name, so Settings["-domain"] reads the value of -d, --domain or /domain=.
    /// </summary>
    class Settings
    {
        private List<SettingDefinition> m_Definitions = new List<SettingDefinition>()
        {
            new SettingDefinition("d", "domain", typeof(String), "default"),
            new SettingDefinition("f", "force", typeof(Boolean), false),
            new SettingDefinition("i", "input", typeof(String), null),
            new SettingDefinition("o", "output", typeof(String), null),
            new SettingDefinition("p", "private", typeof(Boolean), false),
            new SettingDefinition("c", "console", typeof(Boolean), false),
            new SettingDefinition("l", "licensing", typeof(Boolean), false)
        };
        private Dictionary<SettingDefinition, object> m_Values = new Dictionary<SettingDefinition, object>();

        public IEnumerable<SettingDefinition> Definitions
        {
            get { return m_Definitions; }
        }

        private SettingDefinition Find(string name)
        {
            name = name.TrimStart('-');
            return m_Definitions.FirstOrDefault(d => String.Equals(d.ShortName, name, StringComparison.OrdinalIgnoreCase) || String.Equals(d.LongName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An empty name (a bare "-" or "/") is left to the caller, which rejects it as invalid.
        /// </summary>
        public bool Exists(string name)
        {
            return name.Length == 0 || Find(name) != null;
        }

        /// <summary>
        /// Flags (Boolean options) take no value: naming them sets them.
        /// </summary>
        public bool NeedsValue(string name)
        {
            var definition = Find(name);
            return definition != null && definition.ValueType != typeof(Boolean);
        }

        /// <summary>
        /// Stores the value converted to the option's type; false when it can't be converted or a
        /// needed value is missing.
        /// </summary>
        public bool Set(string name, string value)
        {
            var definition = Find(name);
            if (definition == null)
                return false;

            if (!NeedsValue(name))
            {
                m_Values[definition] = true;
                return true;
            }
            if (value == null)
                return false;

            try
            {
                m_Values[definition] = Convert.ChangeType(value, definition.ValueType, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public object this[string name]
        {
            get
            {
                var definition = Find(name);
                object value;
                if (m_Values.TryGetValue(definition, out value))
                    return value;
                return definition.DefaultValue;
            }
        }
    }
}
