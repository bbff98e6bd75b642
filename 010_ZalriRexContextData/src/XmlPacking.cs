/*
 * Packs named, typed values into XML nodes, reads them back, and copies a set of such nodes onto
 * an object's public members by name. Each value node is either an element named after the value
 * (encoded for XML) or a Value element with a name attribute. It may carry a type attribute (bool,
 * int, long, date, time or datetime; absent means string) and nil for null. The AddValue overloads
 * write nodes. GetName, GetValue, GetValueType and GetSqlDbType read back the name, data, CLR type
 * and SQL type from the same type tokens, and FillValues combines GetName and GetValue to set
 * members.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Data;
using System.Globalization;

namespace ZalriRex.ContextData
{
    public static class XmlPacking
    {
        /// <summary>
        /// The Value format gives &lt;Value name="First Name"&gt;; any other format gives an
        /// element named by XmlConvert.EncodeLocalName, such as First_x0020_Name, which GetName
        /// decodes back. The parent must be a node inside a document, because its OwnerDocument
        /// creates the new nodes.
        /// </summary>
        private static XmlNode CreateChildNode(XmlNode parent, string dataType, string name, XmlPackingFormat format)
        {
            XmlNode node;
            if (format == XmlPackingFormat.Value)
            {
                node = parent.OwnerDocument.CreateElement (ElementDataNodeName.ValueNode);
                XmlAttribute nameAttr = parent.OwnerDocument.CreateAttribute ("name");
                nameAttr.Value = name;
                node.Attributes.Append (nameAttr);
            }
            else
            {
                node = parent.OwnerDocument.CreateElement (XmlConvert.EncodeLocalName(name));
            }
            // Untyped nodes get no type attribute, and the readers treat such nodes as strings.
            if (!string.IsNullOrEmpty(dataType))
            {
                XmlAttribute typeAttr = parent.OwnerDocument.CreateAttribute("type");
                typeAttr.Value = dataType;
                node.Attributes.Append(typeAttr);
            }

            parent.AppendChild (node);
            return node;
        }

        /// <summary>
        /// Retrieves the name of a value from an xml node containing a ContextData value.
        /// </summary>
        /// <param name="node">XmlNode representing a value.</param>
        /// <returns>Name of the value contained in the node.</returns>
        public static string GetName(XmlNode node)
        {
            // A name attribute takes precedence over the element name, so both packing formats
            // read back the original name.
            XmlAttribute nameAttr = node.Attributes["name"];
            string name;
            if (nameAttr != null)
            {
                name = nameAttr.Value;
            }
            else
            {
                name = XmlConvert.DecodeName(node.LocalName);
            }
            return name;
        }

        /// <summary>
        /// Date, time and datetime all map to DateTime. An unknown token is passed to Type.GetType
        /// as a type name, which yields null when no such type is found.
        /// </summary>
        public static Type GetValueType(XmlNode node)
        {
            XmlAttribute typeAttr = node.Attributes["type"];
            if (typeAttr == null || typeAttr.Value.Equals("string"))
            {
                return typeof(string);
            }
            else if ( typeAttr.Value.Equals ("bool"))
            {
                return typeof(bool);
            }
            else if ( typeAttr.Value.Equals ("int"))
            {
                return typeof(int);
            }
            else if ( typeAttr.Value.Equals ("long"))
            {
                return typeof(long);
            }
            else if ( typeAttr.Value.Equals ("date"))
            {
                return typeof(DateTime);
            }
            else if ( typeAttr.Value.Equals ("time"))
            {
                return typeof(DateTime);
            }
            else if ( typeAttr.Value.Equals ("datetime"))
            {
                return typeof(DateTime);
            }
            else
                return Type.GetType(typeAttr.Value);
        }

        /// <summary>
        /// Uses the same tokens as GetValueType but returns SQL Server types: all three date forms
        /// give DateTime, and an unknown token gives Variant rather than null.
        /// </summary>
        public static SqlDbType GetSqlDbType(XmlNode node)
        {
            XmlAttribute typeAttr = node.Attributes["type"];
            if (typeAttr == null || typeAttr.Value.Equals("string"))
            {
                return SqlDbType.NVarChar;
            }
            else if ( typeAttr.Value.Equals ("bool"))
            {
                return SqlDbType.Bit;
            }
            else if ( typeAttr.Value.Equals ("int"))
            {
                return SqlDbType.Int;
            }
            else if ( typeAttr.Value.Equals ("long"))
            {
                return SqlDbType.BigInt;
            }
            else if ( typeAttr.Value.Equals ("date"))
            {
                return SqlDbType.DateTime;
            }
            else if ( typeAttr.Value.Equals ("time"))
            {
                return SqlDbType.DateTime;
            }
            else if ( typeAttr.Value.Equals ("datetime"))
            {
                return SqlDbType.DateTime;
            }
            else
                return SqlDbType.Variant;
        }

        /// <summary>
        /// Retrieves a value from an xml node containing a ContextData value.
        /// </summary>
        /// <param name="node">XmlNode representing a value.</param>
        /// <returns>Actual data contained in the node.</returns>
        public static object GetValue(XmlNode node)
        {
            XmlAttribute typeAttr = node.Attributes["type"];
            XmlAttribute nilAttr = node.Attributes["nil"];
            object value;
            bool isNull = false;
            // Boolean.Parse ignores case, so both "true" and "True" (the forms the two writers
            // produce) mark a null, while any other non-boolean text throws FormatException.
            if (nilAttr != null)
                isNull = Boolean.Parse(nilAttr.Value);

            // The nil flag is consulted only for untyped and string nodes; the typed writers below
            // never write nil.
            if (typeAttr == null)
            {
                value = isNull ? null : node.InnerText;
            }
            else if (typeAttr.Value.Equals("string"))
            {
                value = isNull ? null : node.InnerText;
            }
            else if ( typeAttr.Value.Equals ("bool"))
            {
                value = XmlConvert.ToBoolean(node.InnerText);
            }
            else if ( typeAttr.Value.Equals ("int"))
            {
                value = XmlConvert.ToInt32(node.InnerText);
            }
            else if ( typeAttr.Value.Equals ("long"))
            {
                value = XmlConvert.ToInt64(node.InnerText);
            }
            else if ( typeAttr.Value.Equals ("date"))
            {
                // Each date form is parsed with the exact layout its writer uses, so a date node
                // must hold yyyy-MM-dd text; any other layout throws FormatException.
                value = XmlConvert.ToDateTime(node.InnerText, "yyyy-MM-dd");
            }
            else if ( typeAttr.Value.Equals ("time"))
            {
                value = XmlConvert.ToDateTime(node.InnerText, "HH:mm:sszzzzzz");
            }
            else if ( typeAttr.Value.Equals ("datetime"))
            {
                value = XmlConvert.ToDateTime(node.InnerText, "yyyy-MM-ddTHH:mm:sszzzzzz");
            }
            else
            {
                // An unrecognized type token gives null rather than an error, which BuildXmlUpdate
                // then treats as a null original value.
                value = null;
            }

            return value;
        }

        /// <summary>
        /// Creates an xml node containing a value
        /// </summary>
        /// <param name="parent">Parent XmlNode for new value node.</param>
        /// <param name="name">Name to identify this value in the protocol.</param>
        /// <param name="value">Value to be packed in xml node.</param>
        public static void AddValue (XmlNode parent, string name, object value)
        {
            AddValue (parent, name, value, XmlPackingFormat.Auto);
        }

        public static void AddValue(XmlNode parent, string name, object value, XmlPackingFormat format)
        {
            // A null object is written as an untyped node with nil="true".
            if (value == null)
            {
                XmlNode node = CreateChildNode(parent, null, name, format);

                XmlAttribute attr = node.OwnerDocument.CreateAttribute("nil");
                attr.Value = "true";
                node.Attributes.Append(attr);
            }
            else
            {
                // A non-null value is dispatched on its exact runtime type. Types other than bool,
                // int, long and DateTime, such as double, are written through ToString as untyped
                // text, so GetValue reads them back as strings.
                Type type = value.GetType();
                if (type.Equals(typeof(bool)))
                    AddValue(parent, name, (bool)value, format);
                else if (type.Equals(typeof(int)))
                    AddValue(parent, name, (int)value, format);
                else if (type.Equals(typeof(long)))
                    AddValue(parent, name, (long)value, format);
                else if (type.Equals(typeof(DateTime)))
                    AddValue(parent, name, (DateTime)value, format);
                else
                    AddValue(parent, name, value.ToString(), format);
            }
        }

        public static void AddValue (XmlNode parent, string name, string value)
        {
            AddValue(parent, name, value, XmlPackingFormat.Auto);
        }

        /// <summary>
        /// Writes nil as Boolean.TrueString ("True"), while the object overload writes "true";
        /// GetValue accepts both.
        /// </summary>
        public static void AddValue(XmlNode parent, string name, string value, XmlPackingFormat format)
        {
            XmlNode node = CreateChildNode(parent, null, name, format);

            if (value == null)
            {
                XmlAttribute nilAttr = node.OwnerDocument.CreateAttribute("nil");
                nilAttr.Value = Boolean.TrueString;
                node.Attributes.Append(nilAttr);
            }
            else
            {
                node.AppendChild(node.OwnerDocument.CreateTextNode(value));
            }
        }

        public static void AddValue (XmlNode parent, string name, Boolean value)
        {
            AddValue (parent, name, value, XmlPackingFormat.Auto);
        }

        /// <summary>
        /// Writes lowercase true or false, a form that XmlConvert.ToBoolean reads back.
        /// </summary>
        public static void AddValue(XmlNode parent, string name, Boolean value, XmlPackingFormat format)
        {
            XmlNode node = CreateChildNode(parent, "bool", name, format);
            node.AppendChild(node.OwnerDocument.CreateTextNode(value ? "true" : "false"));
        }


        public static void AddValue (XmlNode parent, string name, int value)
        {
            AddValue (parent, name, value, XmlPackingFormat.Auto);
        }

        public static void AddValue(XmlNode parent, string name, int value, XmlPackingFormat format)
        {
            XmlNode node = CreateChildNode(parent, "int", name, format);
            node.AppendChild(node.OwnerDocument.CreateTextNode(value.ToString()));
        }

        public static void AddValue(XmlNode parent, string name, long value)
        {
            AddValue(parent, name, value, XmlPackingFormat.Auto);
        }

        public static void AddValue(XmlNode parent, string name, long value, XmlPackingFormat format)
        {
            XmlNode node = CreateChildNode(parent, "long", name, format);
            node.AppendChild(node.OwnerDocument.CreateTextNode(value.ToString()));
        }

        /// <summary>
        /// DateTime overloads without flags write both date and time.
        /// </summary>
        public static void AddValue(XmlNode parent, string name, DateTime value)
        {
            AddValue (parent, name, value, true, true, XmlPackingFormat.Auto);
        }

        public static void AddValue (XmlNode parent, string name, DateTime value, bool includeDate, bool includeTime)
        {
            AddValue (parent, name, value, includeDate, includeTime, XmlPackingFormat.Auto);
        }

        public static void AddValue (XmlNode parent, string name, DateTime value, XmlPackingFormat format)
        {
            AddValue (parent, name, value, true, true, format);
        }

        /// <summary>
        /// The flags choose the token: both true give datetime, date only gives date, time only
        /// gives time, and with both false no node is added at all.
        /// </summary>
        public static void AddValue(XmlNode parent, string name, DateTime value, bool includeDate, bool includeTime, XmlPackingFormat format)
        {
            XmlNode node = null;
            if (includeDate)
            {
                if (includeTime)
                {
                    node = CreateChildNode(parent, "datetime", name, format);
                    // A UTC value is converted to local time first, so the printed local offset
                    // matches the clock time.
                    DateTime written = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
                    node.AppendChild(node.OwnerDocument.CreateTextNode(written.ToString("yyyy-MM-ddTHH:mm:sszzzzzz", CultureInfo.InvariantCulture)));
                }
                else
                {
                    node = CreateChildNode(parent, "date", name, format);
                    // Date-only values are written without UTC conversion, so a UTC value keeps
                    // its UTC calendar date.
                    node.AppendChild(node.OwnerDocument.CreateTextNode(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                }
            }
            else if (includeTime)
            {
                node = CreateChildNode(parent, "time", name, format);
                // As in the datetime case, a UTC value is shifted to local time so that the
                // written offset fits the clock time.
                node.AppendChild (node.OwnerDocument.CreateTextNode ((value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value).ToString ("HH:mm:sszzzzzz", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Fills all public properties of a target object with the values contained in the parent xml node.
        /// Every node in the xml parent is a value node with an attribute representing the value's name.
        /// </summary>
        /// <param name="parent">Parent node containing the values.</param>
        /// <param name="target">Object to receive the values.</param>
        public static void FillValues (XmlNode parent, Object target)
        {
            // Only members named by a child node are touched; every other member keeps its value,
            // and nodes with no matching member are ignored.
            Type tt = target.GetType();

            foreach (XmlNode node in parent)
            {
                string name = XmlPacking.GetName (node);

                try
                {
                    // GetProperty and GetField without binding flags find only public members, and
                    // a property is preferred over a field of the same name.
                    PropertyInfo propInfo = tt.GetProperty(name);
                    if (propInfo != null)
                    {
                        // A value whose type does not fit the member, such as a string from an
                        // untyped node going into an int property, makes SetValue throw. The error
                        // is swallowed and the member keeps its old value.
                        try
                        {
                            propInfo.SetValue(target, XmlPacking.GetValue(node));
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        FieldInfo fieldInfo = tt.GetField(name);
                        if (fieldInfo != null)
                        {
                            try
                            {
                                fieldInfo.SetValue(target, XmlPacking.GetValue(node));
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
