using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using ZalriRex.Data;

namespace NCS.Server.DB
{
    /// <summary>
    /// Base of the reporting rows (db_...): the columns of a row are its properties marked with
    /// DBSerializableField, in declaration order, the same ones DataManager creates the table
    /// from. Fields and Values give the columns a row writes (all but the identity one) to an
    /// IDatalink insert or update.
    /// </summary>
    [Serializable]
    public abstract class BaseDatabaseTable
    {
        private static Dictionary<Type, PropertyInfo[]> s_Fields = new Dictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// Slots of the values that a table family keeps by field number (ContactFields).
        /// </summary>
        protected object[] m_Values = new object[0];

        /// <summary>
        /// The column properties of a row type, looked up once per type.
        /// </summary>
        public static PropertyInfo[] GetFields(Type type)
        {
            lock (s_Fields)
            {
                PropertyInfo[] fields;
                if (!s_Fields.TryGetValue(type, out fields))
                {
                    fields = type.GetProperties()
                        .Where(property => property.GetCustomAttributes(typeof(DBSerializableFieldAttribute), true).Length > 0)
                        .OrderBy(property => property.MetadataToken)
                        .ToArray();
                    s_Fields.Add(type, fields);
                }
                return fields;
            }
        }

        private PropertyInfo[] WrittenFields
        {
            get { return GetFields(GetType()).Where(property => property.GetCustomAttributes(typeof(DBIdentityFieldAttribute), true).Length == 0).ToArray(); }
        }

        public string[] Fields
        {
            get { return WrittenFields.Select(property => property.Name).ToArray(); }
        }

        public object[] Values
        {
            get { return WrittenFields.Select(property => property.GetValue(this, null)).ToArray(); }
        }

        public string GetFieldName(int index)
        {
            return GetFields(GetType())[index].Name;
        }
    }
}
