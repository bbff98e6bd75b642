using System.Xml;
using System.Xml.XPath;

namespace ZalriRex.ContextData {
	public interface IElementData {
		/// <summary>
		/// Callers should check these flags before calling the matching List, Load, Create or
		/// Update members.
		/// </summary>
		ElementDataCapability Capabilities { get; }
		/// <summary>
		/// Возвращает список объектов
		/// </summary>
		/// <param name="filterNames">Имена параметров для фильтрации</param>
		/// <param name="filterValues">Значения параметров</param>
		/// <returns>XML в текстовой форме представляющий список объектов</returns>
		string List(string[] filterNames, string[] filterValues);
		/// <summary>
		/// Возвращает отдельный объект  по идентификатору
		/// </summary>
		/// <param name="elementID">Идентификатор объекта</param>
		/// <returns>XML в текстовой форме объекта с указанным идентификатором</returns>
		string Load(string elementID);
		/// <summary>
		/// Возвращает список объектов
		/// </summary>
		/// <param name="filterNames">Имена параметров для фильтрации</param>
		/// <param name="filterValues">Значения параметров</param>
		/// <returns>XmlDocument с перечнем объектов</returns>
		XmlDocument ListXml(string[] filterNames, string[] filterValues);
		/// <summary>
		/// Возвращает отдельный объект  по идентификатору
		/// </summary>
		/// <param name="elementID">Идентификатор объекта</param>
		/// <returns>XmlDocument представляющий объект с указанным идентификатором</returns>
		XmlDocument LoadXml(string elementID);
		/// <summary>
		/// Создает новый элемент базы данных
		/// </summary>
		/// <param name="elementData">Содержимое создаваемого элемента</param>
		/// <returns>Идентификатор созданного элемента</returns>
		string Create(XmlDocument elementData);
		/// <summary>
		/// Обновляет данные объекта с идентификатором по параметрам из XML
		/// </summary>
		/// <param name="elementID">Идентификатор объекта</param>
		/// <param name="elementData">XML-параметры объекта</param>
		void Update(string elementID, string elementData);
		/// <summary>
		/// Обновляет данные объекта с идентификатором по параметрам из XML
		/// </summary>
		/// <param name="elementID">Идентификатор объекта</param>
		/// <param name="elementData">XML-параметры объекта</param>
		void UpdateXml(string elementID, XmlDocument elementData);
	} // interface IElementData
}
