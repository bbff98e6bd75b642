using System;

namespace ZalriRex.ContextData {
	public enum DataParameterType { Null, Integer, Double, DateTime, Boolean, String };
	/// <summary>
	/// Сообщает возможности источника данных
	/// </summary>
	[Flags]
	public enum ElementDataCapability {
		/// <summary>
		/// Values are single bits so a source can combine them, for example List | Load = 3.
		/// </summary>
		List = 1, Load = 2, Create = 4, Update = 8
	};
}
