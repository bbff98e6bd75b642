/*
 * Declares context-keyed access that returns an IElementData accessor, or XML documents selected
 * by one filter name and value.
 */
using System.Xml;

namespace ZalriRex.ContextData {
	public interface IContextDataAccessor {
		IElementData GetElementAccessor(object context);
		XmlDocument GetContextData(object context, string filterName, string filterValue);
		/// <summary>
		/// Adds a history length to the same filter lookup.
		/// </summary>
		XmlDocument GetContextData(object context, string filterName, string filterValue, int historyLength);
		XmlDocument UpdateContextData(object context, string filterName, string filterValue, XmlDocument data);
	} // interface IContextDataAccessor
}
