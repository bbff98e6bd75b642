/*
 * Lets a subclass mirror one XML element record as its own public properties and fields, and later
 * work out which of them changed. A constructor keeps the source node and fills matching members
 * through XmlPacking.FillValues. BuildXmlUpdate then walks the same source nodes, re-reads each
 * member, compares it with the node's original value and writes only the differing ones into a new
 * Element document. Two attributes steer that pass: one marks the member holding the record
 * identifier, the other forces or suppresses updating a member. The source node is kept as state,
 * so comparisons are made against the node's values, not against earlier builds.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Data;

namespace ZalriRex.ContextData
{
	public abstract class ContextDataObject
	{

        /// <summary>
        /// Marks the member whose value becomes the ID attribute of the update document. That
        /// member is never written as a value node.
        /// </summary>
        [AttributeUsage (AttributeTargets.Property | AttributeTargets.Field, AllowMultiple=false)]
        public class ContextDataIdentifierAttribute : Attribute
        {
            public ContextDataIdentifierAttribute()
            { }
        }

        /// <summary>
        /// Default compares old and new values; Always writes the member whenever its node exists;
        /// Never skips it even when it differs.
        /// </summary>
        public enum ContextDataUpdateMode
        {
            Default,
            Always,
            Never
        }

        [AttributeUsage (AttributeTargets.Property | AttributeTargets.Field, AllowMultiple=false)]
        public class ContextDataUpdateAttribute : Attribute
        {
            public ContextDataUpdateMode UpdateMode
            {
                get;
                protected set;
            }

            public ContextDataUpdateAttribute (ContextDataUpdateMode updateMode)
            {
                UpdateMode = updateMode;
            }
        }

        private XmlNode m_SourceNode;

        protected ContextDataObject ()
        {
        }

        protected ContextDataObject(XmlNode sourceNode)
        {
            m_SourceNode = sourceNode;
            LoadXmlSource ();
        }

        /// <summary>
        /// Uses the root element, so the value nodes are the document element's children.
        /// </summary>
        protected ContextDataObject (XmlDocument sourceDoc)
        {
            m_SourceNode = sourceDoc.DocumentElement;
            LoadXmlSource();
        }

        protected void LoadXmlSource ()
        {
            XmlPacking.FillValues (m_SourceNode, this);
        }

        /// <summary>
        /// Returns null when no member differs. Otherwise it returns an Element root holding one
        /// value node per changed member, plus the identifier as an ID attribute when an identifier
        /// member holds a non-null value.
        /// </summary>
        public XmlDocument BuildXmlUpdate ()
        {
            XmlDocument doc = null;
            XmlNode rootNode = null;

            string elementID = null;

            Type tt = this.GetType ();
            // Only members named by a source node are considered. A member with no node, or a node
            // with no matching public member, produces nothing.
            foreach (XmlNode node in m_SourceNode)
            {
                string name = XmlPacking.GetName(node);
                // Any exception for one node, such as a failing getter or an unparsable node
                // value, is swallowed, and that node contributes nothing.
                try
                {
                    
                    object newValue = null;
                    bool retrieved = false;

                    // Example: a node typed "int" with text 5 gives the boxed int 5. If the
                    // property now holds 7, CompareTo returns non-zero and 7 is written.
                    object currValue = XmlPacking.GetValue (node);

                    bool needUpdate = false;
                    // A property of that name is checked first; a field is looked up only when no
                    // property matches.
                    PropertyInfo prop = tt.GetProperty (name);
                    
                    if (prop != (PropertyInfo)null)
                    {
                        retrieved = true;

                        newValue = prop.GetValue(this);
                        
                        object[] idAttrs = prop.GetCustomAttributes (typeof(ContextDataIdentifierAttribute), true);
                        if (idAttrs != null && idAttrs.Length > 0)
                        {
                            if (newValue != null)
                                elementID = newValue.ToString();
                            // Moves to the next source node, so the identifier is recorded but
                            // never compared or written.
                            continue;
                        }

                        object[] updateAttrs = prop.GetCustomAttributes (typeof(ContextDataUpdateAttribute), true);
                        if (updateAttrs != null && updateAttrs.Length > 0)
                        {
                            // Only the first attribute is read; AllowMultiple=false makes it the
                            // only one.
                            ContextDataUpdateAttribute attr = (ContextDataUpdateAttribute)updateAttrs[0];
                            switch ( attr.UpdateMode )
                            {
                                case ContextDataUpdateMode.Always:
                                    needUpdate = true; 
                                    break;
                                    
                                // This continue leaves both the switch and the loop body, so a
                                // Never member is skipped even when its value changed. Always
                                // falls through to the comparison, which can only add to
                                // needUpdate.
                                case ContextDataUpdateMode.Never:
                                    continue;                                    
                            }
                        }
                    }
                    else
                    {
                        FieldInfo field = tt.GetField(name);

                        if (field != (FieldInfo)null)
                        {
                            retrieved = true;
                            newValue = field.GetValue(this);

                            object[] idAttrs = field.GetCustomAttributes(typeof(ContextDataIdentifierAttribute), true);
                            if (idAttrs != null && idAttrs.Length > 0)
                            {
                                if (newValue != null)
                                    elementID = newValue.ToString();
                                continue;
                            }

                            object[] updateAttrs = field.GetCustomAttributes(typeof(ContextDataUpdateAttribute), true);
                            if (updateAttrs != null && updateAttrs.Length > 0)
                            {
                                ContextDataUpdateAttribute attr = (ContextDataUpdateAttribute)updateAttrs[0];
                                switch (attr.UpdateMode)
                                {
                                    case ContextDataUpdateMode.Always:
                                        needUpdate = true;
                                        break;

                                    case ContextDataUpdateMode.Never:
                                        continue;
                                }
                            }
                        }
                    }
                    
                    if (retrieved)
                    {
                        // A null on one side and a value on the other always counts as a change;
                        // two nulls never do.
                        if (newValue == null)
                        {
                            if ( currValue != null )
                            {
                                needUpdate = true;
                            }
                        }
                        else
                        {
                            if ( currValue == null )
                            {
                                needUpdate = true;
                            }
                            else
                            {
                                if ( newValue is System.IComparable && newValue.GetType() == currValue.GetType() )
                                {
                                    // CompareTo takes only a value of the same type. A value of
                                    // another type, such as a long member read from an int node,
                                    // goes to Equals below, which counts it as changed.
                                    if ( ((IComparable)newValue).CompareTo(currValue) != 0 )
                                        needUpdate = true;
                                } 
                                else
                                {
                                    // Used for differing runtime types or types without
                                    // IComparable. For example, an int member read back against an
                                    // untyped node compares int 5 with string "5", which Equals
                                    // reports as different.
                                    if ( ! newValue.Equals(currValue) )
                                        needUpdate = true;
                                }
                            }
                        }
                    }

                    if (needUpdate)
                    {
                        // The document is created lazily on the first change, which is how an
                        // unchanged object yields null.
                        if ( doc == null )
                        {
                            doc = new XmlDocument();
                            rootNode = doc.CreateElement (ElementDataNodeName.ElementNode);
                            doc.AppendChild (rootNode);
                        }

                        // Written in the Auto format, so the node's element name is the member's
                        // name.
                        XmlPacking.AddValue(rootNode, name, newValue);
                    }
                }
                catch
                {
                }
            }

            // An identifier with no accompanying change is dropped along with the null result.
            if ( doc != null && elementID != null )
            {
                XmlAttribute idAttr = doc.CreateAttribute (ElementDataNodeName.ElementID);
                idAttr.Value = elementID;
                doc.DocumentElement.Attributes.Append (idAttr);
            }

            return doc;
		}
	}
}
