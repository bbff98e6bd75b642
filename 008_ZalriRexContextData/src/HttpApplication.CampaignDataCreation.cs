/*
 * Creates and looks up a campaign's contact records in SQL Server, and merges context XML returned
 * by helper types. CreateCampaignData turns a contextdata document into two INSERT statements. The
 * first goes to the user table, with columns chosen and typed by the campaign's field
 * configuration. The second goes to the system table, typed from that table's column schema, with
 * CurrentActivity and LastContactId added when the XML lacks them. The GetInternalIdentity methods
 * find an Internal__Id__ from a named column, or from every phone-type or email-type configured
 * column at once, and can record the result on the dispatcher contact. ReadContactHistory,
 * GetCompleteData and ListMatchingData write or build XML from a stored procedure and from helper
 * types loaded by name; the methods that query close their connection in a finally block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.CodeDom.Compiler;
using Microsoft.JScript;
using ZalriRex.Admin;
using ZalriRex.Data;
using ZalriRex.BelnoliaApplication;
using ZalriRex.CallProcessing;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Services;
using ZalriRex.ApplicationServer;
using ZalriRex.Dispatcher;
using Belnolia.Api.ContextData;

namespace ZalriRex.ContextData
{
	public partial class HttpApplication  : ZalriRex.ApplicationServer.BaseApplication, IContextDataAccessor, Belnolia.Api.IBelnoliaDirectDataApi, Belnolia.Api.ContextData.IContextDataApi
	{
        #region CreateCampaignData
        /// <summary>
        /// Inserts one contact into the user table and then one row into the system table, both
        /// keyed by the same internal id. When filterName is Internal__id__ the caller's
        /// filterValue becomes the key; otherwise a new GUID is used. doc may be null: the user
        /// insert then carries only the key, and the system insert uses the fixed three-column
        /// form. Errors in the main path are logged when debugging and rethrown, and the connection
        /// is closed in every case.
        /// </summary>
        private void CreateCampaignData(Campaign campaign, IActivity activity, string contactId, string filterName, string filterValue, XmlDocument doc)
		{
			// Each FieldConfig entry is read for its NewFieldName and DBType children; these
			// decide which XML elements become user-table columns and how their text is converted.
			XmlNodeList campaignStructure = campaign.FieldsConfig.SelectNodes("FieldsConfig/FieldConfig");
            // Both paths are absolute from the document, so the root element must be contextdata;
            // with any other root both nodes are null and no fields are sent.
            XmlNode campaignDataNode = doc == null ? null : doc.SelectSingleNode("contextdata/campaigndata");
            XmlNode systemDataNode = doc == null ? null : doc.SelectSingleNode("contextdata/systemdata");
			
			string internalId;
			bool debug = false;

			try
			{
                // Detailed logging needs DebugLevel 9 or higher; the empty catch leaves debug off
                // if the setting can't be read, instead of stopping the insert.
                if (m_ApplicationDefinition is HttpApplicationSettings) debug = ((HttpApplicationSettings)m_ApplicationDefinition).DebugLevel >= 9;
			}
			catch
			{
			}

            // The comparison ignores case, and a null filterName goes to the GUID branch.
            if (filterName != null && filterName.Equals("Internal__id__", StringComparison.OrdinalIgnoreCase))
			{
				internalId = filterValue;
				if (debug) Monitoring.Log("Internal id " + internalId, "CreateContextData", MonitoringLevel.Detailed);
			}
			else
			{
				// Format "N" gives 32 hex digits with no hyphens.
				internalId = (System.Guid.NewGuid()).ToString("N");

				if (debug) Monitoring.Log("New internal id " + internalId, "CreateContextData", MonitoringLevel.Detailed);
			}

			// Opened before the try, so the finally only ever closes a connection that exists; if
			// opening fails, no SQL runs.
			SqlConnection conn = OpenConnection(campaign.ConnectionProperties);

			try
			{
                StringBuilder sb = new StringBuilder();
                int fields = 0;

                if (debug)
                {
                    if (campaignStructure == null) Monitoring.Log("No fields node found", "CreateContextData", MonitoringLevel.Detailed);
                    else if (campaignStructure.Count == 0) Monitoring.Log("No fields defined", "CreateContextData", MonitoringLevel.Detailed);
                    else Monitoring.Log(campaignStructure.Count.ToString() + " fields defined", "CreateContextData", MonitoringLevel.Detailed);
                }

                // The table name falls back to Data when UserTable is null. Internal__id__ opens
                // the column list so that it lines up with @Internal__id__, which opens the VALUES
                // list.
                sb.Append(string.Format("INSERT INTO [{0}] (Internal__id__", campaign.UserTable??"Data"));

				if (campaignDataNode != null)
				{
                    // Only element children count; text, whitespace and comment nodes are skipped.
                    // The column is spelled as in the configuration, not as in the XML: an element
                    // <phone> matched to NewFieldName "Phone" adds [Phone].
                    foreach (XmlNode fnode in campaignDataNode.ChildNodes)
                    {
                        if (fnode.NodeType == XmlNodeType.Element)
                        {
                            if (debug) Monitoring.Log("Trying to update " + fnode.Name, "CreateContextData", MonitoringLevel.Detailed);

                            for (int i = 0; i < campaignStructure.Count; i++)
                            {
                                if (campaignStructure[i]["NewFieldName"].InnerText.Equals(fnode.Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    sb.Append(",[").Append(campaignStructure[i]["NewFieldName"].InnerText).Append("]");

                                    if (debug) Monitoring.Log("Found matching field [" + campaignStructure[i]["NewFieldName"].InnerText + "]", "CreateContextData", MonitoringLevel.Detailed);

                                }
                                else
                                {
                                    if (debug) Monitoring.Log("Not matching field [" + campaignStructure[i]["NewFieldName"].InnerText + "]", "CreateContextData", MonitoringLevel.Detailed);

                                }
                            }
                        }
                    }
                }
                else
                {
                    if (debug) Monitoring.Log("No campaign structure node", "CreateContextData", MonitoringLevel.Detailed);
                }
				
				// The placeholders are built in a second pass over the same elements in the same
				// order, so the nth placeholder belongs to the nth column.
				sb.Append(") VALUES (@Internal__id__");
                

				SqlCommand cmd = conn.CreateCommand();
				cmd.Parameters.AddWithValue("@Internal__id__", internalId);
				
                if (campaignDataNode != null)
                {
                    foreach (XmlNode fnode in campaignDataNode.ChildNodes)
                    {
                        if (fnode.NodeType == XmlNodeType.Element)
                        {
                            for (int i = 0; i < campaignStructure.Count; i++)
                            {
                                // This loop matches fields the same way as the column loop above
                                // but stops at the first match. If one element matches two
                                // configured fields, the column count and the value count will no
                                // longer agree and the INSERT will fail.
                                if (campaignStructure[i]["NewFieldName"].InnerText.Equals(fnode.Name, StringComparison.OrdinalIgnoreCase))
                                {
									// Starting from DBNull means a DBType with no case in the
									// switch below is sent as NULL.
									object fvalue = DBNull.Value;
									try
									{
                                        // Enum.Parse here is case-sensitive; DBType text that is
                                        // not a member throws and goes to the catch below.
                                        DataFieldsConfiguration.DBTypes dataType = (DataFieldsConfiguration.DBTypes)Enum.Parse(typeof(DataFieldsConfiguration.DBTypes), campaignStructure[i]["DBType"].InnerText);
										switch(dataType)
										{
											case DataFieldsConfiguration.DBTypes.STRING :
												// Strings keep empty text as an empty string; every
												// other type below maps empty text to NULL instead
												// of failing to parse.
												fvalue = fnode.InnerText;
												break;
											case DataFieldsConfiguration.DBTypes.INT :
                                                if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value; else fvalue = int.Parse(fnode.InnerText);
												break;
											case DataFieldsConfiguration.DBTypes.BOOL :
                                                if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value; else fvalue = bool.Parse(fnode.InnerText);
												break;
											case DataFieldsConfiguration.DBTypes.CHAR :
                                                if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value; else fvalue = char.Parse(fnode.InnerText);
												break;
											case DataFieldsConfiguration.DBTypes.DOUBLE :
                                                // XmlConvert reads the culture-independent XML
                                                // number format, so "1.5" parses while "1,5" throws
                                                // and the field is stored as NULL.
                                                if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value; else fvalue = XmlConvert.ToDouble(fnode.InnerText);
												break;
											case DataFieldsConfiguration.DBTypes.DATETIME :
                                                if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value;
                                                else
                                                {
                                                    try
                                                    {
                                                        // The xs:dateTime form is tried first; on a
                                                        // FormatException the XmlDateTimeFormat setting is
                                                        // read as a semicolon-separated list of exact
                                                        // formats, with "G" as the default. These use the
                                                        // invariant culture, allow extra white space, and
                                                        // treat values without a zone as local. If both
                                                        // parsers fail, the exception reaches the catch
                                                        // below.
                                                        fvalue = XmlConvert.ToDateTime(fnode.InnerText, XmlDateTimeSerializationMode.Unspecified);
                                                    }
                                                    catch (FormatException)
                                                    {
                                                        fvalue = DateTime.ParseExact(fnode.InnerText, (this.Settings["XmlDateTimeFormat"] ?? "G").Split(';'), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.AllowInnerWhite | System.Globalization.DateTimeStyles.AssumeLocal);
                                                    }
                                                }

												break;
										}

                                        // The placeholder is @ plus the configured name, the same
                                        // text used for the column, so the parameter and the
                                        // column share one name.
                                        sb.Append(",@").Append(campaignStructure[i]["NewFieldName"].InnerText);
										cmd.Parameters.AddWithValue("@" + campaignStructure[i]["NewFieldName"].InnerText, fvalue);
                                        if (debug)
                                        {
                                            if (fvalue == null) Monitoring.Log("Added null parameter @" + campaignStructure[i]["NewFieldName"].InnerText, "CreateContextData", MonitoringLevel.Detailed);
                                            else Monitoring.Log("Added value parameter @" + campaignStructure[i]["NewFieldName"].InnerText + "=" + fvalue.ToString() + " (" + fvalue.GetType().Name + ")", "CreateContextData", MonitoringLevel.Detailed);
                                        }
                                        fields++;
									}
									catch(Exception)
									{
										// A value that cannot be converted is logged and stored as
										// NULL, so its placeholder still matches its column.
										Monitoring.Log("Invalid value parameter @" + campaignStructure[i]["NewFieldName"].InnerText, "CreateContextData", MonitoringLevel.Detailed);
										sb.Append(",@").Append(campaignStructure[i]["NewFieldName"].InnerText);
										cmd.Parameters.AddWithValue("@" + campaignStructure[i]["NewFieldName"].InnerText, DBNull.Value);
									}
									break;
								}
							}
						}
					}
				}
				
				// Closes the VALUES list; with no matched elements the statement inserts only the
				// internal id.
				sb.Append(")");


				cmd.CommandType = CommandType.Text;
				cmd.CommandText = sb.ToString();

                if (debug) Monitoring.Log("Executing command: " + cmd.CommandText, "CreateContextData", MonitoringLevel.Detailed);
				
				// The system-table insert is attempted only when the user insert reports at least
				// one affected row.
				int actionnedRows = cmd.ExecuteNonQuery();

				// Check if insert is done
				if(actionnedRows > 0)
				{

					// The first command is released before cmd is reused for the system insert.
					cmd.Dispose();

					//Add CurrentActivity and LastContactId
					if(systemDataNode != null)
					{
						bool hasCurrentActivity = false;
						bool hasLastContactId = false;

                        DataTable campaignSchema = null;
                        try
                        {
                            // The restrictions are catalog, owner, table and column, so only the
                            // table is filtered. In SqlClient's Columns collection, item 3 is
                            // COLUMN_NAME and item 7 is DATA_TYPE; both are read below. If the
                            // lookup fails the schema stays null and every system value is sent as
                            // text.
                            campaignSchema = conn.GetSchema("columns", new string[4] { null, null, campaign.SystemTable, null });
                        }
                        catch
                        {
                        }

						// A new builder and counter are started for the second statement; the user
						// statement has already run.
						sb = new StringBuilder();
						fields = 0;

						// The system table name is placed between brackets as it stands, unlike
						// element names below.
						sb.AppendFormat("INSERT INTO [{0}] (Internal__id__", campaign.SystemTable);
						
                        foreach (XmlNode fnode in systemDataNode.ChildNodes)
						{
							if(fnode.NodeType == XmlNodeType.Element)
							{
								// Every system element becomes a column, whether or not the table
								// has it. A "]" is doubled, following T-SQL bracket quoting.
								sb.Append(",[").Append(fnode.Name.Replace("]", "]]")).Append("]");

								// These flags record, ignoring case, whether the XML supplies
								// either value, so the defaults below are added only when it
								// doesn't.
								if(fnode.Name.Equals("CurrentActivity", StringComparison.OrdinalIgnoreCase))
								{
									hasCurrentActivity = true;
								}
								else if(fnode.Name.Equals("LastContactId", StringComparison.OrdinalIgnoreCase))
								{
									hasLastContactId = true;
								}

							}
						}

						if(!hasCurrentActivity) sb.Append(",CurrentActivity");
						if(!hasLastContactId) sb.Append(",LastContactId");

						sb.Append(") VALUES (@Internal__id__");

						cmd = conn.CreateCommand();
						cmd.Parameters.AddWithValue("@Internal__id__", internalId);
						
						int systemParamIndex = 0;
						foreach(XmlNode fnode in systemDataNode.ChildNodes)
						{
							if(fnode.NodeType == XmlNodeType.Element)
							{
								object fvalue = DBNull.Value;
								// Parameters are numbered by element order (@sys0, @sys1, ...), so
								// their names don't depend on element names, which may contain
								// characters not allowed in a parameter name.
								string paramName = "@sys" + (systemParamIndex++).ToString();
								
								try 
								{
                                    bool found = false;

                                    // The placeholder is added before any conversion, so the
                                    // VALUES list keeps its position even when conversion fails
                                    // and the raw-text fallback is used.
                                    sb.Append(",").Append(paramName);

                                    if (campaignSchema != null)
                                    {
                                        for (int i = 0; i < campaignSchema.Rows.Count; i++)
                                        {
                                            // The first schema row whose column name equals the
                                            // element name, ignoring case, decides the type.
                                            if (campaignSchema.Rows[i].ItemArray[3].ToString().Equals(fnode.Name, StringComparison.OrdinalIgnoreCase))
                                            {
                                                try
                                                {
                                                    // DATA_TYPE holds the SQL Server type name; types
                                                    // not tested below, such as nvarchar, fall to the
                                                    // text branch.
                                                    string dataType = campaignSchema.Rows[i].ItemArray[7].ToString();

                                                    if(dataType.Equals("datetime", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value;
                                                        else
                                                        {
                                                            try
                                                            {
                                                                fvalue = XmlConvert.ToDateTime(fnode.InnerText, XmlDateTimeSerializationMode.Unspecified);
                                                            }
                                                            catch (FormatException)
                                                            {
                                                                fvalue = DateTime.ParseExact(fnode.InnerText, (this.Settings["XmlDateTimeFormat"] ?? "G").Split(';'), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.AllowInnerWhite | System.Globalization.DateTimeStyles.AssumeLocal);
                                                            }
                                                        }
                                                    }
                                                    else if (dataType.Equals("int", StringComparison.OrdinalIgnoreCase) || dataType.Equals("long", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value; else fvalue = int.Parse(fnode.InnerText);
                                                    }
                                                    else if (dataType.Equals("float", StringComparison.OrdinalIgnoreCase) || dataType.Equals("double", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value; else fvalue = XmlConvert.ToDouble(fnode.InnerText);
                                                    }
                                                    else if (dataType.Equals("bit", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        if (string.IsNullOrEmpty(fnode.InnerText)) fvalue = DBNull.Value; else fvalue = bool.Parse(fnode.InnerText);
                                                    }
                                                    else
                                                    {
                                                        // In the text branch an xsi:nil="true" attribute in
                                                        // the XML Schema instance namespace gives NULL; with
                                                        // no attribute, or with false, the text is kept even
                                                        // when empty.
                                                        XmlAttribute nilAttr = fnode.Attributes == null ? null : fnode.Attributes.GetNamedItem("nil", "http://www.w3.org/2001/XMLSchema-instance") as XmlAttribute;
                                                        if (nilAttr == null || (!bool.Parse(nilAttr.Value))) fvalue = fnode.InnerText; else fvalue = DBNull.Value;
                                                    }

                                                    cmd.Parameters.AddWithValue(paramName, fvalue);
                                                    found = true;
                                                }
                                                catch
                                                {
                                                }
                                                // A failed conversion leaves found false; either way
                                                // the search ends at the first matching column.
                                                break;
                                            }
                                        }
                                    }

                                    // With no schema, no matching column or a failed conversion,
                                    // the element's raw text is sent and the server does the
                                    // conversion.
                                    if (!found)
                                    {
										cmd.Parameters.AddWithValue(paramName, fnode.InnerText);
									}

									fields++;
								}
								catch
								{
								}
							}
						}

						if(!hasCurrentActivity) 
                        {
                            sb.Append(",@CurrentActivity");
                            // The default is the activity's Id, or "_CTX" when no activity was
                            // given.
                            cmd.Parameters.AddWithValue("@CurrentActivity", activity == null ?  "_CTX" : activity.Id);
                        }

						if(!hasLastContactId)
						{
							sb.Append(",@LastContactId");

							// A null or empty contactId is stored as NULL.
							if (string.IsNullOrEmpty(contactId)) cmd.Parameters.AddWithValue("@LastContactId", DBNull.Value);
							else cmd.Parameters.AddWithValue("@LastContactId", contactId);
						}

						sb.Append(")");
						
						cmd.CommandType = CommandType.Text;
						cmd.CommandText = sb.ToString();

						// An error from this insert is not caught here; it reaches the outer catch
						// and is rethrown after the user-table row has already been inserted.
						actionnedRows = cmd.ExecuteNonQuery();
					}
					else
					{
                        if (debug) Monitoring.Log("No system node found", "CreateContextData", MonitoringLevel.Detailed);
						//No system node
						cmd = conn.CreateCommand();
						
						cmd.CommandType = CommandType.Text;
						// With no systemdata node, only the key and the two defaults are written.
						cmd.CommandText = string.Format("INSERT INTO [{0}] (Internal__id__, CurrentActivity, LastContactId) VALUES (@Internal__id__, @CurrentActivity, @LastContactId)", campaign.SystemTable);
						
						cmd.Parameters.AddWithValue("@Internal__id__", internalId);
						cmd.Parameters.AddWithValue("@CurrentActivity", activity == null  ? "_CTX" : activity.Id);

						if (string.IsNullOrEmpty(contactId)) cmd.Parameters.AddWithValue("@LastContactId", DBNull.Value);
						else cmd.Parameters.AddWithValue("@LastContactId", contactId);

						try
						{
							// Unlike the path with system data, a failure here is swallowed and
							// the method returns normally.
							actionnedRows = cmd.ExecuteNonQuery();
                            if (debug) Monitoring.Log(actionnedRows.ToString() + " record affected", "CreateContextData", MonitoringLevel.Detailed);
						}
						catch
						{
							// CurrentActivity or LastContactId column does not exist. Ignore insert record.
						}
					}
				}
				else
				{
                    if (debug) Monitoring.Log("No record affected", "CreateContextData", MonitoringLevel.Detailed);
                }

			}
			catch(Exception ex)
			{
                if (debug) Monitoring.Log("Exception: " + ex.Message, "CreateContextData", MonitoringLevel.Detailed);
                // A bare throw rethrows the exception with its original stack trace.
                throw;
            }
			finally
			{
				conn.Close();
			}
		}
        #endregion // CreateCampaignData

        #region GetInternalIdentityDirect
        /// <summary>
        /// When filterName is Internal__Id__ in any case, filterValue is returned without touching
        /// the database. Otherwise the method reads Internal__Id__ from the first user-table row
        /// whose named column equals filterValue, and returns null when no row matches.
        /// </summary>
        private string GetInternalIdentityDirect(Campaign campaign, string filterName, string filterValue)
        {
            if ("Internal__Id__".Equals(filterName, StringComparison.OrdinalIgnoreCase))
            {
                return filterValue;
            }
            else
            {
                SqlConnection conn = OpenConnection(campaign.ConnectionProperties);

                try
                {
                    StringBuilder sb = new StringBuilder();

                    // The column name is bracketed with "]" doubled, and the value is passed as a
                    // parameter. NOLOCK reads without shared locks, so the query can see
                    // uncommitted rows.
                    sb.Append(string.Format("SELECT [Internal__Id__] FROM [{0}] WITH (NOLOCK) WHERE [", campaign.UserTable ?? "Data")).Append((filterName ?? string.Empty).Replace("]", "]]")).Append("]=@filterValue");

                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sb.ToString();
                    cmd.Parameters.AddWithValue("@filterValue", filterValue);

                    // ExecuteScalar gives the first column of the first row, or null when there
                    // are no rows.
                    object objectId = cmd.ExecuteScalar();

                    if (objectId != null)
                    {
                        return objectId.ToString();
                    }
                }
                finally
                {
                    conn.Close();
                }

                return null;
            }
        }
        #endregion // GetInternalIdentityDirect

        #region GetInternalIdentityFromCli
        private string GetInternalIdentityFromCli(Campaign campaign, string cli, string contactId, bool updateDispatcher)
		{
			XmlNodeList campaignStructure = campaign.FieldsConfig.SelectNodes("FieldsConfig/FieldConfig");
			
			SqlConnection conn = OpenConnection(campaign.ConnectionProperties);

			try
			{
				StringBuilder sb = new StringBuilder();
			
                sb.Append(string.Format("SELECT [Internal__Id__] FROM [{0}] WITH (NOLOCK) WHERE ", campaign.UserTable ?? "Data"));

				int fieldCount = 0;
				for(int i = 0; i < campaignStructure.Count; i++)
				{
					// Meaning is parsed for every field; text that is not a FieldMeanings member
					// throws out of the method after the connection closes.
					switch((FieldMeanings)Enum.Parse(typeof(FieldMeanings), campaignStructure[i]["Meaning"].InnerText))
					{
						case FieldMeanings.ANI :
						case FieldMeanings.DNIS:
						case FieldMeanings.CLI:
						case FieldMeanings.ALT_TEL:
							// The post-increment adds " OR" only before the second and later
							// conditions.
							if(fieldCount++ > 0) sb.Append(" OR");
							sb.Append(" [").Append(campaignStructure[i]["NewFieldName"].InnerText).Append("]=@cli");
							break;
					}
				}
				
				
				SqlCommand cmd = conn.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = sb.ToString();
				cmd.Parameters.AddWithValue("@cli", cli);


				object objectId = cmd.ExecuteScalar();

				if(objectId != null)
				{
					string intId = objectId.ToString();
					if(updateDispatcher && !string.IsNullOrEmpty(contactId))
					{
                        m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, contactId, "@@ContactListId", intId);
					}
					return intId;
				}
			}
			finally
			{
				conn.Close();
			}

			return null;
		}
        #endregion // GetInternalIdentityFromCli

        #region GetInternalIdentityFromEmail
        private string GetInternalIdentityFromEmail(Campaign campaign, string email, string contactId, bool updateDispatcher)
		{
			XmlNodeList campaignStructure = campaign.FieldsConfig.SelectNodes("FieldsConfig/FieldConfig");
			
			SqlConnection conn = OpenConnection(campaign.ConnectionProperties);

			try
			{
				StringBuilder sb = new StringBuilder();
			
                sb.Append(string.Format("SELECT [Internal__Id__] FROM [{0}] WITH (NOLOCK) WHERE ", campaign.UserTable ?? "Data"));

				int fieldCount = 0;
				for(int i = 0; i < campaignStructure.Count; i++)
				{
					FieldMeanings fieldMeaning = (FieldMeanings)Enum.Parse(typeof(FieldMeanings), campaignStructure[i]["Meaning"].InnerText);
					if(fieldMeaning == FieldMeanings.EMAIL || fieldMeaning == FieldMeanings.EMAIL_BIS)
					{
						if(fieldCount++ > 0) sb.Append(" OR");
						sb.Append(" [").Append(campaignStructure[i]["NewFieldName"].InnerText).Append("]=@cli");
					}
				}
				
				
				SqlCommand cmd = conn.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = sb.ToString();
				cmd.Parameters.AddWithValue("@cli", email);


				object objectId = cmd.ExecuteScalar();

				if(objectId != null)
				{
					string intId = objectId.ToString();
					if(updateDispatcher && !string.IsNullOrEmpty(contactId))
					{
                        m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, contactId, "@@ContactListId", intId);
					}
					return intId;
				}
			}
			finally
			{
				conn.Close();
			}
			return null;
		}
        #endregion // GetInternalIdentityFromEmail
		
		#region ReadContactHistory
        /// <summary>
        /// Writes a history element holding the stored procedure's XML output for this contact and
        /// campaign. When historyConnectionString is empty or the connection can't be opened,
        /// nothing is written at all; once the connection is open, errors are swallowed and an
        /// empty history element is written.
        /// </summary>
        private void ReadContactHistory(Campaign campaign, string internalId, int length, XmlTextWriter writer)
		{
            string connectionString = null;
            try
            {
                connectionString = this.Settings["historyConnectionString"];
            }
            catch
            {
            }

            // Returning here, before the writer is used, leaves no history element in the output.
            if (string.IsNullOrEmpty(connectionString)) return;

            SqlConnection conn = null;
            try
            {
                conn = OpenConnection(DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, "historyConnectionString"));
            }
            catch
            {
                conn = null;
            }

            if (conn == null) return;

			// The start tag is written before the try, so the WriteEndElement at the end always
			// has a matching open element.
			writer.WriteStartElement("history");

			try
			{
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "GetContactHistory";
                cmd.Parameters.AddWithValue("@contactListId", internalId);
                cmd.Parameters.AddWithValue("@campaignId", campaign.Id);
                // The procedure is read with ExecuteXmlReader, so it must return XML; the whole
                // result is loaded into one document.
                cmd.Parameters.AddWithValue("@xmlMode", true);

                using (XmlReader xmlReader = cmd.ExecuteXmlReader())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlReader);

                    // Only the children of the returned root are copied, so the outer element is
                    // the history element written above.
                    if (doc.DocumentElement != null) doc.DocumentElement.WriteContentTo(writer);
                }
            }
            catch (Exception)
            {
			}
			finally
			{
				conn.Close();
			}

			writer.WriteEndElement();
		}
        #endregion // ReadContactHistory

        #region GetCompleteData
        /// <summary>
        /// Looks up the single Identities row whose column named by ExternalAppID equals
        /// ExternalAppKey. Its InternalID column becomes a root attribute, and each other column is
        /// kept as a key keyed by column name. Each helper whose name has a non-empty value in that
        /// row is then created and asked for XML, which is merged under one root. The row value
        /// only decides whether a helper is called; each helper receives ExternalAppKey.
        /// </summary>
        private XmlDocument GetCompleteData(string campaignId, string activityId, string contactId, string ExternalAppID, string ExternalAppKey)
		{
			// The sorted list maps helper names to AssemblyData, whose Name is resolved as a type
			// name and whose Settings are passed to the helper's accessor.
			SortedList<string, AssemblyData> GenList = ListHelperAssemblies();
			using (SqlConnection sqlConnection = OpenConnection(DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, "connectionString")))
			{
				string InternalID = null;
				NameValueCollection ExternalAppIDData = new NameValueCollection();
				XmlDocument xmlCompleteData;
				XmlNode xmlRootNode;
				string selectQuery;
				SqlCommand selectCommand;
				SqlDataReader selectReader;
				int i;
				string fieldName;
				
				try
				{
                    // ExternalAppID picks the column to filter on, with "]" doubled; the key value
                    // is a parameter.
                    selectQuery = string.Format("SELECT * FROM Identities WITH (NOLOCK) WHERE [{0}] = @ExternalAppKey", (ExternalAppID ?? string.Empty).Replace("]", "]]"));
					selectCommand = new SqlCommand(selectQuery, sqlConnection);
					selectCommand.Parameters.Add(new SqlParameter("@ExternalAppKey", ExternalAppKey));
					// SingleRow means only the first matching row is read.
					selectReader = selectCommand.ExecuteReader(CommandBehavior.SingleRow);
					if (selectReader.Read())
					{
						for (i=0; i < selectReader.FieldCount; i++)
						{
							fieldName = selectReader.GetName(i);
							if (fieldName.Equals("InternalID", StringComparison.OrdinalIgnoreCase))
							{
								InternalID = selectReader[i].ToString();
							}
							else
							{
								if (selectReader.IsDBNull(i))
								{
									// A NULL column is kept as an empty string, which the helper
									// loop treats the same as a missing column: the helper is not
									// called.
									ExternalAppIDData.Add(selectReader.GetName(i), string.Empty);
								} 
								else
								{
									// GetString expects a character column; any other type throws,
									// and the exception leaves the method after the connection is
									// closed.
									ExternalAppIDData.Add(selectReader.GetName(i), selectReader.GetString(i));
								}
							}
						}
					}
					selectReader.Close();
				}
				finally
				{
					// The database is only needed for this lookup, so the connection is closed
					// before any helper is called.
					sqlConnection.Close();
				}
				xmlCompleteData = new XmlDocument();
				// The internalID attribute is added only when the row supplied a non-empty
				// InternalID.
				xmlRootNode = xmlCompleteData.CreateElement(ElementDataNodeName.ElementNode);
				if (!string.IsNullOrEmpty(InternalID))
				{
					XmlAttribute InternalIdAttribute = xmlCompleteData.CreateAttribute("internalID");
					InternalIdAttribute.Value = InternalID.ToString();
					xmlRootNode.Attributes.Append(InternalIdAttribute);
				}
				xmlCompleteData.AppendChild(xmlRootNode);
			
				for (i = 0; i < GenList.Count; i++)
				{
					try
					{
						string externalIdValue = ExternalAppIDData[GenList.Keys[i]];
						if (!string.IsNullOrEmpty(externalIdValue))
						{
							// With throwOnError false and ignoreCase true, a name that can't be
							// resolved gives null and the helper is skipped without a log entry.
							Type type = Type.GetType(GenList[GenList.Keys[i]].Name, false, true);
							if (type != null)
							{
								// If the type does not implement IContextDataAccessor, the cast
								// gives null, and the call below throws into the catch, which logs
								// it.
								IContextDataAccessor tempObject = Activator.CreateInstance(type) as IContextDataAccessor;

								IElementData t = tempObject.GetElementAccessor(GenList[GenList.Keys[i]].Settings);
								XmlDocument xmlTempCompleteData;
								// IElementData2 helpers also receive the campaign, activity and
								// contact ids; plain IElementData helpers receive only the key.
								if (t is IElementData2)
								{
									xmlTempCompleteData = ((IElementData2)t).LoadXml(campaignId, activityId, contactId, ExternalAppKey);
								}
								else
								{
									xmlTempCompleteData = t.LoadXml(ExternalAppKey);
								}
								// Each top-level child is deep-copied with ImportNode, because a
								// node can only be appended to the document that owns it.
								foreach (XmlNode xmlLocalRootNode in xmlTempCompleteData.DocumentElement)
									xmlRootNode.AppendChild(xmlCompleteData.ImportNode(xmlLocalRootNode, true));
							}
						}
					}
					catch (Exception e)
					{
						// A failing helper is logged and the loop goes on, so other helpers still
						// add their data.
						Monitoring.Log(e);
					}
				}
				return xmlCompleteData;
			}
		}
        #endregion // GetCompleteData

		#region ListMatchingData
        /// <summary>
        /// Asks only the helper named by ExternalAppID to list entries matching the paired
        /// filterNames and filterValues, and merges its top-level children under a RootNode
        /// element. An empty or unknown ExternalAppID, or a failing helper, leaves the root empty;
        /// no database connection is opened here.
        /// </summary>
        internal XmlDocument ListMatchingData(string campaignId, string activityId, string contactId, string ExternalAppID, string[] filterNames, string[] filterValues)
		{
            SortedList<string, AssemblyData> GenList = ListHelperAssemblies();
            XmlDocument xmlCompleteData = new XmlDocument();
            XmlNode xmlRootNode = xmlCompleteData.CreateElement(ElementDataNodeName.RootNode);
            xmlCompleteData.AppendChild(xmlRootNode);

            if (!string.IsNullOrEmpty(ExternalAppID) && GenList.ContainsKey(ExternalAppID))
            {
                try
                {
                    Type type = Type.GetType(GenList[ExternalAppID].Name, false, true);
                    if (type != null)
                    {
                        IContextDataAccessor tempObject = Activator.CreateInstance(type) as IContextDataAccessor;

                        IElementData t = tempObject.GetElementAccessor(GenList[ExternalAppID].Settings);
                        XmlDocument xmlTempCompleteData;
                        if (t is IElementData2)
                        {
                            xmlTempCompleteData = ((IElementData2)t).ListXml(campaignId, activityId, contactId, filterNames, filterValues);
                        }
                        else
                        {
                            xmlTempCompleteData = t.ListXml(filterNames, filterValues);
                        }
                        foreach (XmlNode xmlLocalRootNode in xmlTempCompleteData.DocumentElement)
                            xmlRootNode.AppendChild(xmlCompleteData.ImportNode(xmlLocalRootNode, true));
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e);
                }
            }
			// The document is returned even when empty, so callers get a root element in every
			// case.
			return xmlCompleteData;
		}
        #endregion // ListMatchingData
	}
}
