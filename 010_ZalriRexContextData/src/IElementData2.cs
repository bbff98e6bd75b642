using System.Xml;
using System.Xml.XPath;

namespace ZalriRex.ContextData {
	/// <summary>
	/// These overloads add campaign, activity and contact scope to the base members without
	/// replacing them, so implementers provide both sets.
	/// </summary>
	public interface IElementData2 : IElementData {
		/// <summary>
		/// Возвращает список объектов
		/// </summary>
		/// <param name="filterNames">Имена параметров для фильтрации</param>
		/// <param name="filterValues">Значения параметров</param>
		/// <returns>XmlDocument с перечнем объектов</returns>
		XmlDocument ListXml(string campaignId, string activityId, string contactId, string[] filterNames, string[] filterValues);
		/// <summary>
		/// Возвращает отдельный объект  по идентификатору
		/// </summary>
		/// <param name="elementID">Идентификатор объекта</param>
		/// <returns>XmlDocument представляющий объект с указанным идентификатором</returns>
		XmlDocument LoadXml(string campaignId, string activityId, string contactId, string elementID);
		/// <summary>
		/// Возвращает отдельный объект  по идентификатору
		/// </summary>
		/// <param name="elementID">Идентификатор объекта</param>
		/// <returns>XmlDocument представляющий объект с указанным идентификатором</returns>
		XmlDocument LoadXml(string campaignId, string activityId, string contactId, string[] filterNames, string[] filterValues);
		/// <summary>
		/// Создает новый элемент базы данных
		/// </summary>
		/// <param name="elementData">Содержимое создаваемого элемента</param>
		/// <returns>Идентификатор созданного элемента</returns>
		string Create(string campaignId, string activityId, string contactId, XmlDocument elementData);
		/// <summary>
		/// Обновляет данные объекта с идентификатором по параметрам из XML
		/// </summary>
		/// <param name="elementID">Идентификатор объекта</param>
		/// <param name="elementData">XML-параметры объекта</param>
		void UpdateXml(string campaignId, string activityId, string contactId, string elementID, XmlDocument elementData);
	} // interface IElementData2
}
