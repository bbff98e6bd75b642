/*
 * Serves campaign context data as XML and runs stored procedures for HTTP requests. Campaign reads
 * and updates are wrapped in a "contextdata" document that is built in memory and returned as an
 * XmlDocument. A private query builder turns "_"-prefixed meaning names into the campaign's
 * configured columns, runs a FOR XML query and adds meaning and appointment-area elements to each
 * row. Remote data requests resolve a connection and bind "@" arguments as typed parameters. The
 * result is then written either synchronously as DataSet XML or by a thread-pool worker that takes
 * over the open connection and streams XML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Admin;
using ZalriRex.Data;

namespace ZalriRex.ContextData
{
    public partial class HttpApplication : BaseApplication, IContextDataAccessor, Belnolia.Api.IBelnoliaDirectDataApi, Belnolia.Api.ContextData.IContextDataApi
    {
        #region IContextDataAccessor Members

        /// <summary>
        /// Builds and runs one SELECT over the campaign table and writes the resulting row elements
        /// under a single root element to writer. Both returnFields and filterName entries
        /// beginning with "_" name a FieldMeanings value, and that value is mapped to the
        /// NewFieldName of every FieldConfig whose Meaning matches. For example, if a FieldConfig
        /// has Meaning X and NewFieldName ColA, the return field "_X" becomes "[ColA] as [_X]".
        /// </summary>
        private void ListCampaignData(Campaign campaign, string[] filterName, string[] filterValue, string returnFields, int maxCount, XmlTextWriter writer)
        {
            // Each FieldConfig is expected to carry Meaning and NewFieldName children. The same
            // list drives the name translation, the select-all column list and the per-row meaning
            // copies added after the query.
            XmlNodeList campaignFields = campaign.FieldsConfig.SelectNodes("FieldsConfig/FieldConfig");
            // filterNames and filterValues are parallel lists, where index i of each forms one
            // condition, so every add to one must be matched by an add to the other.
            List<string> filterNames = new List<string>();
            List<string> filterValues = new List<string>();

            // The using block disposes the connection, and the finally below also closes it
            // explicitly. Both commands in this method share this one connection.
            using (var conn = OpenConnection(campaign.ConnectionProperties))
            {
                // return-fields _ convert
                string[] returnFieldList = string.IsNullOrEmpty(returnFields) ? new string[0] : returnFields.Split(new string[] { "," }, StringSplitOptions.None);
                // The split keeps empty entries, so "a,,b" yields an empty name that
                // QuoteIdentifier turns into "[]".
                List<string> quotedReturnFields = new List<string>();
                for (int i = 0; i < returnFieldList.Length; ++i)
                {
                    // The text after the underscore is parsed case-insensitively as a
                    // FieldMeanings name or as a numeric value.
                    if (returnFieldList[i].StartsWith("_"))
                    {
                        // The catch covers three cases: an unknown meaning name, an unparseable
                        // Meaning in the config (that parse is case-sensitive) and a FieldConfig
                        // without the expected children. In each case the literal "_" name is
                        // quoted instead. Matches already added before the throw stay in the list.
                        try
                        {
                            FieldMeanings fieldMeaning = (FieldMeanings)Enum.Parse(typeof(FieldMeanings), returnFieldList[i].Substring(1), true);
                            // The zero meaning adds nothing, so a name like "_0" contributes no
                            // column at all.
                            if (fieldMeaning != 0)
                            {
                                // Every FieldConfig with the requested meaning is added, so two
                                // fields sharing a meaning both appear under the same alias.
                                for (int k = 0; k < campaignFields.Count; ++k)
                                {
                                    FieldMeanings meaning = (FieldMeanings)Enum.Parse(typeof(FieldMeanings), campaignFields[k]["Meaning"].InnerText);
                                    if (fieldMeaning == meaning)
                                    {
                                        // The alias keeps the requested "_" name, so the output
                                        // element is named after what the caller asked for rather
                                        // than after the column.
                                        quotedReturnFields.Add(string.Format("{0} as {1}", QuoteIdentifier(campaignFields[k]["NewFieldName"].InnerText), QuoteIdentifier(returnFieldList[i])));
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // A "_" name that cannot be resolved as a meaning is treated as an
                            // ordinary column name.
                            quotedReturnFields.Add(QuoteIdentifier(returnFieldList[i]));
                        }
                    }
                    else
                    {
                        // Plain names are quoted by QuoteIdentifier, which trims them and doubles
                        // "]".
                        quotedReturnFields.Add(QuoteIdentifier(returnFieldList[i]));
                    }
                }

                // returnFields now holds the quoted list. If every requested name resolved to
                // nothing, it is empty and the select-all branch below is used.
                returnFields = string.Join(",", quotedReturnFields); // return-fields _ convert

                // filters _ convert
                for (int i = 0; i < filterName.Length; ++i)
                {
                    // Filters go through the same meaning translation. filterValue must be at
                    // least as long as filterName because index i pairs them, and a meaning
                    // matched by several fields yields several conditions with the same value.
                    if (filterName[i].StartsWith("_"))
                    {
                        try
                        {
                            // If this parse throws, the catch below keeps the original "_" name
                            // with its value.
                            FieldMeanings fieldMeaning = (FieldMeanings)Enum.Parse(typeof(FieldMeanings), filterName[i].Substring(1), true);
                            if (fieldMeaning != 0)
                            {
                                for (int k = 0; k < campaignFields.Count; ++k)
                                {
                                    FieldMeanings meaning = (FieldMeanings)Enum.Parse(typeof(FieldMeanings), campaignFields[k]["Meaning"].InnerText);
                                    if (fieldMeaning == meaning)
                                    {
                                        // The configured column name is added unquoted; brackets
                                        // are applied when the WHERE clause is built.
                                        filterNames.Add(campaignFields[k]["NewFieldName"].InnerText);
                                        filterValues.Add(filterValue[i]);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Fallback for unknown meanings or bad config; any pairs added before
                            // the throw remain.
                            filterNames.Add(filterName[i]);
                            filterValues.Add(filterValue[i]);
                        }

                    }
                    else
                    {
                        // Plain filter names pass through unchanged.
                        filterNames.Add(filterName[i]);
                        filterValues.Add(filterValue[i]);
                    }
                }
                // filters _ convert - end 


                try
                {
                    // The query text is assembled here, while values travel only as parameters
                    // bound to svCmd.
                    StringBuilder svSql = new StringBuilder();

                    // A maxCount of zero or less becomes TOP 100; for example, 0 gives "SELECT TOP
                    // 100". Under FOR XML PATH the "@internalId" alias turns Internal__Id__ into
                    // an internalId attribute on each row element, which the appointment lookup
                    // reads later.
                    svSql.Append("SELECT TOP ").Append(maxCount <= 0 ? 100 : maxCount).Append(" [Internal__Id__] \"@internalId\" ");

                    // Without return fields, every configured column is selected and aliased to
                    // its own name. This keeps element names equal to NewFieldName, which the
                    // per-row meaning copy below looks up.
                    if (string.IsNullOrEmpty(returnFields))
                    {
                        for (int i = 0; i < campaignFields.Count; ++i)
                        {
                            svSql.Append(',');
                            svSql.Append('[').Append(campaignFields[i]["NewFieldName"].InnerText).Append("] \"").Append(campaignFields[i]["NewFieldName"].InnerText).Append('"');
                        }
                    }
                    else
                    {
                        svSql.Append(',');
                        svSql.Append(returnFields);
                    }
                    // A null UserTable falls back to "Data". The WHERE keyword is completed only
                    // by the conditions appended in the loop below, so at least one filter is
                    // expected.
                    svSql.Append(string.Format(" FROM [{0}] WITH (NOLOCK) WHERE", campaign.UserTable ?? "Data"));

                    var svCmd = conn.CreateCommand();
                    // Conditions are joined with OR, so a row matching any one filter is returned.
                    // A value ending in "%" uses LIKE and any other value uses equality; for
                    // example, "Smi%" as the first filter on Name gives " ([Name] LIKE
                    // @filterValue0)".
                    for (int i = 0; i < filterNames.Count; ++i)
                    {
                        if (i > 0) svSql.Append(" OR");
                        if (filterValues[i].EndsWith("%"))
                            svSql.Append(" ([").Append(filterNames[i].Replace("]", "]]")).Append("] LIKE @filterValue").Append(i).Append(")");
                        else
                            svSql.Append(" ([").Append(filterNames[i].Replace("]", "]]")).Append("]=@filterValue").Append(i).Append(")");
                        // The parameter suffix is the condition index, so each value binds to
                        // exactly the condition built in this iteration.
                        svCmd.Parameters.AddWithValue("@filterValue" + i.ToString(), filterValues[i]);
                    }
                    // ELEMENTS XSINIL emits null columns as elements with xsi:nil, so each
                    // selected column appears in every row element.
                    svSql.Append(" FOR XML PATH ('").Append(ElementDataNodeName.ElementNode).Append("'), ELEMENTS XSINIL");

                    svCmd.CommandType = CommandType.Text;
                    svCmd.CommandText = svSql.ToString();

                    // FOR XML returns a sequence of top-level row elements, so they are collected
                    // under a created root element to form a single document.
                    var svReader = svCmd.ExecuteXmlReader();
                    var svXmlDoc = new XmlDocument();
                    svXmlDoc.AppendChild(svXmlDoc.CreateElement(ElementDataNodeName.RootNode));


                    // ReadNode advances the reader past each node. An empty result leaves the root
                    // with no children.
                    while (!svReader.EOF)
                    {
                        svXmlDoc.DocumentElement.AppendChild(svXmlDoc.ReadNode(svReader));
                    }
                    svReader.Close();

                    // add campaign fields to the result
                    XmlNodeList svElementsDataNodes = svXmlDoc.SelectNodes(ElementDataNodeName.ElementNode);

                    // Each matched row element is extended in place before the document is written
                    // out.
                    if (svElementsDataNodes != null)
                    {
                        foreach (XmlNode svElementDataNode in svElementsDataNodes)
                        {
                            // fields
                            for (int i = 0; i < campaignFields.Count; ++i)
                            {
                                // Each field is handled separately. An unparseable Meaning, or a
                                // column missing from the row because return fields left it out,
                                // makes SelectSingleNode return null, and the exception is
                                // swallowed so only that copy is skipped.
                                try
                                {
                                    FieldMeanings meaning = (FieldMeanings)Enum.Parse(typeof(FieldMeanings), campaignFields[i]["Meaning"].InnerText);
                                    if (meaning != 0)
                                    {
                                        // The copy is named "_" plus the meaning name with spaces
                                        // removed and holds the column's text. Each row then
                                        // carries both the configured column and its "_" meaning
                                        // element.
                                        XmlNode newMeaningNode = svXmlDoc.CreateElement("_" + meaning.ToString().Replace(" ", ""));
                                        XmlNode defaultFieldNameNode = svElementDataNode.SelectSingleNode(campaignFields[i]["NewFieldName"].InnerText);
                                        newMeaningNode.AppendChild(svXmlDoc.CreateTextNode(defaultFieldNameNode.InnerText));
                                        svElementDataNode.AppendChild(newMeaningNode);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // fields - end



                            // appointments
                            if (campaign.AppointmentsContext != null && !string.IsNullOrEmpty(campaign.AppointmentsContext.Trim()) && campaign.AppointmentsContextValue.Areas.Count > 0)
                            {
                                // The element is created before the lookup and appended after it.
                                // Any failure below therefore still leaves an empty
                                // _AppointmentAreaId on the row.
                                var appointmentArea = svXmlDoc.CreateElement("_AppointmentAreaId");

                                try
                                {
                                    // GetMatchingArea receives the result document. A null area is
                                    // passed on as "" below and leaves nothing to fall back on.
                                    AppointmentsArea matchingArea = campaign.AppointmentsContextValue.GetMatchingArea(svXmlDoc);

                                    try
                                    {
                                        using (var cmd = conn.CreateCommand())
                                        {
                                            // The procedure is executed only if it exists as a
                                            // stored procedure. When it does not exist,
                                            // ExecuteScalar returns null and the matched area is
                                            // used instead.
                                            cmd.CommandText = "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID('GetAppointmentAreaId') AND type in (N'P', N'PC')) " +
                                                              "EXEC GetAppointmentAreaId @CampaignId, @AreaId, @InternalId";

                                            cmd.Parameters.AddWithValue("@CampaignId", campaign.Id);
                                            // A null matchingArea is sent as an empty string so
                                            // the parameter always has a value.
                                            cmd.Parameters.AddWithValue("@AreaId", (object)matchingArea?.Id ?? "");
                                            // This attribute comes from the "@internalId" alias in
                                            // the SELECT; a missing attribute is sent as "".
                                            cmd.Parameters.AddWithValue("@InternalId", svElementDataNode.Attributes["internalId"] != null ? svElementDataNode.Attributes["internalId"].Value : "");

                                            // Only a non-empty string result counts. A non-string
                                            // scalar becomes null through "as" and falls back to
                                            // the matched area.
                                            var scalarResult = cmd.ExecuteScalar() as string;
                                            if (!string.IsNullOrEmpty(scalarResult))
                                            {
                                                appointmentArea.AppendChild(svXmlDoc.CreateTextNode(scalarResult));
                                                // Clearing the area stops the fallback below from
                                                // adding a second text node to the same element.
                                                matchingArea = null;
                                            }
                                        }
                                    }
                                    catch
                                    {

                                    }

                                    // This is reached when the procedure is absent, returns
                                    // nothing or throws.
                                    if (matchingArea != null)
                                    {
                                        appointmentArea.AppendChild(svXmlDoc.CreateTextNode(matchingArea.Id));
                                    }
                                }
                                catch
                                {

                                }

                                // The element is added even when it is empty.
                                svElementDataNode.AppendChild(appointmentArea);
                            }
                        }
                    }
                    // appointments - end


                    if (svXmlDoc.DocumentElement != null)
                        svXmlDoc.DocumentElement.WriteTo(writer);
                }
                finally
                {
                    // The connection is closed explicitly here, and the using block then disposes
                    // it.
                    conn.Close();
                }
            }
        }


        /// <summary>
        /// Trims the name, doubles any "]" and wraps it in brackets; for example, " a]b " becomes
        /// "[a]]b]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Trim().Replace("]", "]]") + "]";
        }

        public IElementData GetElementAccessor(object context)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        /// <summary>
        /// Get ContactData and ContactHistory for a Campaign
        /// </summary>
        /// <returns>
        /// Return data xml by Campaign
        /// </returns>
        public XmlDocument GetContextData(object context, string filterName, string filterValue, int historyLength)
        {
            // Delegates with includeSystemData set to false.
            return GetContextData(context, filterName, filterValue, historyLength, false);
        }

        /// <summary>
        /// Get ContactData and ContactHistory for a Campaign
        /// </summary>
        /// <returns>
        /// Return data xml by Campaign
        /// </returns>
        public XmlDocument GetContextData(object context, string filterName, string filterValue, int historyLength, bool includeSystemData)
        {
            // Any context that is not a Campaign yields an empty contextdata element with no
            // context attribute. A historyLength of 0 skips the history step, and filterValue is
            // passed on as the history key.
            Campaign camp = null;

            MemoryStream ms = new MemoryStream();
            // The writer encodes UTF-8 into the memory stream, which is parsed back into an
            // XmlDocument at the end.
            XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8);

            // Passing true writes standalone="yes" in the declaration.
            writer.WriteStartDocument(true);
            writer.WriteStartElement("contextdata");
            camp = context as Campaign;
            if (camp != null)
            {
                writer.WriteAttributeString("context", camp.Id);

                // The writer is handed to ReadCampaignData, which writes into the open contextdata
                // element.
                ReadCampaignData(camp, filterName, filterValue, includeSystemData, writer);
                if (historyLength != 0)
                {
                    ReadContactHistory(camp, filterValue, historyLength, writer);
                }
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Flush must come before the seek so every written byte is in the stream before it is
            // loaded.
            writer.Flush();

            XmlDocument result = new XmlDocument();
            // The writer leaves the stream positioned at its end, so it must be rewound before
            // Load.
            ms.Seek(0L, SeekOrigin.Begin);
            result.Load(ms);
            // The writer is closed only after Load has consumed the stream.
            writer.Close();
            return result;
        }

        public XmlDocument UpdateContextData(object context, string filterName, string filterValue, XmlDocument data)
        {
            // Delegates with includeSystemData set to false.
            return UpdateContextData(context, filterName, filterValue, data, false);
        }

        /// <summary>
        /// Writes the update first and then reads the same filter back, so the returned document
        /// shows the data after the update. Reversing these calls would return the old values.
        /// </summary>
        public XmlDocument UpdateContextData(object context, string filterName, string filterValue, XmlDocument data, bool includeSystemData)
        {
            Campaign camp = null;

            MemoryStream ms = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8);

            writer.WriteStartDocument(true);
            writer.WriteStartElement("contextdata");
            camp = context as Campaign;
            if (camp != null)
            {
                writer.WriteAttributeString("context", camp.Id);

                // UpdateCampaignData runs before ReadCampaignData, so the read sees the updated
                // row.
                UpdateCampaignData(camp, filterName, filterValue, data);
                ReadCampaignData(camp, filterName, filterValue, includeSystemData, writer);
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();

            XmlDocument result = new XmlDocument();
            ms.Seek(0L, SeekOrigin.Begin);
            result.Load(ms);
            writer.Close();
            return result;
        }

        #endregion

        /// <summary>
        /// Rejects with 404 unless both "source" and "exec" are present. int.Parse and bool.Parse
        /// throw on malformed skip, timeout or schema values.
        /// </summary>
        public void ProcessLookup(IHttpRequest request, SortedDictionary<string, string> Commands, Campaign Context, IActivity Activity, string[] Params)
        {
            if (!Commands.ContainsKey("source") || !Commands.ContainsKey("exec"))
            {
                request.Reject(404);
                return;
            }

            int svSkipped = 0;
            int svTimeout = 0;
            bool svGenerateSchema = true;
            string svDb = null;

            // retrieve command parameters
            if (Commands.ContainsKey("skip")) svSkipped = int.Parse(Commands["skip"]);
            if (Commands.ContainsKey("timeout")) svTimeout = int.Parse(Commands["timeout"]);
            if (Commands.ContainsKey("schema")) svGenerateSchema = bool.Parse(Commands["schema"]);
            if (Commands.ContainsKey("db")) svDb = Commands["db"];
        }

        /// <summary>
        /// Resolves a connection, opens it and calls the stored procedure named by "exec" with
        /// typed parameters built from "@" keys. The result is either written synchronously as
        /// DataSet XML or handed with the command to a thread-pool worker. Whichever side finishes
        /// with the connection closes it, as tracked by asyncRequestProcessForwarded.
        /// </summary>
        public void ProcessRemoteDataRequest(IHttpRequest request, SortedDictionary<string, string> Commands, Campaign Context, IActivity Activity, string[] Params)
        {
            // Context of command
            DBConnectionProperties svContext = null;

            if (Commands.ContainsKey("source"))
            {
                // These two source names are refused with 404, compared case-insensitively. Any
                // other name is resolved through DBConnectionHelper.
                if (Commands["source"].Equals("connectionString", StringComparison.OrdinalIgnoreCase) || 
                    Commands["source"].Equals("historyConnectionString", StringComparison.OrdinalIgnoreCase))
                {
                    request.Reject(404);
                    return;
                }

                // get db context settings
                svContext = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, Commands["source"]);
            }
            else
            {
                // With no source, the campaign's own connection is used, and a request without a
                // campaign is rejected with 404.
                if (Context != null)
                {
                    svContext = Context.ConnectionProperties;
                }
                else
                {
                    request.Reject(404);
                    return;
                }
            }

            // "exec" is checked only after the source has been resolved, and before any connection
            // is created.
            if (!Commands.ContainsKey("exec"))
            {
                request.Reject(404);
                return;
            }

            int svSkipped = 0;
            int svTimeout = 0;
            bool svGenerateSchema = true;
            string svDb = null;
            bool svCsv = false;
            bool svRawXml = false;

            // retrieve command parameters
            if (Commands.ContainsKey("skip")) svSkipped = int.Parse(Commands["skip"]);
            if (Commands.ContainsKey("timeout")) svTimeout = int.Parse(Commands["timeout"]);
            if (Commands.ContainsKey("schema")) svGenerateSchema = bool.Parse(Commands["schema"]);
            if (Commands.ContainsKey("db")) svDb = Commands["db"];
            // Only "csv" and "rawxml" are recognised, case-insensitively; any other output value
            // leaves both flags false and uses the XML paths.
            if (Commands.ContainsKey("output"))
            {
                string svOutputStr = Commands["output"];
                if (svOutputStr.Equals("csv", StringComparison.OrdinalIgnoreCase)) svCsv = true;
                if (svOutputStr.Equals("rawxml", StringComparison.OrdinalIgnoreCase)) svRawXml = true;
            }

            // Db connection
            var svDbConnection = svContext.CreateConnection();

            // A database override is allowed only when the connection does not already name a
            // database; otherwise the request is rejected with 406 before the connection is
            // opened.
            if (!string.IsNullOrEmpty(svDb) && !string.IsNullOrEmpty(svDbConnection.Database))
            {
                request.Reject(406);
                return;
            }        

            // Monitoring is attached before Open.
            svDbConnection.MonitorConnection();
            svDbConnection.Open();

            // Once this is true the worker owns the open connection, and the finally below must
            // not close it.
            bool asyncRequestProcessForwarded = false;

            try
            {
                // ChangeDatabase requires an open connection, so it runs after Open.
                if (!string.IsNullOrEmpty(svDb))
                    svDbConnection.ChangeDatabase(svDb);

                // execute sprocedure
                SqlCommand svCmd = svDbConnection.CreateCommand();

                svCmd.CommandType = CommandType.StoredProcedure;
                // The "exec" value is used as the stored procedure name.
                svCmd.CommandText = Commands["exec"];

                // Every key starting with "@" becomes a parameter with that name. The value has
                // the form "type,value"; for example, "@Id" = "i,42" binds the int 42.
                foreach (string key in Commands.Keys)
                {
                    if (key.StartsWith("@"))
                    {
                        SqlParameter parameter = null;
                        // An empty argument binds DBNull regardless of any type code.
                        if (string.IsNullOrEmpty(Commands[key]))
                        {
                            parameter = new SqlParameter(key, DBNull.Value);
                        }
                        else
                        {
                            // Splitting at most twice keeps later commas in the value, so "s,a,b"
                            // binds the string "a,b".
                            string[] args = Commands[key].Split(new char[] { ',' }, 2);
                            string value = args.Length > 1 ? args[1] : "";
                            // A bare type code on a POST takes the request body, decoded as UTF-8,
                            // as its value. The same bare code on other verbs gets "".
                            if(args.Length == 1 && request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
                                value = Encoding.UTF8.GetString(request.RawData);

                            // An unknown type code leaves parameter null, so the argument is
                            // dropped by the check below. Parse failures throw to the outer catch,
                            // which only logs them.
                            switch (args[0])
                            {
                                case "n": parameter = new SqlParameter(key, DBNull.Value); break;
                                case "s": parameter = new SqlParameter(key, value); break;
                                case "i": parameter = new SqlParameter(key, int.Parse(value)); break;
                                // The invariant culture makes "1.5" parse the same on every server
                                // locale.
                                case "f": parameter = new SqlParameter(key, double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)); break;
                                case "b": parameter = new SqlParameter(key, bool.Parse(value)); break;
                                case "d":
                                    {
                                        // Dates are digit strings read as a 4-digit year and then
                                        // 2 digits each for month, day, hour, minute and second.
                                        // Twelve digits omit the seconds and eight give midnight;
                                        // any other length is parsed as an XML dateTime.
                                        if (value.Length == 14) parameter = new SqlParameter(key, new DateTime(int.Parse(value.Substring(0, 4)), int.Parse(value.Substring(4, 2)), int.Parse(value.Substring(6, 2)), int.Parse(value.Substring(8, 2)), int.Parse(value.Substring(10, 2)), int.Parse(value.Substring(12, 2))));
                                        else if (value.Length == 12) parameter = new SqlParameter(key, new DateTime(int.Parse(value.Substring(0, 4)), int.Parse(value.Substring(4, 2)), int.Parse(value.Substring(6, 2)), int.Parse(value.Substring(8, 2)), int.Parse(value.Substring(10, 2)), 0));
                                        else if (value.Length == 8) parameter = new SqlParameter(key, new DateTime(int.Parse(value.Substring(0, 4)), int.Parse(value.Substring(4, 2)), int.Parse(value.Substring(6, 2)), 0, 0, 0));
                                        else parameter = new SqlParameter(key, XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Unspecified));
                                    } break;
                            }
                        }
                        // Only arguments that produced a parameter are added.
                        if (parameter != null)
                        {
                            svCmd.Parameters.Add(parameter);
                        }
                    }
                }
                // Only a positive timeout is applied; otherwise the command keeps its default.
                if (svTimeout > 0) svCmd.CommandTimeout = svTimeout;

                // The worker gets the request, the arguments and the command, and reaches the
                // connection through the command. The flag stops the finally below from closing it
                // underneath the worker.
                if (svCsv)
                {
                    ThreadPool.QueueUserWorkItem(CsvAsyncExec, new object[] { request, Commands, svCmd });
                    asyncRequestProcessForwarded = true;
                }
                else
                        if (svRawXml)
                            {
                    ThreadPool.QueueUserWorkItem(RawXmlAsyncExec, new object[] { request, Commands, svCmd });
                    asyncRequestProcessForwarded = true;
                }
                else
                {
                    // The "v1" argument overrides the setting. A null value or "false" selects the
                    // streaming XML worker, and any other value selects the synchronous DataSet
                    // path below.
                    string v1 = Settings["v1"];
                    if (Commands.ContainsKey("v1"))
                    {
                        v1 = Commands["v1"];
                    }

                    if (v1 == null || v1.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        ThreadPool.QueueUserWorkItem(XmlAsyncExec, new object[] { request, Commands, svCmd });
                        asyncRequestProcessForwarded = true;
                    }
                    else
                    {

                        SqlDataReader svSqlDataReader = null;
                        try
                        {
                            // Only SqlException is handled here, with a log entry and a 404
                            // carrying the message. The return still passes through the finally,
                            // which closes the connection.
                            svSqlDataReader = svCmd.ExecuteReader();
                        }
                        catch (SqlException ex)
                        {
                            Monitoring.Log("While executing remote data [" + svCmd.CommandText + "]: " + ex.Message, "ContextData");
                            request.Reject(404, ex.Message);
                            return;
                        }

                        DataSet svDataSet = new DataSet();
                        // Steps through every result set. A "continue" jumps to the NextResult
                        // condition, so it moves on to the next set.
                        do
                        {
                            // Result sets without columns are passed over and do not count toward
                            // skip.
                            if (svSqlDataReader.FieldCount == 0) continue;
                            // The post-decrement skips the first N sets that have columns; for
                            // example, skip=2 drops the first two.
                            if (svSkipped-- > 0) continue;

                            DataTable svDataTable = svDataSet.Tables.Add();

                            object[] svRecord = new object[svSqlDataReader.FieldCount];

                            // columns
                            for (int i = 0; i < svSqlDataReader.FieldCount; i++)
                            {
                                // Columns take the reader's names and CLR types. A duplicate
                                // column name makes Add throw, which the outer catch logs.
                                svDataTable.Columns.Add(svSqlDataReader.GetName(i), svSqlDataReader.GetFieldType(i));
                            }

                            while (svSqlDataReader.Read())
                            {
                                DataRow svDataRow = svDataTable.NewRow();
                                // The buffer is reused for every row, so it is cloned when
                                // assigned to ItemArray to give each row its own values.
                                svSqlDataReader.GetValues(svRecord);

                                // data row                    
                                svDataRow.ItemArray = (object[])svRecord.Clone();

                                // add row to table
                                svDataTable.Rows.Add(svDataRow);
                            }
                        }
                        while (svSqlDataReader.NextResult());

                        // close reader
                        svSqlDataReader.Close();

                        // convert dataset to memory stream
                        MemoryStream svContentStream = new MemoryStream();
                        // The schema argument decides whether an inline XSD precedes the data.
                        svDataSet.WriteXml(svContentStream, svGenerateSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);

                        (request.Response as IHttpPacket).AddHeader("content-type", "text/xml");
                        // The whole document is buffered and sent in a single call.
                        request.Response.SendBuffer(svContentStream.ToArray());

                        svContentStream.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Other failures are only logged here; the finally still closes the connection
                // unless a worker owns it.
                Monitoring.Log(ex, "ContextData");
            }
            finally
            {
                // Closing a forwarded connection would break the worker that is still using the
                // command.
                if (!asyncRequestProcessForwarded) // close only if async request has not been forwarded => no dispose
                    svDbConnection.Close();
            }
        }

        #region private void XmlAsyncExec(object state)
        /// <summary>
        /// Thread-pool worker that executes the forwarded command and streams DataSet-style XML to
        /// the response. The state array holds the request, the arguments and the command. The
        /// connection is closed in the finally, since ownership passed here from
        /// ProcessRemoteDataRequest.
        /// </summary>
        private void XmlAsyncExec(object state)
        {
            IHttpRequest httpRequest = (IHttpRequest)((object[])state)[0];
            var urlArgs = (SortedDictionary<string, string>)((object[])state)[1];
            SqlCommand sqlCmd = (SqlCommand)((object[])state)[2];
            SqlConnection sqlConn = sqlCmd.Connection;

            SqlDataReader reader = null;
            // The presence of "skip" also controls how much is read. Without it, only the first
            // result set is written, with an inline schema; with it, every later set is written
            // and all schemas are emitted after the data.
            int skippedTables = 0;
            int timeout = 0;
            bool genSchema = true;
            Encoding encoding = Encoding.Unicode;
            bool omitNulls = false;
            bool useSkipped = false;

            if (urlArgs.ContainsKey("skip")) { useSkipped = true; skippedTables = int.Parse(urlArgs["skip"]); }
            if (urlArgs.ContainsKey("timeout")) timeout = int.Parse(urlArgs["timeout"]);
            if (urlArgs.ContainsKey("schema")) genSchema = bool.Parse(urlArgs["schema"]);

            try
            {
                // The dataset and table element names can be overridden. xmltable is a format
                // string taking the table number, so "Row{0}" yields Row1, Row2 and so on.
                string xmlDataset = "NewDataSet", xmlTableFmt = "Table{0}";
                if (urlArgs.ContainsKey("xmlds")) xmlDataset = urlArgs["xmlds"];
                if (urlArgs.ContainsKey("xmltable")) xmlTableFmt = urlArgs["xmltable"];

                // execute sprocedure
                try
                {
                    // These are parsed inside the try so an unknown encoding name or a bad nonull
                    // value is rejected with 400, like an execution error.
                    if (urlArgs.ContainsKey("encoding")) encoding = Encoding.GetEncoding(urlArgs["encoding"]);
                    if (urlArgs.ContainsKey("nonull")) omitNulls = bool.Parse(urlArgs["nonull"]);
                    reader = sqlCmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex, "ContextData");
                    // The return still runs the finally, so the connection is closed.
                    httpRequest.Reject(400);
                    return;
                }

                // The header is set before the response stream is opened.
                httpRequest.Response.Headers.Add("Content-Type", "text/xml");

                // retrieve response stream
                using (Stream stream = httpRequest.Response is HttpResponse ? ((HttpResponse)httpRequest.Response).GetResponseStream(true, true) : httpRequest.Response.GetResponseStream())
                {
                    // initialize xml writer
                    using (XmlWriter xmlWriter = new XmlTextWriter(stream, encoding))
                    {
                        // start writing dataset xml
                        int tableNum = 0;
                        // This stays null unless skip mode collects schemas for the deferred
                        // schema block.
                        List<DataTable> schemas = null;

                        // Passing true writes standalone="yes".
                        xmlWriter.WriteStartDocument(true);
                        xmlWriter.WriteStartElement(xmlDataset);
                        // Declaring the xsi prefix on the root lets the xsi:nil attributes on null
                        // columns resolve.
                        xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                        do
                        {
                            // Column-less result sets are passed over without counting toward
                            // skip, matching the synchronous path.
                            if (reader.FieldCount == 0) continue;
                            if (skippedTables-- > 0) continue;

                            object[] values = new object[reader.FieldCount];
                            string[] columns = new string[reader.FieldCount];
                            // Only written tables are counted, so the first table written is
                            // number 1 even after some were skipped.
                            tableNum++;

                            string csTableName = string.Format(xmlTableFmt, tableNum);

                            // xml schema
                            if (genSchema)
                            {
                                // The schema table has one row per column, carrying ColumnName and
                                // DataType.
                                DataTable schemaTable = reader.GetSchemaTable();

                                // write xml schema
                                if (useSkipped)
                                {
                                    // In skip mode the schema is renamed to the table's element
                                    // name and kept for the block written after all data.
                                    schemaTable.TableName = csTableName;
                                    for (int i = 0; i < schemaTable.Rows.Count; i++)
                                    {
                                        // An empty column name becomes UnnamedColumn plus its
                                        // 1-based position; for example, an unnamed third column
                                        // becomes UnnamedColumn3.
                                        columns[i] = schemaTable.Rows[i]["ColumnName"].ToString();
                                        if (string.IsNullOrEmpty(columns[i]))
                                        {
                                            columns[i] = string.Format("UnnamedColumn{0}", i + 1);
                                        }
                                    }
                                    if (schemas == null)
                                        schemas = new List<DataTable>();
                                    schemas.Add(schemaTable);
                                }
                                else
                                {
                                    // start
                                    xmlWriter.WriteStartElement("xs", "schema", "http://www.w3.org/2001/XMLSchema");
                                    // The inline schema nests the dataset element, a choice and
                                    // one table element whose sequence lists the columns.
                                    xmlWriter.WriteAttributeString("id", xmlDataset);
                                    xmlWriter.WriteAttributeString("xmlns", "");
                                    xmlWriter.WriteAttributeString("xmlns", "msdata", null, "urn:schemas-microsoft-com:xml-msdata");

                                    xmlWriter.WriteStartElement("xs:element");
                                    xmlWriter.WriteAttributeString("name", xmlDataset);
                                    xmlWriter.WriteAttributeString("msdata:IsDataSet", "true");
                                    xmlWriter.WriteAttributeString("msdata:UseCurrentLocale", "true");

                                    xmlWriter.WriteStartElement("xs:complexType");
                                    xmlWriter.WriteStartElement("xs:choice");
                                    xmlWriter.WriteAttributeString("minOccurs", "0");
                                    xmlWriter.WriteAttributeString("maxOccurs", "unbounded");
                                    xmlWriter.WriteStartElement("xs:element");
                                    xmlWriter.WriteAttributeString("name", csTableName);
                                    xmlWriter.WriteStartElement("xs:complexType");
                                    xmlWriter.WriteStartElement("xs:sequence");

                                    // fields
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        columns[i] = schemaTable.Rows[i]["ColumnName"].ToString();
                                        if (string.IsNullOrEmpty(columns[i])) columns[i] = string.Format("UnnamedColumn{0}", i + 1);

                                        xmlWriter.WriteStartElement("xs:element");
                                        // EncodeLocalName makes column names valid XML names; for
                                        // example, "Order Id" becomes "Order_x0020_Id". The same
                                        // encoding is used for the data elements.
                                        xmlWriter.WriteAttributeString("name", XmlConvert.EncodeLocalName(columns[i]));
                                        Type svRowType = (Type)schemaTable.Rows[i]["DataType"];

                                        // Types are mapped by CLR type name prefix, so Int16,
                                        // Int32 and Int64 all map to xs:int. Names matching none
                                        // of the checks, such as Decimal, map to xs:string.
                                        if (svRowType.Name.Equals("DateTime", StringComparison.OrdinalIgnoreCase))
                                            xmlWriter.WriteAttributeString("type", "xs:dateTime");
                                        else if (svRowType.Name.StartsWith("Int", StringComparison.OrdinalIgnoreCase))
                                            xmlWriter.WriteAttributeString("type", "xs:int");
                                        else if (svRowType.Name.StartsWith("Float", StringComparison.OrdinalIgnoreCase))
                                            xmlWriter.WriteAttributeString("type", "xs:float");
                                        else if (svRowType.Name.StartsWith("Double", StringComparison.OrdinalIgnoreCase))
                                            xmlWriter.WriteAttributeString("type", "xs:double");
                                        else if (svRowType.Name.StartsWith("Bool", StringComparison.OrdinalIgnoreCase))
                                            xmlWriter.WriteAttributeString("type", "xs:boolean");
                                        else
                                            xmlWriter.WriteAttributeString("type", "xs:string");

                                        xmlWriter.WriteAttributeString("minOccurs", "0");
                                        xmlWriter.WriteEndElement();
                                    }

                                    // end                                
                                    xmlWriter.WriteEndElement();
                                    // Together with the call before it, this closes the seven
                                    // elements opened above, innermost first: sequence,
                                    // complexType, table element, choice, complexType, dataset
                                    // element and schema.
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteEndElement();
                                }
                            }
                            else
                            {
                                // Without a schema, names come straight from the reader, with the
                                // same fallback for empty names.
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    columns[i] = reader.GetName(i);
                                    if (string.IsNullOrEmpty(columns[i])) columns[i] = string.Format("UnnamedColumn{0}", i + 1);
                                }
                            }

                            // Each row becomes an element named after the table, with one child
                            // element per column.
                            while (reader.Read())
                            {
                                reader.GetValues(values);

                                // start record
                                xmlWriter.WriteStartElement(csTableName);

                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // With nonull, a null column is left out entirely; otherwise
                                    // it is written as an empty element marked xsi:nil="true".
                                    if (omitNulls && reader.IsDBNull(i)) continue;

                                    xmlWriter.WriteStartElement(XmlConvert.EncodeLocalName(columns[i]));

                                    if (reader.IsDBNull(i))
                                    {
                                        xmlWriter.WriteAttributeString("xsi:nil", "true");
                                    }
                                    else
                                    {
                                        // Booleans are written in lowercase and DateTime in the
                                        // sortable "s" form without fractional seconds; other
                                        // values use their own ToString().
                                        if (values[i] is bool)
                                            xmlWriter.WriteString((bool)values[i] ? "true" : "false");
                                        else if (values[i] is DateTime)
                                            xmlWriter.WriteString(((DateTime)values[i]).ToString("s"));
                                        else
                                            xmlWriter.WriteString(values[i].ToString());
                                    }
                                    xmlWriter.WriteEndElement();
                                }

                                // end record
                                xmlWriter.WriteEndElement();
                            }
                        }
                        while (useSkipped && reader.NextResult());

                        // Skip mode writes one combined schema after the data. It lists every
                        // collected table under the same dataset element.
                        if (schemas != null)
                        {
                            // start
                            xmlWriter.WriteStartElement("xs", "schema", "http://www.w3.org/2001/XMLSchema");
                            xmlWriter.WriteAttributeString("id", xmlDataset);
                            xmlWriter.WriteAttributeString("xmlns", "");
                            xmlWriter.WriteAttributeString("xmlns", "msdata", null, "urn:schemas-microsoft-com:xml-msdata");

                            xmlWriter.WriteStartElement("xs:element");
                            xmlWriter.WriteAttributeString("name", xmlDataset);
                            xmlWriter.WriteAttributeString("msdata:IsDataSet", "true");
                            xmlWriter.WriteAttributeString("msdata:UseCurrentLocale", "true");

                            xmlWriter.WriteStartElement("xs:complexType");
                            xmlWriter.WriteStartElement("xs:choice");
                            xmlWriter.WriteAttributeString("minOccurs", "0");
                            xmlWriter.WriteAttributeString("maxOccurs", "unbounded");

                            foreach (var tableSchema in schemas)
                            {
                                xmlWriter.WriteStartElement("xs:element");
                                // The element name was set to the table's output name when the
                                // schema was collected.
                                xmlWriter.WriteAttributeString("name", tableSchema.TableName);
                                xmlWriter.WriteStartElement("xs:complexType");
                                xmlWriter.WriteStartElement("xs:sequence");

                                // fields
                                for (int i = 0; i < tableSchema.Rows.Count; i++)
                                {
                                    string columnName = tableSchema.Rows[i]["ColumnName"].ToString();
                                    if (string.IsNullOrEmpty(columnName))
                                    {
                                        columnName = string.Format("UnnamedColumn{0}", i + 1);
                                    }

                                    xmlWriter.WriteStartElement("xs:element");
                                    xmlWriter.WriteAttributeString("name", XmlConvert.EncodeLocalName(columnName));

                                    Type svRowType = (Type)tableSchema.Rows[i]["DataType"];

                                    if (svRowType.Name.Equals("DateTime", StringComparison.OrdinalIgnoreCase))
                                        xmlWriter.WriteAttributeString("type", "xs:dateTime");
                                    else if (svRowType.Name.StartsWith("Int", StringComparison.OrdinalIgnoreCase))
                                        xmlWriter.WriteAttributeString("type", "xs:int");
                                    else if (svRowType.Name.StartsWith("Float", StringComparison.OrdinalIgnoreCase))
                                        xmlWriter.WriteAttributeString("type", "xs:float");
                                    else if (svRowType.Name.StartsWith("Double", StringComparison.OrdinalIgnoreCase))
                                        xmlWriter.WriteAttributeString("type", "xs:double");
                                    else if (svRowType.Name.StartsWith("Bool", StringComparison.OrdinalIgnoreCase))
                                        xmlWriter.WriteAttributeString("type", "xs:boolean");
                                    else
                                        xmlWriter.WriteAttributeString("type", "xs:string");

                                    // Each column element allows zero occurrences, matching rows
                                    // where nonull leaves nulls out.
                                    xmlWriter.WriteAttributeString("minOccurs", "0");
                                    xmlWriter.WriteEndElement();
                                }

                                // Closes sequence, complexType and the table element for this
                                // schema.
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteEndElement();
                            }

                            // end                                
                            xmlWriter.WriteEndElement();
                            // Together with the call before it, this closes choice, complexType,
                            // the dataset element and schema.
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteEndElement();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures after streaming has begun are only logged, so the client may receive
                // incomplete XML.
                Monitoring.Log(ex);
            }
            finally
            {
                // The worker owns the connection after forwarding, so it is closed here on every
                // exit path.
                sqlConn.Close();
            }
        }
        #endregion
    }
}
