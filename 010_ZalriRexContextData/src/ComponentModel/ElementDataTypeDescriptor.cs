using System;
using System.Diagnostics;
using System.Xml;
using System.Xml.Schema;
using System.ComponentModel;
using System.Collections.Generic;

namespace ZalriRex.ContextData.ComponentModel {
	/// <summary>
	/// Определяет общую для экземпляров databound POCO свойства и методы, для того чтобы
	/// общие средства могли использовать произвольный объект через TypeDescriptor
	/// </summary>
	public abstract class ElementDataTypeDescriptor: ITypedList {
		/// <summary>
		/// Filled once on the first GetItemProperties call from the schema's top-level elements and
		/// reused after that, so later schema changes are not picked up.
		/// </summary>
		private List<PropertyDescriptor> m_ListAccessors;
		/// <summary>
		/// Supplies record schema as an XmlSchema
		/// </summary>
		protected abstract XmlSchema Schema {
			get;
		}
		/// <summary>
		/// Supplies (common) type name
		/// </summary>
		protected abstract string Name {
			get;
		}
		/// <summary>
		/// Supplies (Execution) Context Id
		/// </summary>
		protected abstract string ContextId {
			get;
		}

		/// <summary>
		/// Формирует описание свойств данного объекта
		/// </summary>
		/// <param name="listAccessors">Аксессоры свойств текущего объекта</param>
		/// <returns>Свойства данного объекта</returns>
		public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors) {
			// The listAccessors argument is ignored; every call returns the same flat property set
			// built from the schema.
			if( null == m_ListAccessors) {
				XmlSchema xsd = Schema;
				m_ListAccessors = new List<PropertyDescriptor>();
				foreach( System.Collections.DictionaryEntry de in xsd.Elements) {
					// Only XmlSchemaElement entries become properties; other global schema items
					// are skipped.
					if( de.Value is XmlSchemaElement ) {
						XmlSchemaElement elem = (XmlSchemaElement)de.Value;
						// This assumes the schema is compiled, so ElementSchemaType is set; a
						// complex-typed element has a null Datatype and is exposed as text.
						Type valueType = elem.ElementSchemaType.Datatype != null ? elem.ElementSchemaType.Datatype.ValueType : null;
						Trace.WriteLine(elem.Name + " " + elem.ElementSchemaType.Name 
							+ " " + (valueType != null ? valueType.FullName : "")
							);
						// Every property is created writable; the CLR value type from the schema
						// drives conversion in GetValue.
						m_ListAccessors.Add(new ElementDataPropertyDescriptor(valueType, elem.Name, false));
					}
				}
			}
			// A new collection is built from the cached list on each call, so callers cannot
			// change the cache through it.
			return new PropertyDescriptorCollection(m_ListAccessors.ToArray());
		}
		/// <summary>
		/// Возвращает имя объекта
		/// </summary>
		/// <param name="listAccessors">Аксессоры</param>
		/// <returns>Имя объекта</returns>
		public string GetListName(PropertyDescriptor[] listAccessors) {
			// The same name is returned whatever accessors are passed.
			return Name;
		}
		/// <summary>
		/// Конструктор по умолчанию
		/// </summary>
		protected ElementDataTypeDescriptor() {
		}

		/// <summary>
		/// Реализация дескриптора для правильного отображения в представлениях
		/// </summary>
		protected class ElementDataPropertyDescriptor: PropertyDescriptor {
			/// <summary>
			/// Тип данных объекта из базы данных
			/// </summary>
			private Type m_PropertyType;
			/// <summary>
			/// Имя свойства объекта
			/// </summary>
			private string m_PropertyName;
			/// <summary>
			/// Только для чтения
			/// </summary>
			private bool m_ReadOnly;

			/// <summary>
			/// конструктор по умолчанию для создания дескриптора извне недоступен
			/// </summary>
			private ElementDataPropertyDescriptor():base((MemberDescriptor)null) {
			}

			/// <summary>
			/// Конструктор для заполнения и инициализации дескриптора
			/// </summary>
			/// <param name="propertyType">Тип свойства объекта</param>
			/// <param name="propertyName">Имя свойства</param>
			/// <param name="readOnly">Только для чтения</param>
			public ElementDataPropertyDescriptor(Type propertyType, string propertyName, bool readOnly) 
				: base(propertyName, new Attribute[0] ) {
				m_PropertyType = propertyType;
				m_PropertyName = propertyName;
				m_ReadOnly = readOnly;
			}

