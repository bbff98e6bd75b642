/*
 * Exposes campaign data kept by the admin configuration. It describes campaign schemas, data
 * sources and qualification trees, and it creates, reads, updates and lists records by building
 * XML for the campaign-data routines. It can also search and insert records with direct SQL on a
 * campaign's user table. Every operation first resolves the campaign through m_AdminAccess. The
 * record methods convert values by looking up each field's DBType in the campaign's FieldsConfig
 * XML, matched on NewFieldName; a field with no configured type is handled as plain text.
 */
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Admin;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using Belnolia.Api;
using Belnolia.Api.ContextData;
using Belnolia.Api.ContextData.Models;
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZalriRex.ContextData
{
	public partial class HttpApplication : BaseApplication, IContextDataAccessor, Belnolia.Api.IBelnoliaDirectDataApi, Belnolia.Api.ContextData.IContextDataApi
	{
		/// <summary>
		/// Source of campaigns and qualifications for every lookup in this class.
		/// </summary>
		private AdminAccess m_AdminAccess;

		private System.Collections.Generic.SortedList<string, AssemblyData> m_HelperAssembliesCache;

		private System.DateTime m_HelperAssembliesCacheValidity;

		private DispatcherClient m_Dispatcher;

		private HttpDomainSettings m_DomainSettings;

		private IApplicationDefinition m_ApplicationDefinition;

		private string m_DatabaseName = "ContextData";

		private ZalriRex.Data.DBConnectionProperties m_ConnectionProperties;

		/// <summary>
		/// Stores only the domain and its HTTP settings; the admin access is not set here.
		/// </summary>
		public HttpApplication(IDomain domain, HttpDomainSettings domainSettings)
		{
			m_Domain = domain;
			m_DomainSettings = domainSettings;
		}

		private static char[] QuerySeparator = new char[] { '&' };

		private static char[] ValueSeparator = new char[] { '=' };

		private static char[] LineSeparator = new char[] { '\r', '\n' };

		/// <summary>
		/// The UTF-8 byte order mark decoded to a string, which is the single character U+FEFF.
		/// </summary>
		private static string UTF8Preamble = (Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble()));

		/// <summary>
		/// Maps Bit, Int and String to the SQL names bit, int and varchar. Any other member falls
		/// through to its lower-cased enum name, so DateTime gives "datetime" and Float gives
		/// "float".
		/// </summary>
		internal static string DBTypeToType(ZalriRex.Admin.DataFieldsConfiguration.DBTypes dbType)
		{
			switch (dbType)
			{
				case ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Bit: return "bit";
				case ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Int: return "int";
				case ZalriRex.Admin.DataFieldsConfiguration.DBTypes.String: return "varchar";
			}
			return dbType.ToString().ToLower();
		}

		/// <summary>
		/// Returns null when the campaign is unknown or has no FieldsConfig XML. The columns come
		/// from DataFieldsConfiguration.Fields, in their configured order.
		/// </summary>
		public Belnolia.Api.DirectDataSchemaDefinition GetDataSchema(string campaignId)
		{
			Campaign campaign;

			campaign = m_AdminAccess.GetCampaign(campaignId);
			if(campaign == null || campaign.FieldsConfig == null)return null;
			var nodeList = campaign.FieldsConfig.SelectNodes("FieldsConfig/FieldConfig");

			var columns = new System.Collections.Generic.List<Belnolia.Api.DirectDataSchemaDefinition.DirectDataColumnDefinition>(campaign.DataFieldsConfiguration.Fields.Count);

			foreach (var field in campaign.DataFieldsConfiguration.Fields)
			{
				// A unique field is reported as not nullable and every other field as nullable.
				// ForcedValue becomes the column default.
				columns.Add(new Belnolia.Api.DirectDataSchemaDefinition.DirectDataColumnDefinition()
				{
					ColumnName = field.Name,
					DataType = DBTypeToType(field.DBType),
					MaxLength = field.Length,
					IsNullable = !field.UniqueConstraint,
					IsUnique = field.UniqueConstraint,
					DefaultValue = field.ForcedValue
				});
			}

			var definition = new Belnolia.Api.DirectDataSchemaDefinition(campaign.UserTable, columns);

			return definition;
		}

		public Belnolia.Api.DirectDataSourcesDefinition GetDataSources()
		{
            // Count() walks Campaigns once to size the list, and the loop below walks it again.
            var sources = new System.Collections.Generic.List<Belnolia.Api.DirectDataSourcesDefinition.DirectDataSourceDefinition>(m_AdminAccess.Campaigns.Count());
			foreach (var campaign in m_AdminAccess.Campaigns)
			{
				// A campaign is listed only if it is active and has a non-empty database name.
				if (campaign.Active && !string.IsNullOrEmpty(campaign.DatabaseName))
					sources.Add(
						new Belnolia.Api.DirectDataSourcesDefinition.DirectDataSourceDefinition()
						{
							CampaignId = campaign.Id,
							DatabaseName = campaign.DatabaseName,
							TableName = campaign.UserTable,
							Description = campaign.Description
						}
					);
			}
			return new Belnolia.Api.DirectDataSourcesDefinition(sources);
		}
		/// <summary>
		/// Builds &lt;contextdata&gt;&lt;campaigndata&gt; with one child element per non-null
		/// member of an ExpandoObject. Any other kind of data leaves campaigndata empty, but the
		/// record is still created with its new id.
		/// </summary>
		public object CreateDataRecord(string campaignId, out string internalId, object data)
		{
			var doc = new XmlDocument();
			var rootNode = doc.AppendChild(doc.CreateElement("contextdata"))
				.AppendChild(doc.CreateElement("campaigndata"));
			
			var campaign = m_AdminAccess.GetCampaign(campaignId);

			// A fresh GUID in "N" format: 32 hex digits with no hyphens.
			internalId = Guid.NewGuid().ToString("N");
			if (data is ExpandoObject)
			{
				foreach (var kvp in ((ExpandoObject)data))
				{
					if (kvp.Value != null)
					{
						// Finds the field's DBType by its NewFieldName. A key with no configured
						// field gives -1 and goes to the default branch, which stores the value's
						// ToString().
						var dbTypeNode = campaign.FieldsConfig.SelectSingleNode("FieldsConfig/FieldConfig[NewFieldName = \"" + kvp.Key + "\"]/DBType");
						var dbTypeValue = dbTypeNode == null ? -1 : Int32.Parse(dbTypeNode.InnerText);
						string value = null;
						switch (dbTypeValue)
						{
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Bit:
								// bool.Parse accepts "True" or "false" in any case, and XmlConvert
								// writes it as lower-case "true" or "false". Text that is not a
								// boolean throws.
								value = XmlConvert.ToString(bool.Parse(kvp.Value.ToString()));
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Int:
								value = XmlConvert.ToString(Int32.Parse(kvp.Value.ToString()));
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.DateTime:
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Time:
								// Written with seven fractional-second digits and a time-zone
								// offset, so GetDataRecord can read it back with
								// XmlConvert.ToDateTime.
								value = XmlConvert.ToString(DateTime.Parse(kvp.Value.ToString()), "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz");
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Float:
								// XmlConvert writes the double in invariant culture, so the
								// decimal separator is always a dot.
								value = XmlConvert.ToString(Double.Parse(kvp.Value.ToString()));
								break;
							default:
								value = kvp.Value.ToString();
								break;
						}
						// The member key becomes the element name as it is, so a key that is not a
						// valid XML name makes CreateElement throw.
						rootNode.AppendChild(doc.CreateElement(kvp.Key)).AppendChild(doc.CreateTextNode(kvp.Value == null ? "" : value));
					}
				}
			}

			// The generated id is passed under the column name Internal__Id__. The record is then
			// read back so the caller gets typed values instead of the XML text.
			CreateCampaignData(m_AdminAccess.GetCampaign(campaignId), null, null, "Internal__Id__", internalId, doc);
			return GetDataRecord(campaignId, internalId);
		}

		public object GetDataRecord(string campaignId, string internalId)
		{			
			var campaignData = GetContextData(m_AdminAccess.GetCampaign(campaignId), null, internalId, 0);
			var model = new ExpandoObject();
			var campaign = m_AdminAccess.GetCampaign(campaignId);
			if (campaign == null) return null;
			// Takes every child of campaigndata. Names starting with "_" are skipped, which keeps
			// them out of the returned model.
			foreach (XmlNode node in campaignData.SelectNodes(@"/contextdata/campaigndata/*"))
			{
				if (!node.Name.StartsWith("_"))
				{
					// An xsi:nil attribute with any value other than "false" makes the field null.
					// Null fields are never added to the model, so nil columns are absent from the
					// result rather than set to null.
					string stringValue = (node.Attributes["xsi:nil"] != null && node.Attributes["xsi:nil"].Value != "false") ? null : node.InnerText;
					object value = null;
					if (stringValue != null)
					{
						var dbTypeNode = campaign.FieldsConfig.SelectSingleNode("FieldsConfig/FieldConfig[NewFieldName = \"" + node.Name + "\"]/DBType");
						// The same DBType lookup as on write. Here -1 keeps the raw text.
						var dbTypeValue = dbTypeNode == null ? -1 : Int32.Parse(dbTypeNode.InnerText);
						switch (dbTypeValue)
						{
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Bit:
								value = XmlConvert.ToBoolean(stringValue);
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Int:
								value = XmlConvert.ToInt32(stringValue);
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.DateTime:
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Time:
								// Unspecified mode keeps the clock time as written and leaves the
								// Kind unspecified.
								value = XmlConvert.ToDateTime(stringValue, XmlDateTimeSerializationMode.Unspecified);
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Float:
								value = XmlConvert.ToDouble(stringValue);
								break;
							default:
								value = stringValue; 
								break;
						}
					}
					if (value != null)
					{
						((System.Collections.Generic.IDictionary<string, object>)model).Add(node.Name, value);
					}
						
				}
			}
			return model;
		}

		/// <summary>
		/// Uses the same conversions as CreateDataRecord. Only non-null members become elements,
		/// and the existing internalId identifies the row.
		/// </summary>
		public object UpdateDataRecord(string campaignId, string internalId, object data)
		{
			var doc = new XmlDocument();
			var rootNode = doc.AppendChild(doc.CreateElement("contextdata"))
				.AppendChild(doc.CreateElement("campaigndata"));
			var campaign = m_AdminAccess.GetCampaign(campaignId);

			if (data is ExpandoObject)
			{
				foreach (var kvp in ((ExpandoObject)data))
				{
					if (kvp.Value != null)
					{
						var dbTypeNode = campaign.FieldsConfig.SelectSingleNode("FieldsConfig/FieldConfig[NewFieldName = \"" + kvp.Key + "\"]/DBType");
						var dbTypeValue = dbTypeNode == null ? -1 : Int32.Parse(dbTypeNode.InnerText);
						string value = null;
						switch (dbTypeValue)
						{
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Bit:
								value = XmlConvert.ToString(bool.Parse(kvp.Value.ToString()));
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Int:
								value = XmlConvert.ToString(Int32.Parse(kvp.Value.ToString()));
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.DateTime:
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Time:
								value = XmlConvert.ToString(DateTime.Parse(kvp.Value.ToString()), "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz");
								break;
							case (int)ZalriRex.Admin.DataFieldsConfiguration.DBTypes.Float:
								value = XmlConvert.ToString(Double.Parse(kvp.Value.ToString()));
								break;
							default:
								value = kvp.Value.ToString();
								break;
						}
						rootNode.AppendChild(doc.CreateElement(kvp.Key)).AppendChild(doc.CreateTextNode(kvp.Value == null ? "" : value));
					}
				}
			}

			// The updated record is read back so the caller sees the stored, typed values.
			UpdateCampaignData(m_AdminAccess.GetCampaign(campaignId), internalId, doc);
			return GetDataRecord(campaignId, internalId);
		}

		public object SearchDataRecord(string campaignId, object filter, string[] columns = null)
		{
			var fields = new System.Collections.Generic.List<string>(10);
			var values = new System.Collections.Generic.List<string>(10);
			// The filter must be a string-keyed dictionary, such as an ExpandoObject. Keys and
			// values stay paired by index.
			foreach (var kvp in (System.Collections.Generic.IDictionary<string, object>)filter)
			{
				fields.Add(kvp.Key);
				// A value that is not a string becomes null here.
				values.Add(kvp.Value as string);
			}

			var result = new System.Collections.Generic.List<System.Dynamic.ExpandoObject>();
			using (var stream = new System.IO.MemoryStream(1000))
			{
				try
				{
					using (var streamWriter = new XmlTextWriter(stream, Encoding.UTF8))
					{
						// When no columns are given, null is passed on as the column list.
						// Results are capped at 100.
						ListCampaignData(m_AdminAccess.GetCampaign(campaignId), fields.ToArray(), values.ToArray(), columns == null ? null : string.Join(",", columns), 100, streamWriter);
						var campaignData = new XmlDocument();
						// The writer buffers its output, so it must be flushed before the stream
						// holds the whole document.
						streamWriter.Flush();
						// Rewinds the stream so Load reads from the start of what was written.
						stream.Seek(0, SeekOrigin.Begin);
						campaignData.Load(stream);
						// Each Element becomes { key: its internalId attribute, data: { child
						// name: inner text } }. Every data value is therefore a string.
						foreach(XmlNode node in campaignData.SelectNodes("ResultSet/Element"))
						{
							var element = new ExpandoObject();
							var user = new ExpandoObject();
							foreach (XmlNode child in node.ChildNodes)
							{
								if (child.NodeType == XmlNodeType.Element)
								{
									((System.Collections.Generic.IDictionary<string, object>)user).Add(child.Name, child.InnerText);
								}
							}
							((System.Collections.Generic.IDictionary<string, object>)element).Add("key", node.Attributes["internalId"].Value);
							((System.Collections.Generic.IDictionary<string, object>)element).Add("data", user);

							result.Add(element);
						}
					}
				}
				catch
				{
				}
			}
			// If writing or parsing throws, the exception is swallowed and the records added
			// before the failure are returned.
			return result;
		}

		/// <summary>
		/// Walks the tree depth-first and adds each child before its own descendants. Every level
		/// scans the whole Qualifications list. Only the top call passes referenceParent false, so
		/// direct children of the root get a null ParentId.
		/// </summary>
		private void RecurseQualifications(string parentId, System.Collections.Generic.List<Belnolia.Api.DirectDataQualificationsDefinition.DirectDataQualificationDefinition> definitions, bool referenceParent = true)
		{
			foreach (var q in m_AdminAccess.Qualifications)
			{
				if (q.Parent == parentId)
				{
					definitions.Add(new Belnolia.Api.DirectDataQualificationsDefinition.DirectDataQualificationDefinition() {
						QualificationId = q.Id,
						ParentId = referenceParent ? parentId : null,
						Description = q.Description,
                        Positive = q.Positive,
						Argued = q.Argued
					});
					RecurseQualifications(q.Id, definitions, true);
				}
			}
		}

		/// <summary>
		/// Returns null for an unknown campaign and an empty list when the root qualification is
		/// not found. With root R, child A and grandchild B, the result is [A (parent null), B
		/// (parent A)]; R itself is left out.
		/// </summary>
		public Belnolia.Api.DirectDataQualificationsDefinition GetQualifications(string campaignId)
		{
			var campaign = m_AdminAccess.GetCampaign(campaignId);
			if (campaign == null) return null;
			var rootQualification = m_AdminAccess.GetQualification(campaign.Qualification);
			var definitions = new System.Collections.Generic.List<Belnolia.Api.DirectDataQualificationsDefinition.DirectDataQualificationDefinition>(100);
			if(rootQualification != null)
			{
				RecurseQualifications(rootQualification.Id, definitions, false);
			}
			return new Belnolia.Api.DirectDataQualificationsDefinition(campaignId, definitions);
		}

		public SearchResult Search(string contextId, SearchFilter filter, DataOptions options = DataOptions.Internal | DataOptions.User )
		{
			var campaign = m_AdminAccess.GetCampaign(contextId);
			if(campaign != null)
			{
				var nodeList = campaign.FieldsConfig.SelectNodes("FieldsConfig/FieldConfig");

				using (var conn = OpenConnection(campaign.ConnectionProperties))
				using (var cmd = conn.CreateCommand())
				{
					// Each value is compared against every field whose Meaning is Idsched,
					// LastName, FirstName or PhoneNumber, and all conditions are joined with OR.
					// With two values and two such fields F1 and F2: WHERE [F1]=@Value0 OR
					// [F1]=@Value1 OR [F2]=@Value0 OR [F2]=@Value1.
					if (filter.FilterType == FilterTypes.IdOrNameOrFirstnameOrPhone)
					{
						var query = new System.Text.StringBuilder();
						int counter = 0;
						var value = filter.Values.ToArray();
						query.Append("SELECT");
						// A Limit of zero or less adds no TOP clause, so every matching row is
						// returned.
						if (filter.Limit > 0)
						{
							query.Append(" TOP ").Append(filter.Limit);
						}
						// Internal__Id__ is selected explicitly and again through *, so the reader
						// sees it twice and sets internalId twice with the same value.
						query.Append(" Internal__Id__, * FROM [").Append(campaign.UserTable).Append("]");
						for(int i = 0;i < value.Length;i++)
							cmd.Parameters.AddWithValue("@Value" + i.ToString(), value[i]);
						for (int i = 0; i < nodeList.Count; i++)
						{
							// Enum.Parse throws if a field's Meaning text is not a FieldMeanings
							// name.
							var meaning = (ZalriRex.Admin.FieldMeanings)Enum.Parse(typeof(ZalriRex.Admin.FieldMeanings), nodeList[i]["Meaning"].InnerText);
							if (
								meaning == ZalriRex.Admin.FieldMeanings.Idsched
								|| meaning == ZalriRex.Admin.FieldMeanings.LastName
								|| meaning == ZalriRex.Admin.FieldMeanings.FirstName
								|| meaning == ZalriRex.Admin.FieldMeanings.PhoneNumber
								)
							{
								for (int j = 0; j < value.Length; j++)
								{
									// The first condition opens the WHERE clause and the rest add
									// OR. If no field qualifies, no WHERE clause is written and
									// the query returns all rows.
									if (counter++ == 0)
										query.Append(" WHERE");
									else
										query.Append(" OR");
									query.Append(" [").Append(nodeList[i]["NewFieldName"].InnerText).Append("]=@Value").Append(j);
								}
							}
						}
						cmd.CommandText = query.ToString();
					}
					else
					{
						var query = new System.Text.StringBuilder();
						int counter = 0;
						var fields = filter.Fields.ToArray();
						var values = filter.Values.ToArray();
						// Each filter field must have a value at the same index. A mismatch throws
						// before any SQL is built.
						if (fields.Length != values.Length) throw new System.InvalidOperationException("Fields and Values must have the same length");
						query.Append("SELECT");
						if (filter.Limit > 0)
						{
							query.Append(" TOP ").Append(filter.Limit);
						}
						query.Append(" Internal__Id__, * FROM [").Append(campaign.UserTable).Append("]");
						for (int i = 0; i < values.Length; i++)
						{
							var parameterName = "@Value" + i.ToString();
							cmd.Parameters.AddWithValue(parameterName, values[i]);
							for (int j = 0; j < nodeList.Count; j++)
							{
								var fieldName = nodeList[j]["NewFieldName"].InnerText;
								var meaning = (ZalriRex.Admin.FieldMeanings)Enum.Parse(typeof(ZalriRex.Admin.FieldMeanings), nodeList[j]["Meaning"].InnerText);
								// A field matches by NewFieldName, ignoring case, or by its
								// Meaning when the filter name starts with "_". For example,
								// "_PhoneNumber" selects the field whose Meaning is PhoneNumber.
								if (fieldName.Equals(fields[i], StringComparison.OrdinalIgnoreCase) || (fields[i].StartsWith("_") && meaning.ToString().Equals(fields[i].Substring(1), StringComparison.OrdinalIgnoreCase)))
								{
									if (counter++ == 0)
										query.Append(" WHERE");
									else
										query.Append(" OR");
									// All fields matched for value i share the parameter
									// @Value{i}.
									query.Append(" [").Append(fieldName).Append("]=@Value").Append(i);
								}
							}
							
						}
						cmd.CommandText = query.ToString();
					}
					using (var reader = cmd.ExecuteReader())
					{
						var result = new System.Collections.Generic.List<DataRecord>(10);
						while (reader.Read())
						{
							var userData = new System.Dynamic.ExpandoObject();
							string internalId = null;
							// Every column except Internal__Id__ goes into userData under its SQL
							// name. Database nulls arrive as DBNull from GetValue.
							for (int i = 0; i < reader.FieldCount; ++i)
							{
								var name = reader.GetName(i);
								if (name == "Internal__Id__")
									internalId = reader.GetString(i);
								else
									((System.Collections.Generic.IDictionary<string, object>)userData).Add(name, reader.GetValue(i));
							}
							result.Add(new DataRecord() { ContextId = contextId, InternalId = internalId, UserData = userData });
						}
						return new SearchResult() { Records = result };
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Inserts one row into the user table and one into the system table under the same new id.
		/// Returns null when the campaign is unknown or the user-table insert affects no rows.
		/// </summary>
		public DataRecord Add(string contextId, object userData, object systemData = null)
		{
			var campaign = m_AdminAccess.GetCampaign(contextId);
			if(campaign != null)
			{
				var nodeList = campaign.FieldsConfig.SelectNodes("FieldsConfig/FieldConfig");
				var query = new System.Text.StringBuilder();
				using (var conn = OpenConnection(campaign.ConnectionProperties))
				using (var cmd = conn.CreateCommand())
				{
					int counter = 0;
					query.Append("INSERT INTO [").Append(campaign.UserTable).Append("] ( Internal__Id__");

					// userData must be a string-keyed dictionary. Null values are skipped, and
					// keys are matched to configured NewFieldNames without regard to case; keys
					// with no match are ignored.
					foreach(var kvp in ((System.Collections.Generic.IDictionary<string,object>)userData))
					{
						if(kvp.Value != null)
						{
							for (int i = 0; i < nodeList.Count; i++)
							{
								var fieldName = nodeList[i]["NewFieldName"].InnerText;
								if (fieldName.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase))
								{
									// Parameters are numbered in the order fields are matched. The
									// VALUES list below relies on that order.
									var name = "@Value" + (counter++).ToString();
									query.Append(",[").Append(fieldName).Append("]");
									cmd.Parameters.AddWithValue(name, kvp.Value);
								}
							}
						}
					}

					var internalId = Guid.NewGuid().ToString("N");

					// The id is written into the SQL text as a quoted literal. The matched user
					// values follow as parameters, as in INSERT INTO [T] (
					// Internal__Id__,[Name],[Phone]) VALUES ( 'id', @Value0, @Value1).
					query.Append(") VALUES ( '").Append(internalId).Append("'");
					for (int i = 0; i < counter; ++i)
					{
						query.Append(", @Value").Append(i);
					}
					query.Append(")");

					cmd.CommandText = query.ToString();
					var recordsAffected = cmd.ExecuteNonQuery();
					// If the user-table insert affects no rows, null is returned and no
					// system-table row is written.
					if (recordsAffected < 1) return null;

					using (var cmd2 = conn.CreateCommand())
					{
						query = new System.Text.StringBuilder();
						// The companion system-table row receives only the internal id.
						query.Append("INSERT INTO [").Append(campaign.SystemTable).Append("] ( Internal__Id__ ) VALUES ( '").Append(internalId).Append("' )");
						cmd2.CommandText = query.ToString();
						cmd2.ExecuteNonQuery();
					}
					// UserData is the same object the caller passed, including any keys that
					// matched no configured field.
					return new DataRecord() { ContextId = contextId, InternalId = internalId, UserData = userData };
				}
			}
			return null;
		}
	}
}
