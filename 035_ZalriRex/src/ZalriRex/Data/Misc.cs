/*
 * Defines attributes that attach table, column, key, index, identity, security and XML-mapping
 * settings to classes and properties, plus a static serializer that reads some of them through
 * reflection to write objects into an XmlDocument. XmlManager.ToXml flattens arrays and other
 * enumerables item by item. It turns each object whose class carries DBSerializableAttribute into
 * an element whose properties become XML attributes (primary keys, foreign references) or child
 * elements. A sorted dictionary of objects reached through foreign references is created by the
 * outermost ToXml call and passed down through every recursive call. Only that outermost call
 * writes the collected objects, through WriteForeignReferences, after its own output.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using NCS.Server;

namespace ZalriRex.Data
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DBSerializableFieldAttribute : Attribute
    {
        /// <summary>
        /// Read by XmlManager as the XML element or attribute name for the property; when null or
        /// empty, the lowercased property name is used instead.
        /// </summary>
        private string m_Name = null;
        /// <summary>
        /// Starts as Variant, so a property that sets no FieldType keeps that SQL type.
        /// </summary>
        private SqlDbType m_Type = SqlDbType.Variant;
        private bool m_Nullable = true;
        private string m_Default = null;
        /// <summary>
        /// Defaults to 50 unless the attribute sets Length.
        /// </summary>
        private int m_Length = 50;
        private string m_Collate = null;
        private string m_Description = null;
        private string m_ComputedExpression = null;
        private bool m_Persisted = false;
        private string m_PostUpdate = null;
        private bool m_DoNotShrink = false;

        public DBSerializableFieldAttribute()
        {
        }

        public bool Nullable
        {
            get { return m_Nullable; }
            set { m_Nullable = value; }
        }

        public string Default
        {
            get
            {
                return m_Default;
            }
            set
            {
                m_Default = value;
            }
        }

        public int Length
        {
            get
            {
                return m_Length;
            }
            set
            {
                m_Length = value;
            }
        }

        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        public string Collate
        {
            get
            {
                return m_Collate;
            }
            set
            {
                m_Collate = value;
            }
        }

        public SqlDbType FieldType
        {
            get
            {
                return m_Type;
            }
            set
            {
                m_Type = value;
            }
        }

        public string Description
        {
            get
            {
                return m_Description;
            }
            set
            {
                m_Description = value;
            }
        }

        public string ComputedExpression
        {
            get
            {
                return m_ComputedExpression;
            }
            set
            {
                m_ComputedExpression = value;
            }
        }

        public bool Persisted
        {
            get
            {
                return m_Persisted;
            }
            set
            {
                m_Persisted = value;
            }
        }

        public string PostUpdate
        {
            get { return m_PostUpdate; }
            set { m_PostUpdate = value; }
        }

        public bool DoNotShrink
        {
            get { return m_DoNotShrink; }
            set { m_DoNotShrink = value; }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DBIdentityFieldAttribute : Attribute
    {
        /// <summary>
        /// Defaults give a seed of 0 and an increment of 1 when the attribute sets neither.
        /// </summary>
        private long m_Seed = 0;
        private long m_Increment = 1;

        public DBIdentityFieldAttribute()
        {
        }

        public long Increment
        {
            get
            {
                return m_Increment;
            }
            set
            {
                m_Increment = value;
            }
        }

        public long Seed
        {
            get
            {
                return m_Seed;
            }
            set
            {
                m_Seed = value;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DBSerializableAttribute : Attribute
    {
        private string m_Description = null;
        /// <summary>
        /// XmlManager uses this as the name of the container element it looks up or creates under
        /// the document element when no parent node is passed.
        /// </summary>
        private string m_TableName = null;
        private bool m_ClusteredPk = true;
        private bool m_AlwaysCheckIndexes = false;
        /// <summary>
        /// Defaults to the string "1.0".
        /// </summary>
        private string m_Version = "1.0";

        /// <summary>
        /// Marks a class as a table-backed type; XmlManager tests for this attribute to choose
        /// between writing an object element and flattening the item as a collection.
        /// </summary>
        public DBSerializableAttribute()
        {
        }

        public string TableName
        {
            get
            {
                return m_TableName;
            }
            set
            {
                m_TableName = value;
            }
        }

        public bool ClusteredPrimaryKey
        {
            get
            {
                return m_ClusteredPk;
            }
            set
            {
                m_ClusteredPk = value;
            }
        }

        public bool AlwaysCheckIndexesAndPrimaryKey
        {
            get
            {
                return m_AlwaysCheckIndexes;
            }
            set
            {
                m_AlwaysCheckIndexes = value;
            }
        }

        public string Description
        {
            get
            {
                return m_Description;
            }
            set
            {
                m_Description = value;
            }
        }

        public string Version
        {
            get
            {
                return m_Version;
            }
            set
            {
                m_Version = value;
            }
        }
    }

    /// <summary>
    /// XmlManager writes a property carrying this attribute as an XML attribute of the object
    /// element instead of a child element. On a referenced type, the first such property in
    /// GetProperties order supplies the reference's name and value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBPrimaryKeyFieldAttribute : Attribute
    {
        private bool m_Ascending = true;
        /// <summary>
        /// -1 is the value left when no Ordinal is given.
        /// </summary>
        private int m_Ordinal = -1;

        public DBPrimaryKeyFieldAttribute()
        {
        }

        public bool Ascending
        {
            get
            {
                return m_Ascending;
            }
            set
            {
                m_Ascending = value;
            }
        }

        public int Ordinal
        {
            get
            {
                return m_Ordinal;
            }
            set
            {
                m_Ordinal = value;
            }
        }
    }

    /// <summary>
    /// AllowMultiple lets one class declare several indexes; Name starts as an empty string rather
    /// than null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DBIndexAttribute : Attribute
    {
        private bool m_Clustered;
        private string m_Name;

        public DBIndexAttribute()
        {
            m_Clustered = false;
            m_Name = string.Empty;
        }

        public bool Clustered
        {
            get
            {
                return m_Clustered;
            }
            set
            {
                m_Clustered = value;
            }
        }

        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }
    }

    /// <summary>
    /// AllowMultiple lets one property take part in several indexes; a new instance has an empty
    /// IndexName, ascending order and ordinal -1.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class DBIndexFieldAttribute : Attribute
    {
        private string m_IndexName;
        private bool m_Ascending;
        private int m_Ordinal;

        public DBIndexFieldAttribute()
        {
            m_IndexName = string.Empty;
            m_Ascending = true;
            m_Ordinal = -1;
        }

        public string IndexName
        {
            get
            {
                return m_IndexName;
            }
            set
            {
                m_IndexName = value;
            }
        }

        public bool Ascending
        {
            get
            {
                return m_Ascending;
            }
            set
            {
                m_Ascending = value;
            }
        }

        public int Ordinal
        {
            get
            {
                return m_Ordinal;
            }
            set
            {
                m_Ordinal = value;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DBSecurityAttribute : Attribute
    {
        private string m_ExplicitRoleName;
        private string m_ExplicitPermission;
        private DbRole m_Roles;
        private DbPermission m_Permissions;

        /// <summary>
        /// The literal 0 converts implicitly to any enum, so both flag sets start at their zero
        /// value.
        /// </summary>
        public DBSecurityAttribute()
        {
            m_Permissions = 0;
            m_Roles = 0;
        }

        public string ExplictRoleName
        {
            get
            {
                return m_ExplicitRoleName;
            }
            set
            {
                m_ExplicitRoleName = value;
            }
        }

        public string ExplicitPermission
        {
            get
            {
                return m_ExplicitPermission;
            }
            set
            {
                m_ExplicitPermission = value;
            }
        }

        public DbRole Roles
        {
            get
            {
                return m_Roles;
            }
            set
            {
                m_Roles = value;
            }
        }

        public DbPermission Permissions
        {
            get
            {
                return m_Permissions;
            }
            set
            {
                m_Permissions = value;
            }
        }
    }

    public enum SelectionOperation
    {
        Equal,
        Greater,
        GreaterOrEqual,
        Inferior,
        InferiorOrEqual
    }

    public enum BoolOperation
    {
        And,
        Or
    }

    /// <summary>
    /// On a class, Name sets the lowercased element name for each object. On a property, Name sets
    /// the child element name, and an empty Name falls back to the lowercased property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class DBXmlElementAttribute : Attribute
    {
        private string m_Name;

        /// <summary>
        /// Left at Default, the first enum member, unless set; List makes ToXml write an enumerable
        /// property value item by item.
        /// </summary>
        private DBXmlElementType m_ItemType;

        public DBXmlElementAttribute()
        {
        }

        public DBXmlElementAttribute(string name)
        {
            m_Name = name;
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public DBXmlElementType ElementType
        {
            get { return m_ItemType; }
            set { m_ItemType = value; }
        }
    }

    public enum DBXmlElementType
    {
        Default,
        List
    }

    /// <summary>
    /// Makes ToXml write the property value as a reference attribute. RefName sets the attribute
    /// name, "ref" when empty. A non-empty ItemName puts that attribute on a child element with
    /// that name. PropName names another property on the same object whose value is queued for
    /// writing later.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBXmlForeignReferenceAttribute : Attribute
    {
        private string m_ItemName = null;
        private string m_RefName = null;
        private string m_PropName = null;

        public DBXmlForeignReferenceAttribute()
        {
        }

        public string ItemName
        {
            get { return m_ItemName; }
            set { m_ItemName = value; }
        }

        public string RefName
        {
            get { return m_RefName; }
            set { m_RefName = value; }
        }

        public string PropName
        {
            get { return m_PropName; }
            set { m_PropName = value; }
        }
    }

    /// <summary>
    /// On a class, ToXml returns true and writes nothing for its instances; on a property, that
    /// property is skipped.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBXmlIgnoreAttribute : Attribute
    {
        public DBXmlIgnoreAttribute()
        {
        }
    }

    public static class XmlManager
    {
        /// <summary>
        /// Passes a null reference dictionary so that this call owns the queue and writes the
        /// queued objects before returning. Nested objects are written while recurse is still at
        /// least 0, each level passing recurse - 1. So with recurse 0, one level of nested objects
        /// is written and anything deeper is left out.
        /// </summary>
        public static bool ToXml(XmlDocument document, XmlNode parentNode, object item, int recurse)
        {
            return ToXml(document, parentNode, item, recurse, null);
        }

        /// <summary>
        /// Returns true when the item is ignored, is an array, or is a DBSerializable object; it
        /// returns false for any other item, even an enumerable whose elements were written.
        /// </summary>
        internal static bool ToXml(XmlDocument document, XmlNode parentNode, object item, int recurse, SortedDictionary<string, object> foreignReferences)
        {
            // A null dictionary marks the outermost call. Nested calls receive the shared
            // dictionary, so they only add to it and never write it themselves.
            bool mustReset = false;

            if (foreignReferences == null)
            {
                foreignReferences = new SortedDictionary<string, object>();
                mustReset = true;
            }

            Type objType = item.GetType();
            if (objType.IsDefined(typeof(DBXmlIgnoreAttribute), true))
                return true;

            // With inherit true, attributes declared on base classes count too;
            // GetCustomAttributes with a type argument returns an array of that attribute type, so
            // the as-cast yields a typed array.
            DBSerializableAttribute[] tableAtBase = objType.GetCustomAttributes(typeof(DBSerializableAttribute), true) as DBSerializableAttribute[];
            DBXmlElementAttribute[] xmlElementAtBase = objType.GetCustomAttributes(typeof(DBXmlElementAttribute), true) as DBXmlElementAttribute[];
            XmlNode objectNode;

            if (tableAtBase == null || tableAtBase.Length == 0)
            {
                if (objType.IsArray)
                {
                    // Array elements go under the same parent with the same recurse value, so
                    // flattening an array does not use up depth.
                    foreach (object subItem in item as object[])
                    {
                        ToXml(document, parentNode, subItem, recurse, foreignReferences);
                    }
                    if (mustReset)
                        WriteForeignReferences(document, parentNode, foreignReferences);
                    return true;
                }
                else
                {
                    // Strings are enumerable too: each character is passed back in, matches no
                    // branch and writes nothing.
                    if (item is IEnumerable)
                    {
                        IEnumerator subItems = (item as IEnumerable).GetEnumerator();
                        while (subItems.MoveNext())
                            ToXml(document, parentNode, subItems.Current, recurse, foreignReferences);
                    }
                    if (mustReset)
                        WriteForeignReferences(document, parentNode, foreignReferences);
                    return false;
                }
            }
            else
            {
                // Groups top-level objects under one element per table, reused when it already
                // exists, so repeated calls for the same type append to the same container; this
                // needs the document to have a root element.
                if (parentNode == null)
                {
                    parentNode = document.DocumentElement.SelectSingleNode(tableAtBase[0].TableName);

                    if (parentNode == null)
                        parentNode = document.DocumentElement.AppendChild(document.CreateElement(tableAtBase[0].TableName));
                }

                // The element name is lowercased whether it comes from the class's DBXmlElement
                // name or from the type name.
                if (xmlElementAtBase != null && xmlElementAtBase.Length > 0)
                    objectNode = parentNode.AppendChild(document.CreateElement(xmlElementAtBase[0].Name.ToLowerInvariant()));
                else
                    objectNode = parentNode.AppendChild(document.CreateElement(objType.Name.ToLowerInvariant()));

                foreach (PropertyInfo property in objType.GetProperties())
                {
                    // Any exception while writing one property is swallowed and the loop moves to
                    // the next property. Nodes already appended for that property stay in the
                    // document.
                    try
                    {
                        if (property.IsDefined(typeof(DBXmlIgnoreAttribute), true))
                            continue;

                        DBSerializableFieldAttribute[] fieldAtBase = property.GetCustomAttributes(typeof(DBSerializableFieldAttribute), true) as DBSerializableFieldAttribute[];
                        DBXmlElementAttribute[] xmlElement = property.GetCustomAttributes(typeof(DBXmlElementAttribute), true) as DBXmlElementAttribute[];
                        DBXmlForeignReferenceAttribute[] foreignRefAtBase = property.GetCustomAttributes(typeof(DBXmlForeignReferenceAttribute), true) as DBXmlForeignReferenceAttribute[];
                        string nodeName = null;

                        // Reference example: RefName "Owner" with a value of 42 writes owner="42"
                        // and uses the key "owner__42". A null property value throws on ToString,
                        // and the catch skips the property.
                        if (foreignRefAtBase != null && foreignRefAtBase.Length > 0)
                        {
                            string attName = string.IsNullOrEmpty(foreignRefAtBase[0].RefName) ? "ref" : foreignRefAtBase[0].RefName.ToLowerInvariant();
                            string attValue = property.GetValue(item, null).ToString();

                            // Without ItemName, the reference is an attribute on the object
                            // element itself and may queue the PropName property's value.
                            if (string.IsNullOrEmpty(foreignRefAtBase[0].ItemName))
                            {
                                if (!string.IsNullOrEmpty(foreignRefAtBase[0].PropName))
                                {
                                    // The key check queues each referenced value at most once per
                                    // flush, even when many objects point at the same key; null
                                    // PropName values are not queued.
                                    if (!foreignReferences.ContainsKey(attName + "__" + attValue))
                                    {
                                        PropertyInfo writeBackProperty = objType.GetProperty(foreignRefAtBase[0].PropName);

                                        if (writeBackProperty != null)
                                        {
                                            object writeBackValue = writeBackProperty.GetValue(item, null);

                                            if (writeBackValue != null)
                                            {
                                                foreignReferences.Add(attName + "__" + attValue, writeBackValue);
                                            }
                                        }
                                    }
                                }
                                objectNode.Attributes.Append(document.CreateAttribute(attName)).Value = attValue;
                            }
                            else
                            {
                                objectNode.AppendChild(document.CreateElement(foreignRefAtBase[0].ItemName.ToLowerInvariant())).Attributes.Append(document.CreateAttribute(attName)).Value = attValue;
                            }

                            // A foreign-reference property is never also written as an ordinary
                            // element.
                            continue;
                        }

                        // The node name comes from DBXmlElement first, then DBSerializableField,
                        // and a property with neither attribute is not written at all.
                        if (xmlElement != null && xmlElement.Length > 0)
                        {
                            nodeName = string.IsNullOrEmpty(xmlElement[0].Name) ? property.Name.ToLowerInvariant() : xmlElement[0].Name.ToLowerInvariant();
                        }
                        else if (fieldAtBase != null && fieldAtBase.Length > 0)
                        {
                            nodeName = string.IsNullOrEmpty(fieldAtBase[0].Name) ? property.Name.ToLowerInvariant() : fieldAtBase[0].Name.ToLowerInvariant();
                        }

                        if (nodeName == null)
                            continue;

                        DBPrimaryKeyFieldAttribute[] pkAtBase = property.GetCustomAttributes(typeof(DBPrimaryKeyFieldAttribute), true) as DBPrimaryKeyFieldAttribute[];

                        if (pkAtBase != null && pkAtBase.Length > 0)
                        {
                            // Convert.ToString gives an empty string for a null key value, so the
                            // attribute is still written.
                            objectNode.Attributes.Append(document.CreateAttribute(nodeName)).Value = Convert.ToString(property.GetValue(item, null));
                        }
                        else
                        {
                            XmlNode propertyNode = objectNode.AppendChild(document.CreateElement(nodeName));
                            object nodeValue = property.GetValue(item, null);

                            if (nodeValue == null)
                            {
                                // A null value leaves an empty element flagged with
                                // xsi:nil="true", so it is not confused with an empty string.
                                propertyNode.Attributes.Append(document.CreateAttribute("xsi:nil")).Value = "true";
                            }
                            else
                            {
                                // Arrays are always written item by item; other enumerables only
                                // when the property's DBXmlElement sets ElementType to List. Null
                                // items are skipped.
                                if (property.PropertyType.IsArray || (xmlElement != null && xmlElement.Length > 0 && xmlElement[0].ElementType == DBXmlElementType.List && nodeValue is IEnumerable))
                                {
                                    foreach (object subValue in (nodeValue as IEnumerable))
                                    {
                                        if (subValue != null)
                                        {
                                            Type subType = subValue.GetType();

                                            // Items of types without DBSerializableAttribute are
                                            // fully nested inside the property element while depth
                                            // remains.
                                            if (!subType.IsDefined(typeof(DBSerializableAttribute), true))
                                            {
                                                if (recurse >= 0)
                                                    ToXml(document, propertyNode, subValue, (recurse - 1), foreignReferences);
                                            }
                                            else
                                            {
                                                string fkNodeName = null;
                                                string fkValue = null;

                                                // Takes the first primary-key property found on the
                                                // item's type. Its field name (or lowercased
                                                // property name) and value become an attribute on
                                                // the property element instead of a nested copy of
                                                // the item.
                                                foreach (PropertyInfo fkProperty in subType.GetProperties())
                                                {
                                                    DBPrimaryKeyFieldAttribute[] pkFieldAtBase = fkProperty.GetCustomAttributes(typeof(DBPrimaryKeyFieldAttribute), true) as DBPrimaryKeyFieldAttribute[];

                                                    if (pkFieldAtBase != null && pkFieldAtBase.Length > 0)
                                                    {
                                                        DBSerializableFieldAttribute[] fkFieldAtBase = fkProperty.GetCustomAttributes(typeof(DBSerializableFieldAttribute), true) as DBSerializableFieldAttribute[];
                                                        fkNodeName = (fkFieldAtBase == null || fkFieldAtBase.Length == 0 || string.IsNullOrEmpty(fkFieldAtBase[0].Name)) ? fkProperty.Name.ToLowerInvariant() : fkFieldAtBase[0].Name.ToLowerInvariant();
                                                        fkValue = fkProperty.GetValue(subValue, null).ToString();
                                                        break;
                                                    }
                                                }

                                                // Types with no primary-key property cannot be
                                                // referenced, so the item is nested in full, subject
                                                // to the depth limit.
                                                if (fkNodeName == null)
                                                {
                                                    if (recurse >= 0)
                                                        ToXml(document, propertyNode, subValue, (recurse - 1), foreignReferences);
                                                }
                                                else
                                                {
                                                    propertyNode.Attributes.Append(document.CreateAttribute(fkNodeName)).Value = fkValue;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Single values follow the same choice as list items: plain
                                    // values become text, and DBSerializable values become a key
                                    // reference or, without a key, a nested element.
                                    if (!property.PropertyType.IsDefined(typeof(DBSerializableAttribute), true))
                                    {
                                        // An XmlDocument value replaces the property element with
                                        // an imported deep copy of its root element. The
                                        // property's own element name therefore does not appear in
                                        // the output.
                                        if (nodeValue is XmlDocument)
                                            propertyNode.ParentNode.ReplaceChild(document.ImportNode((nodeValue as XmlDocument).DocumentElement, true), propertyNode);
                                        else
                                            propertyNode.AppendChild(document.CreateTextNode(nodeValue.ToString()));
                                    }
                                    else
                                    {
                                        string fkNodeName = null;
                                        string fkValue = null;

                                        foreach (PropertyInfo fkProperty in property.PropertyType.GetProperties())
                                        {
                                            DBPrimaryKeyFieldAttribute[] pkFieldAtBase = fkProperty.GetCustomAttributes(typeof(DBPrimaryKeyFieldAttribute), true) as DBPrimaryKeyFieldAttribute[];

                                            if (pkFieldAtBase != null && pkFieldAtBase.Length > 0)
                                            {
                                                DBSerializableFieldAttribute[] fkFieldAtBase = fkProperty.GetCustomAttributes(typeof(DBSerializableFieldAttribute), true) as DBSerializableFieldAttribute[];
                                                fkNodeName = (fkFieldAtBase == null || fkFieldAtBase.Length == 0 || string.IsNullOrEmpty(fkFieldAtBase[0].Name)) ? fkProperty.Name.ToLowerInvariant() : fkFieldAtBase[0].Name.ToLowerInvariant();
                                                object fkValueObj = fkProperty.GetValue(nodeValue, null);
                                                // A null key value throws here, and the catch around
                                                // the property skips it.
                                                fkValue = fkValueObj.ToString();
                                                break;
                                            }
                                        }

                                        if (fkNodeName == null)
                                        {
                                            if (recurse >= 0)
                                                ToXml(document, propertyNode, nodeValue, (recurse - 1), foreignReferences);
                                        }
                                        else
                                        {
                                            propertyNode.Attributes.Append(document.CreateAttribute(fkNodeName)).Value = fkValue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Queued references are written under the same parent as the top-level object,
                // after it, and only by the call that created the dictionary.
                if (mustReset)
                {
                    WriteForeignReferences(document, parentNode, foreignReferences);
                }

                return true;
            }
        }

        /// <summary>
        /// Writing a queued object can queue more objects through its own foreign-reference
        /// properties. The loop repeats until every key, including ones added during the pass, has
        /// been written. Keys are never removed, so it ends once a pass adds nothing new.
        /// </summary>
        private static void WriteForeignReferences(XmlDocument document, XmlNode parentNode, SortedDictionary<string, object> foreignReferences)
        {
            List<string> written = new List<string>();

            while (written.Count < foreignReferences.Count)
            {
                // Iterates over a copy of the keys because the ToXml call below can add entries,
                // and changing a SortedDictionary during enumeration throws.
                foreach (string key in new List<string>(foreignReferences.Keys))
                {
                    if (written.Contains(key))
                        continue;

                    written.Add(key);
                    // Each queued object is written with depth 0 and the shared dictionary, so its
                    // nested calls add to the queue instead of flushing it. Because the parent
                    // node is passed in, it goes under that node rather than under its own table
                    // container.
                    ToXml(document, parentNode, foreignReferences[key], 0, foreignReferences);
                }
            }
        }
    }
}
