/*
 * Gives element-data providers a common base. The string-based List, Load and Update serialize to
 * XML or parse from it, and delegate to the XmlDocument methods ListXml, LoadXml and UpdateXml.
 * Those methods, like Create, throw until a subclass overrides them. The second class routes each
 * single-context XML method to a wider overload that also takes campaign, activity and contact
 * identifiers, passing null for all three, so subclasses override only the wider forms.
 * NewXmlDocument gives implementations an empty result document to fill.
 */
using System;
using System.Xml;
using System.Xml.Schema;

namespace ZalriRex.ContextData
{
	/// <summary>
	/// Base implementation of simple element data.
	/// </summary>
	public abstract class BaseElementData : IElementData
	{
		#region Default implentation for IElementData

		/// <summary>
		/// Builds a document whose only node is the ResultSet root. The ID attribute is added only
		/// for a non-null, non-empty identifier, so passing null or an empty string gives a bare
		/// root.
		/// </summary>
		protected virtual XmlDocument NewXmlDocument (string elementID)
        {
            XmlDocument doc = new XmlDocument ();

            XmlElement resultSetNode = doc.CreateElement (ElementDataNodeName.RootNode);
            if (elementID != null && elementID.Length > 0)
            {
                XmlAttribute idAttribute = doc.CreateAttribute (ElementDataNodeName.ElementID);
                idAttribute.Value = elementID;
                resultSetNode.Attributes.Append (idAttribute);
            }
            doc.AppendChild (resultSetNode);

            return doc;
        }

        protected virtual XmlDocument NewXmlDocument()
        {
            return NewXmlDocument(null);
        }

        /// <summary>
        /// Only Load is reported here. Overriding the other methods does not change this value by
        /// itself.
        /// </summary>
        public virtual ElementDataCapability Capabilities 
        {
            get { return ElementDataCapability.Load; }
        }

        public virtual string List(string[] filterNames, string[] filterValues)
        {
            return ListXml(filterNames, filterValues).OuterXml;
        }

        public virtual string Load(string elementID)
        {
            return LoadXml(elementID).OuterXml;
        }

        /// <summary>
        /// Parses the text into a new document first, so malformed XML raises an XmlException
        /// before UpdateXml is reached.
        /// </summary>
        public virtual void Update(string elementID, string elementData)
        {
            XmlDocument elDataDoc = new XmlDocument();
            elDataDoc.LoadXml(elementData);
            UpdateXml(elementID, elDataDoc);
        }

        /// <summary>
        /// Each XML-level method here throws a plain Exception, so the string wrappers above fail
        /// the same way unless the subclass overrides the matching XML method.
        /// </summary>
        public virtual XmlDocument ListXml(string[] filterNames, string[] filterValues)
        {
            throw new Exception ("The method or operation is not implemented.");
        }

        public virtual XmlDocument LoadXml(string elementID)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual string Create(XmlDocument elementData)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual void UpdateXml(string elementID, XmlDocument elementData)
        {
            throw new Exception("The method or operation is not implemented.");
        }

		#endregion
	}

    /// <summary>
    /// Maps the single-context interface onto the context-aware overloads by passing null campaign,
    /// activity and contact identifiers. Those overloads throw NotImplementedException until a
    /// subclass overrides them.
    /// </summary>
    public class BaseElementData2 : BaseElementData, IElementData2
    {
        #region IElementData Members

        public override string Create(XmlDocument elementData)
        {
            return Create(null, null, null, elementData);
        }

        public override XmlDocument ListXml(string[] filterNames, string[] filterValues)
        {
            return ListXml(null, null, null, filterNames, filterValues);
        }

        public override XmlDocument LoadXml(string elementID)
        {
            return LoadXml(null, null, null, elementID);
        }

        public override void UpdateXml(string elementID, XmlDocument elementData)
        {
            UpdateXml(null, null, null, elementID, elementData);
        }

        #endregion

        #region IElementData2 Members

        public virtual XmlDocument ListXml(string campaignId, string activityId, string contactId, string[] filterNames, string[] filterValues)
        {
            throw new NotImplementedException();
        }

        public virtual XmlDocument LoadXml(string campaignId, string activityId, string contactId, string elementID)
        {
            throw new NotImplementedException();
        }

        public virtual XmlDocument LoadXml(string campaignId, string activityId, string contactId, string[] filterNames, string[] filterValues)
        {
            throw new NotImplementedException();
        }

        public virtual string Create(string campaignId, string activityId, string contactId, XmlDocument elementData)
        {
            throw new NotImplementedException();
        }

        public virtual void UpdateXml(string campaignId, string activityId, string contactId, string elementID, XmlDocument elementData)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
