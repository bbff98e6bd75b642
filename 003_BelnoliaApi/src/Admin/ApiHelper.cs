/*
 * Keeps a process-wide, thread-safe list of modified property names per object, keyed by the
 * object's hash code. AddModifiedProperties registers a list, GetModifiedProperties reads it, and
 * RemoveModifiedProperties takes it out; a null object or a missing entry gives null.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace Belnolia.Api.Admin
{
    public static class ApiHelper
    {
        static ConcurrentDictionary<int, IEnumerable<string>> m_objectsModifiedProperties = new ConcurrentDictionary<int, IEnumerable<string>>();

        public static IEnumerable<string> GetModifiedProperties(object obj)
        {
            IEnumerable<string> props;
            if (obj != null && m_objectsModifiedProperties.TryGetValue(obj.GetHashCode(), out props))
            {
                return props;
            }
            else
            {
                return null;
            }
        }

        public static IEnumerable<string> RemoveModifiedProperties(this object obj)
        {
            IEnumerable<string> props;
            if (obj != null && m_objectsModifiedProperties.TryRemove(obj.GetHashCode(), out props))
            {
                return props;
            }
            else
            {
                return null;
            }
        }

        public static void AddModifiedProperties(object obj, IEnumerable<string> properties)
        {
            // TryAdd does not overwrite, so while an entry for the same hash code exists, a second
            // add is silently ignored until RemoveModifiedProperties clears it.
            if (obj != null) m_objectsModifiedProperties.TryAdd(obj.GetHashCode(), properties);
        }
    }
}