			/// <summary>
			/// По умолчанию реализация разрешается
			/// </summary>
			/// <param name="component">Компонент</param>
			/// <returns>Истину</returns>
			public override bool CanResetValue(object component) {
				return true;
			}

			/// <summary>
			/// По умолчанию данный дескриптор работает с компонентом типа XmlNode
			/// (совместим с результатами select<T>
			/// </summary>
			public override Type ComponentType {
				get {
					// Binding code uses this to match components, and every accessor below rejects
					// anything that is not an XmlNode.
					return typeof(XmlNode);
				}
			}

			/// <summary>
			/// Возвращает значение свойства компонента
			/// </summary>
			/// <param name="component">Компонент</param>
			/// <returns>Значение свойства</returns>
			public override object GetValue(object component) {
				XmlNode elementData = component as XmlNode;
				if( null == elementData)
					throw new ArgumentException("Invalid XML node", "component");
				// The property name goes straight into the XPath, so it must be a valid child
				// element name; when several children share it, only the first is used.
				XmlNode node = elementData.SelectSingleNode("./" + m_PropertyName);
				if( null == node) 
					return null;
				if( m_PropertyType != null) {
					// The conversion uses the current culture, so "1.5" for a Double property
					// parses only where the decimal separator is a dot; an empty element text
					// yields null for non-string types.
					if( node.InnerText.Length == 0 && m_PropertyType != typeof(string))
						return null;
					if( m_PropertyType == typeof(bool)) {
						string text = node.InnerText.Trim();
						if( text == "1")
							return true;
						if( text == "0")
							return false;
					}
					return Convert.ChangeType(node.InnerText, m_PropertyType);
				}
				return node.InnerText;
			}

			/// <summary>
			/// Сообщает о том, что свойство только для чтения
			/// </summary>
			public override bool IsReadOnly {
				get {
					return m_ReadOnly;
				}
			}

			/// <summary>
			/// Тип объекта из базы данных
			/// </summary>
			public override Type PropertyType {
				get {
					if( null == m_PropertyType)
						return typeof(string);
					return m_PropertyType;
				}
			}

			/// <summary>
			/// Восстанавливает значение свойства
			/// </summary>
			/// <param name="component">Компонент</param>
			public override void ResetValue(object component) {
				XmlNode elementData = component as XmlNode;
				if( null == elementData)
					throw new ArgumentException("Invalid XML node", "component");
				XmlNode node = elementData.SelectSingleNode("./" + m_PropertyName);
				if( null != node ) {
					// Without an OriginalValue attribute, which SetValue writes before the first
					// edit, reset leaves the text as it is.
					XmlAttribute attr = node.Attributes["OriginalValue"];
					if( null != attr ) {
						node.InnerText = attr.Value;
					}
				}
			}

			/// <summary>
			/// Устанавливает значению свойства
			/// </summary>
			/// <param name="component">Компонент</param>
			/// <param name="value">Новое значение</param>
			public override void SetValue(object component, object value) {
				XmlNode elementData = component as XmlNode;
				if( null == elementData)
					throw new ArgumentException("Invalid XML node", "component");
				XmlNode node = elementData.SelectSingleNode("./" + m_PropertyName);
				// A missing child is added at the end of the record, so the element order can
				// differ from the schema.
				if( null == node ) {
					// свойства object record data должны быть предопределены
					node = elementData.OwnerDocument.CreateElement(m_PropertyName);
					elementData.AppendChild(node);
				}
				// The pre-edit text is stored only on the first edit. For example, "5" changed to
				// "7" and then to "9" keeps OriginalValue="5", so a reset brings back "5".
				if( node.Attributes["OriginalValue"] == null ) {
					XmlAttribute attr;
					attr = attr = node.OwnerDocument.CreateAttribute("OriginalValue");
					node.Attributes.Append(attr);
					attr.Value = node.InnerText;
				}
				// A null value throws here, and the text is written with ToString in the current
				// culture, matching how GetValue reads it back.
				node.InnerText = value.ToString();
			}

			/// <summary>
			/// Всегда сохраняет значение резервации вызывающего объекта
			/// </summary>
			/// <param name="component">Ссылка на компонент</param>
			/// <returns>Истину</returns>
			public override bool ShouldSerializeValue(object component) {
				return true;
			}
		}
	}
}
