/*
 * Declares the meanings a configured destination column can carry, and reads a contacts provider's
 * XML configuration into its fields. Initialize stores the identity, table and trace context, then
 * walks the top-level configuration nodes by name. These nodes give single column names, filter
 * and sort-order objects, extra meaningful fields with integer roles, and destination groups. Each
 * destination group becomes several entries in m_DestinationFields that share the group's index,
 * one entry per column or fixed constant. Node names not listed in the switch are ignored.
 */
namespace ZalriRex.Dialer
{
	using System;
	using System.Collections.Specialized;
	using System.Xml;
    using Admin;
	using ZalriRex.Data;

	/// <summary>
	/// Significato di un campo di destinazione.
	/// </summary>
	public enum DestinationFieldMeaning
	{
		/// <summary>
		/// The column holding the dialable address itself; the callback code writes the callback
		/// destination into every column with this meaning.
		/// </summary>
		Destination,
		DestinationType,
		DestinationRole,
		DestinationCost,
		DestinationMedia
	}

	/// <summary>
	/// Interfaccia di un gestore di contatti
	/// </summary>
	public abstract class BaseDBContactsDataSource4 : BaseDBContactsDataSource3, IContactsDataSource4
	{
		/// <summary>
		/// Metodo da invocare dopo la creazione di ciascuna istanza pubblica
		/// </summary>
		/// <param name="id">Nome univoco dell'elemento</param>
		public virtual void Initialize(string id, DBConnectionProperties connectionProperties, string dataSource, XmlNodeList configuration, NameValueCollection extraData)
		{
			m_UserDataTable = dataSource;
			m_ContextTrace = string.Format("ContactsProvider({0})", id);
			m_Id = id;
			m_Configuration = configuration;
			string fieldname;
			// For the single-value cases, a later node with the same name replaces the value set
			// by an earlier one.
			foreach(XmlNode node in configuration)
			{
				switch(node.Name)
				{
					case "contactId":
						m_FieldContactId = node.InnerText;
						break;
					case "description":
						m_FieldDescription = node.InnerText;
						break;
					case "customerId":
						m_FieldCustomerId = node.InnerText;
						break;
					case "appointmentArea":
						m_FieldAppointmentArea = node.InnerText;
						break;
					case "UserFilter":
						m_UserFilter = new DataFilter(node);
						break;
					case "SystemFilter":
						m_SystemFilter = new DataFilter(node);
						break;
					case "CurrentActivityFilter":
						m_CurrentActivityFilter = new DataFilter(node);
						break;
					case "UserSortOrders":
						m_UserSortOrder = new DataSortOrder(node);
						break;
					case "SystemSortOrders":
						m_SystemSortOrder = new DataSortOrder(node);
						break;
					case "others":
						XmlNodeList meaningNodes = node.SelectNodes("meaning");
						for(int meaningidx = 0; meaningidx < meaningNodes.Count; meaningidx++)
						{
							XmlNode meaningNode = meaningNodes.Item(meaningidx);
							// Both fieldname and role are required; a missing attribute, or a role
							// that is not an XML integer, throws out of Initialize.
							fieldname = meaningNode.Attributes["fieldname"].Value;
							int role = XmlConvert.ToInt32(meaningNode.Attributes["role"].Value);
							m_OtherMeaningFulFields.Add(fieldname, role);
						}
						break;
					case "destinations":
						XmlNodeList destinationsNodes = node.SelectNodes("destination");
						for(int destinationsidx = 0; destinationsidx < destinationsNodes.Count; destinationsidx++)
						{
							XmlNode destinationNode = destinationsNodes.Item(destinationsidx);
							fieldname = destinationNode.Attributes["value"].Value;
							// destinationsidx is the element's position among the destination
							// nodes, and every entry built from this element carries it. Column
							// entries pass -1 as the fixed value. For example, a third destination
							// with value Tel3 and typefield Kind3 yields two entries, both with
							// index 2.
							m_DestinationFields.Add(fieldname, new ContactDestinationField(fieldname, DestinationFieldMeaning.Destination, -1, destinationsidx));
							// The optional *field attributes name further columns; each becomes an
							// entry keyed by that column name, with its own meaning.
							XmlAttribute dnAttr = destinationNode.Attributes["mediafield"];
							if(dnAttr != null)
								m_DestinationFields.Add(dnAttr.Value, new ContactDestinationField(dnAttr.Value, DestinationFieldMeaning.DestinationMedia, -1, destinationsidx));
							dnAttr = destinationNode.Attributes["typefield"];
							if(dnAttr != null)
								m_DestinationFields.Add(dnAttr.Value, new ContactDestinationField(dnAttr.Value, DestinationFieldMeaning.DestinationType, -1, destinationsidx));
							dnAttr = destinationNode.Attributes["rolefield"];
							if(dnAttr != null)
								m_DestinationFields.Add(dnAttr.Value, new ContactDestinationField(dnAttr.Value, DestinationFieldMeaning.DestinationRole, -1, destinationsidx));
							dnAttr = destinationNode.Attributes["costfield"];
							if(dnAttr != null)
								m_DestinationFields.Add(dnAttr.Value, new ContactDestinationField(dnAttr.Value, DestinationFieldMeaning.DestinationCost, -1, destinationsidx));
							dnAttr = destinationNode.Attributes["mediavalue"];
							if(dnAttr != null)
							{
								fieldname = dnAttr.Value;
								try
								{
									// A fixed value has no column, so it is keyed by a fresh GUID
									// in N format, which keeps the key distinct from the other
									// entries. Enum.Parse accepts a member name, ignoring case, or
									// a numeric string, and the entry stores the resulting
									// integer.
									MediaType tp = (MediaType)Enum.Parse(typeof(MediaType), fieldname, true);
									fieldname = Guid.NewGuid().ToString("N");
									m_DestinationFields.Add(fieldname, new ContactDestinationField(fieldname, DestinationFieldMeaning.DestinationMedia, (int)tp, destinationsidx));
								}
								catch
								{
									fieldname = Guid.NewGuid().ToString("N");
									// When Enum.Parse throws, the text is parsed as a plain
									// integer; if that also fails, the exception leaves
									// Initialize.
									m_DestinationFields.Add(fieldname, new ContactDestinationField(fieldname, DestinationFieldMeaning.DestinationMedia, int.Parse(dnAttr.Value), destinationsidx));
								}
							}
							// typevalue and rolevalue follow the same pattern, using
							// ContactDestinationType and ContactDestinationRole.
							dnAttr = destinationNode.Attributes["typevalue"];
							if(dnAttr != null)
							{
								fieldname = dnAttr.Value;
								try
								{
									ContactDestinationType tp = (ContactDestinationType)Enum.Parse(typeof(ContactDestinationType), fieldname, true);
									fieldname = Guid.NewGuid().ToString("N");
									m_DestinationFields.Add(fieldname, new ContactDestinationField(fieldname, DestinationFieldMeaning.DestinationType, (int)tp, destinationsidx));
								}
								catch
								{
									fieldname = Guid.NewGuid().ToString("N");
									m_DestinationFields.Add(fieldname, new ContactDestinationField(fieldname, DestinationFieldMeaning.DestinationType, int.Parse(dnAttr.Value), destinationsidx));
								}
							}
							dnAttr = destinationNode.Attributes["rolevalue"];
							if(dnAttr != null)
							{
								fieldname = dnAttr.Value;
								try
								{
									ContactDestinationRole tp = (ContactDestinationRole)Enum.Parse(typeof(ContactDestinationRole), fieldname, true);
									fieldname = Guid.NewGuid().ToString("N");
									m_DestinationFields.Add(fieldname, new ContactDestinationField(fieldname, DestinationFieldMeaning.DestinationRole, (int)tp, destinationsidx));
								}
								catch
								{
									fieldname = Guid.NewGuid().ToString("N");
									m_DestinationFields.Add(fieldname, new ContactDestinationField(fieldname, DestinationFieldMeaning.DestinationRole, int.Parse(dnAttr.Value), destinationsidx));
								}
							}
							dnAttr = destinationNode.Attributes["costvalue"];
							if(dnAttr != null)
							{
								// costvalue must be numeric, since int.Parse throws on anything
								// else; its key is a GUID in the default format.
								fieldname = Guid.NewGuid().ToString();
								m_DestinationFields.Add(fieldname, new ContactDestinationField(fieldname, DestinationFieldMeaning.DestinationCost, int.Parse(dnAttr.Value), destinationsidx));
							}
						}
						break;
				}
			}
		}
	}
}
