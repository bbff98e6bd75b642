/*
 * Holds a fixed, sorted registry that maps a contract type's full name to a short key, built once
 * in the static constructor. GetClassMapping returns null for a null type and throws
 * KeyNotFoundException for a type that was not registered.
 */
using Belnolia.Api.Models;
using Belnolia.Api.Models.History;
using Belnolia.Api.Models.Chat;
using System.Collections.Generic;

namespace Belnolia.Api.Models.WorkflowModels
{
    public class ClassMapping
    {

        static private SortedDictionary<string,ClassMapping> m_Map; 

        static ClassMapping()
        {
            // Two entries share the key ContactInfo; this works because the dictionary is keyed by
            // each type's full name, not by Key.
            var start = new[]
				{
                    new ClassMapping("ContactInfo", typeof (DialerContactInfo)),
                    new ClassMapping("ContactAction", typeof (DialerContactAction)),
                    new ClassMapping("ContactInfo", typeof (AgentContactInfo)),
                    new ClassMapping("QualificationAction", typeof (AgentQualificationAction)),
                    new ClassMapping("ImportInfo", typeof (ImportContactsInfo)),
                    new ClassMapping("ImportAction", typeof (ImportContactsAction)),
                   };

            m_Map = new SortedDictionary<string,ClassMapping>();

            foreach (ClassMapping map in start)
            {
                // Add throws on a repeated full name, and that would make the type initializer
                // fail.
                m_Map.Add(map.Value.FullName, map);
            }

        }

        static public ClassMapping GetClassMapping(System.Type value)
        {
            if (value == null)
                return null;

            return m_Map[value.FullName];
        }

        public string Key { get; private set; }
        public System.Type Value { get; private set; }
        private ClassMapping(string key, System.Type value)
        {
            Key = key;
            Value = value;
        }
    }
}
