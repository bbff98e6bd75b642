/*
 * Holds the shared XML names: result-set root, identifier attribute, element root and value node.
 */
namespace ZalriRex.ContextData
{
	public struct ElementDataNodeName
	{
        public static readonly string RootNode = "ResultSet";
        public static readonly string ElementID = "ID";
        public static readonly string ElementNode = "Element";
        public static readonly string ValueNode = "Value";
	}
}
