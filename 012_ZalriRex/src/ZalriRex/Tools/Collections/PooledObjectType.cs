using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZalriRex.Tools.Collections
{
    /// <summary>
    /// The pool of one type registered in an <see cref="ObjectPool"/>.
    /// </summary>
    public class PooledObjectType
    {
        private readonly Type m_Type;
        private readonly MethodInfo m_Reset;
        private readonly object[] m_ConstructorArgs;
        private readonly Stack<object> m_Free = new Stack<object>();

        internal PooledObjectType(Type type, string resetMethod, object[] constructorArgs)
        {
            m_Type = type;
            m_ConstructorArgs = constructorArgs ?? new object[0];
            if (!string.IsNullOrEmpty(resetMethod))
                m_Reset = type.GetMethod(resetMethod, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        }

        public Type Type
        { get { return m_Type; } }

        /// <summary>
        /// Takes a free object; when none is free, builds one if create is true, else returns null.
        /// </summary>
        public object GetObject(bool create)
        {
            lock (m_Free)
            {
                if (m_Free.Count > 0)
                    return m_Free.Pop();
            }
            return create ? Activator.CreateInstance(m_Type, m_ConstructorArgs) : null;
        }

        /// <summary>
        /// Resets the object (when a reset method was registered) and keeps it for reuse.
        /// </summary>
        public void ReleaseObject(object obj)
        {
            if (obj == null)
                return;
            if (m_Reset != null)
                m_Reset.Invoke(obj, null);
            lock (m_Free)
                m_Free.Push(obj);
        }
    }
}
