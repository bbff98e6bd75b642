using System;
using System.Collections.Generic;

namespace ZalriRex.Tools.Collections
{
    /// <summary>
    /// Pools of reusable objects, one per registered type.
    /// </summary>
    public class ObjectPool
    {
        public static readonly ObjectPool Global = new ObjectPool();

        private readonly Dictionary<Type, PooledObjectType> m_Types = new Dictionary<Type, PooledObjectType>();

        /// <summary>
        /// Registers a type whose objects are built with the given constructor arguments.
        /// </summary>
        public PooledObjectType RegisterType(Type type, params object[] constructorArgs)
        {
            return RegisterType(type, null, constructorArgs);
        }

        /// <summary>
        /// Registers a type; resetMethod names a parameterless method called on each object
        /// given back to the pool. Registering a type again returns its existing pool.
        /// </summary>
        public PooledObjectType RegisterType(Type type, string resetMethod, params object[] constructorArgs)
        {
            lock (m_Types)
            {
                PooledObjectType pooled;
                if (!m_Types.TryGetValue(type, out pooled))
                {
                    pooled = new PooledObjectType(type, resetMethod, constructorArgs);
                    m_Types.Add(type, pooled);
                }
                return pooled;
            }
        }

        private PooledObjectType GetPool(Type type)
        {
            lock (m_Types)
                return m_Types[type];
        }

        /// <summary>
        /// Takes an object of the registered type from the pool, building one when it is empty.
        /// </summary>
        public object GetObject(Type type)
        {
            return GetPool(type).GetObject(true);
        }

        public void ReleaseObject(object obj)
        {
            GetPool(obj.GetType()).ReleaseObject(obj);
        }
    }
}
