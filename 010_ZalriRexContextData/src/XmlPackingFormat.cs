/*
 * Declares XML packing format options; Auto, being zero, is the default value.
 */
namespace ZalriRex.ContextData {
	public enum XmlPackingFormat { Auto, Tag, Value };
}
