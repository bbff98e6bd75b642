/*
 * Serves the HTTP front end of the context data service: it turns the query string into a sorted
 * map of lowercased keys and either runs a path-based remote data call or an action named by the
 * "action" key. Before any action runs, the context (campaign), activity and contact list id are
 * resolved from the "context", "activity", "contact" and "id" keys, with m_AdminAccess supplying
 * campaigns and activities and m_Dispatcher supplying per-contact item data. Each action then
 * writes its reply, mostly as XML streamed straight into the response, some as plain text or
 * comma-separated lines. Several actions read or update campaign records, external identity
 * mappings or external data, and the create actions store a new list id back on the contact so
 * later requests find it. Any exception thrown inside the action branch is turned into a 404
 * rejection carrying the exception message.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;
using Microsoft.JScript;

using ZalriRex.ApplicationServer;
using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using ZalriRex.ContactCenter.ApplicationCore;
using ZalriRex.ApiBackend;
using ZalriRex.ApiModel;
using System.Linq;
using ZalriRex.ContextData.Helpers;

namespace ZalriRex.ContextData
{
	using Belnolia.Api;

	/// <summary>
	/// Implements the HTTP Application interface for the ContextData application.
	/// </summary>
	public partial class HttpApplication : BaseApplication, IContextDataAccessor, IBelnoliaDirectDataApi, Belnolia.Api.ContextData.IContextDataApi
	{
		#region -- Public methods --

		/// <summary>
		/// Processes the request.
		/// </summary>
		/// <param name="request">The request.</param>
		public override void ProcessRequest(ZalriRex.ApplicationServer.IHttpRequest request)
		{
			// Raw "key=value" pieces of the query; kept after parsing because the remote data
			// handler receives them too.
			string[] queryParts;
			if (string.IsNullOrEmpty(request.Url.Query))
			{
				// An absent or empty query yields no pieces, so the parameter map stays empty and
				// the request takes the path-based branch below.
				queryParts = new string[] { };
			}
			else
			{
				// Substring(1) drops the leading '?' that Query carries; RemoveEmptyEntries skips
				// the empty pieces left by doubled or trailing separators.
				queryParts = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
			};
            // Keys are lowercased on insert, so "Action" and "action" both match the lookups
            // below. The sorted order also decides which "__" key wins wherever a loop takes only
            // the first one, e.g. "__email" is seen before "__zip".
            SortedDictionary<string, string> parameters = new SortedDictionary<string, string>();
            string time;

            foreach (string part in queryParts)
            {
                // The count of 2 splits only at the first value separator, so any later separator
                // stays inside the value; a piece without one gives a single-element array.
                string[] kvp = part.Split(ValueSeparator, 2);
                // A key without a value is stored with a null value. Add throws on a repeated key,
                // and because this runs outside the try block below, that exception is not turned
                // into a 404 here.
                parameters.Add(kvp[0].ToLowerInvariant(),
                                kvp.Length < 2 ? null :
                                Uri.UnescapeDataString(kvp[1]));
            }

            // Without an "action" key the request is read as a path-based remote data call; source
            // and operation then come from the URL segments, not from the query.
            if (!parameters.ContainsKey("action"))
            {
                // assume Remote Data REST invocation
                if (!IsAuthorized(request))
                    return;

                // Splitting on '/' with RemoveEmptyEntries ignores leading, trailing and doubled
                // slashes, so "/a//App/crm/find/" gives a, App, crm, find.
                string[] urlParts = request.Url.LocalPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // When no segment equals ApplicationID, the loop ends with index equal to the
                // segment count, which can never pass the length check below.
                int index = 0;

                for (index = 0; index < urlParts.Length; index++)
                    if (urlParts[index].Equals(ApplicationID))
                        break;

                // Exactly two segments must follow the application id. For a, App, crm, find:
                // index 1 equals 4 - 3, so source is "crm" and exec is "find". For App, crm: index
                // 0 differs from -1, so the request is rejected with 400.
                if (index == urlParts.Length - 3)
                {
                    // Added under the same lowercase names the action-based branch uses, so the
                    // remote data handler reads both forms alike; Add throws if the query already
                    // held a "source" or "exec" key.
                    parameters.Add("source", urlParts[index + 1]);
                    parameters.Add("exec", urlParts[index + 2]);
                    // No campaign or activity is resolved on this path, so both are passed as
                    // null.
                    ProcessRemoteDataRequest(request, parameters, null, null, queryParts);
                }
                else
                {
                    // Any other path shape, including a missing application id segment, is a bad
                    // request.
                    request.Reject(400);
                }
            }
            else
            {
                // The "r" format gives the RFC1123 layout; the same string is reused for both
                // headers.
                time = DateTime.Now.ToString("r"); // RFC1123

                request.Response.Headers.Add("date", time);
                request.Response.Headers.Add("cache-control", "no-cache");
                // Setting expires equal to date together with no-cache makes the reply already
                // stale, so clients do not reuse it.
                request.Response.Headers.Add("expires", time);

                // The create and update actions below read the request body from RawData, and this
                // wait, with an argument of 5000, runs before any of them for POST requests.
                if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
                    request.WaitForCompletion(5000);


                try
                {
                    // The indexer cannot throw here because the key was checked above; action
                    // names are compared case-insensitively below.
                    string task = parameters["action"];
                    string parameterContact = String.Empty;
                    string parameterContext = String.Empty;
                    // These three start empty rather than null and are filled from the query, the
                    // activity, or the dispatcher item data below; the external data actions pass
                    // them on as they end up.
                    string parameterActivity = String.Empty;

                    // Id of the record in the campaign's contact list; filled from the contact's
                    // dispatcher data first, otherwise from the "id" key.
                    string listId = String.Empty;
                    Campaign campaign = null;
                    IActivity activity = null;

                    // An explicit "context" always names the campaign; the activity and contact
                    // lookups below only fill the context when it is still empty.
                    if (parameters.ContainsKey("context"))
                    {
                        parameterContext = parameters["context"];

                        // Without an admin accessor the campaign stays null, and every action that
                        // needs a campaign writes an empty reply.
                        if (m_AdminAccess != null)
                        {
                            campaign = m_AdminAccess.GetCampaign(parameterContext);
                        }
                    }

                    if (parameters.ContainsKey("activity"))
                    {
                        parameterActivity = parameters["activity"];

                        if (m_AdminAccess != null)
                        {
                            // The activity can supply the campaign: with no "context" key, its
                            // CampaignId names the campaign.
                            activity = m_AdminAccess.GetActivity(parameterActivity);

                            if (activity != null)
                            {
                                if (String.IsNullOrEmpty(parameterContext))
                                {
                                    parameterContext = activity.CampaignId;
                                    campaign = m_AdminAccess.GetCampaign(parameterContext);
                                }
                            }
                        }
                    }

                    // A contact id is looked up as a queue item in the dispatcher; its stored
                    // activity and contact list id refine what the query gave.
                    if (parameters.ContainsKey("contact"))
                    {
                        parameterContact = parameters["contact"];

                        if (m_Dispatcher != null)
                        {
                            // The result is read positionally, with index 0 matching
                            // "@@ActivityId" and index 1 matching "@@ContactListId" in the order
                            // they are requested.
                            object[] data = m_Dispatcher.GetItemData(DispatcherItemTypes.QueueItem, parameterContact, "@@ActivityId", "@@ContactListId");

                            // A stored activity replaces any activity from the "activity" key, but
                            // the campaign is only switched when no context was known yet.
                            // Example: context=C1 with a contact whose activity belongs to C2
                            // keeps C1 and takes that activity.
                            if (!string.IsNullOrEmpty(data[0] as string) && m_AdminAccess != null)
                            {
                                parameterActivity = data[0] as string;
                                activity = m_AdminAccess.GetActivity(parameterActivity);

                                if (activity != null)
                                {
                                    if (String.IsNullOrEmpty(parameterContext))
                                    {
                                        parameterContext = activity.CampaignId;
                                        campaign = m_AdminAccess.GetCampaign(parameterContext);
                                    }
                                }
                            }

                            // A list id stored on the contact takes precedence over the "id" key
                            // at this stage; several actions let the "id" key override it again
                            // later.
                            if (!string.IsNullOrEmpty(data[1] as string))
                            {
                                listId = data[1] as string;
                            }
                        }
                    }

                    // The "id" key is only a fallback here, used when the contact supplied no list
                    // id or no contact was given.
                    if (String.IsNullOrEmpty(listId) && parameters.ContainsKey("id"))
                    {
                        listId = parameters["id"];
                    }


                    // Remote data requests in query form are checked for authorization, and unlike
                    // the path form they get the resolved campaign and activity.
                    if (task.Equals("remotedata", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!IsAuthorized(request))
                            return;

                        ProcessRemoteDataRequest(request, parameters, campaign, activity, queryParts);
                    }
                    else if (task.Equals("getexternalidentity", StringComparison.OrdinalIgnoreCase))
                    {
                        // All three keys are read with the indexer, so a missing one throws and
                        // the request ends as a 404 with the exception message.
                        string externalID = GetExternalIdentity(parameters["xapp"], parameters["xkey"], parameters["tapp"]);

                        request.Response.SendText(externalID);
                    }
                    else if (task.Equals("getinternalidentity", StringComparison.OrdinalIgnoreCase))
                    {
                        // Stays null when no rule below finds an identity, and that null is what
                        // is sent back.
                        string internalID = null;

                        // An external application and key take priority; the campaign-based
                        // lookups below are used only without "xapp".
                        if (parameters.ContainsKey("xapp"))
                        {
                            internalID = GetInternalIdentity(parameters["xapp"], parameters["xkey"]);
                        }
                        else if (campaign != null)
                        {
                            // Dispatching needs a contact to write to: without one it is forced
                            // off and the "dispatch" key is ignored. bool.Parse accepts only true
                            // or false in any case, and anything else throws and ends as a 404.
                            bool dispatch = true;

                            if (String.IsNullOrEmpty(parameterContact))
                                dispatch = false;
                            else
                            if(parameters.ContainsKey("dispatch"))
                                dispatch = bool.Parse(parameters["dispatch"]);    
                            

                            // A caller line id ("cli") is tried before an e-mail address, and both
                            // before the generic field lookups.
                            if (parameters.ContainsKey("cli"))
                            {
                                internalID = GetInternalIdentityFromCli(campaign, parameters["cli"], parameterContact, dispatch);
                            }
                            else if (parameters.ContainsKey("email"))
                            {
                                internalID = GetInternalIdentityFromEmail(campaign, parameters["email"], parameterContact, dispatch);
                            }
                            else
                            {
                                // The first key starting with "__" names a campaign field, e.g.
                                // "__phone=555" looks up field "phone" with value "555"; only one
                                // such key is used, the first in sorted key order.
                                foreach (string key in parameters.Keys)
                                {
                                    if (key.StartsWith("__"))
                                    {
                                        internalID = GetInternalIdentityDirect(campaign, key.Substring(2), parameters[key]);
                                        break;
                                    }
                                }

                                // When nothing matched and a contact is known, the contact's
                                // "@@Origin" value from the dispatcher is tried as a caller line
                                // id.
                                if (String.IsNullOrEmpty(internalID) && !String.IsNullOrEmpty(parameterContact))
                                {
                                    string origin = m_Dispatcher.GetItemData(DispatcherItemTypes.QueueItem, parameterContact, "@@Origin") as string;

                                    if (!string.IsNullOrEmpty(origin))
                                        internalID = GetInternalIdentityFromCli(campaign, origin, parameterContact, dispatch);
                                }
                            }
                        }

                        request.Response.SendText(internalID);
                    }
                    else if (task.Equals("listexternalidentities", StringComparison.OrdinalIgnoreCase))
                    {
                        string internalID;
                        // Returns the external key for each external application linked to the
                        // same internal identity, and that internal identity through the out
                        // parameter.
                        NameValueCollection data = ListExternalIdentities(parameters["xapp"], parameters["xkey"], out internalID);

                        StringBuilder builder = new StringBuilder();

                        // The reply is built as text; the ids and keys are appended as they are,
                        // without XML escaping.
                        builder.Append("<?xml version=\"1.0\" standalone=\"yes\"?>");

                        builder.Append("<identities internalID=\"").Append(internalID).Append("\">");

                        for (int index = 0; index < data.Count; index++)
                        {
                            // NameValueCollection is walked by position so each application id
                            // (GetKey) is paired with its key (the value at the same index).
                            builder.Append("<identity><appID>").Append(data.GetKey(index)).Append("</appID><appKey>").Append(data[index]).Append("</appKey></identity>");
                        }

                        builder.Append("</identities>");

                        request.Response.AddHeader("content-type", "text/xml");
                        request.Response.SendText(builder.ToString());
                    }
                    else if (task.Equals("listhelperassemblies", StringComparison.OrdinalIgnoreCase))
                    {
                        // A SortedList keyed by application id, so the assemblies come out in key
                        // order.
                        SortedList<string, AssemblyData> lst = ListHelperAssemblies();

                        StringBuilder builder = new StringBuilder();

                        builder.Append("<?xml version=\"1.0\" standalone=\"yes\"?>");

                        builder.Append("<assemblies>");

                        for (int index = 0; index < lst.Count; index++)
                        {
                            // lst.Keys[index] is the application id; its entry's Name is written
                            // as the assembly.
                            builder.Append("<assembly><appID>").Append(lst.Keys[index]).Append("</appID><appAssembly>").Append(lst[lst.Keys[index]].Name).Append("</appAssembly></assembly>");
                        }

                        builder.Append("</assemblies>");

                        request.Response.AddHeader("content-type", "text/xml");
                        request.Response.SendText(builder.ToString());
                    }
                    else if (task.Equals("listcontexts", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        // XML is written straight into the response stream instead of being built
                        // in memory; the writer is closed at the end to flush it.
                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        // Passing true writes standalone="yes" in the XML declaration, matching
                        // the declarations built by hand in the list actions above.
                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("contexts");

                        if (m_AdminAccess != null)
                        {
                            Campaign[] campaigns = m_AdminAccess.Campaigns;

                            foreach (Campaign camp in campaigns)
                            {
                                // Inactive campaigns are left out of the list, and inactive
                                // activities are left out below.
                                if (camp.Active)
                                {
                                    writer.WriteStartElement("context");

                                    writer.WriteAttributeString("id", camp.Id);
                                    writer.WriteElementString("description", camp.Description);

                                    if (camp.ExternalData != null)
                                    {
                                        // The campaign's external data is copied as raw XML into
                                        // the context element, so it must already be well-formed.
                                        writer.WriteRaw(camp.ExternalData.OuterXml);
                                    }

                                    // Inbound activities are listed before outbound ones; only
                                    // their order in the reply depends on this.
                                    List<IActivity> activities = new List<IActivity>();

                                    foreach (IActivity listedActivity in camp.InboundActivities)
                                        activities.Add(listedActivity);

                                    foreach (IActivity listedActivity in camp.OutboundActivities)
                                        activities.Add(listedActivity);


                                    foreach (IActivity listedActivity in activities)
                                    {
                                        if (listedActivity.Active)
                                        {
                                            writer.WriteStartElement("activity");

                                            // The type attribute holds the runtime class name of
                                            // the activity object, which tells activity kinds
                                            // apart.
                                            writer.WriteAttributeString("type", listedActivity.GetType().Name);
                                            writer.WriteAttributeString("mediatype", listedActivity.MediaType.ToString());
                                            writer.WriteAttributeString("id", listedActivity.Id);
                                            writer.WriteElementString("description", listedActivity.Description);

                                            writer.WriteEndElement();
                                        }
                                    }

                                    writer.WriteEndElement();
                                }
                            }
                        }

                        writer.WriteEndElement(); // contexts

                        writer.WriteEndDocument();
                        writer.Close();
                    }
                    else if (task.Equals("getcontext", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("contexts");

                        // Unlike listcontexts, the resolved campaign is written whether or not it
                        // is active; without one the reply is an empty contexts element.
                        if (campaign != null)
                        {
                            Campaign camp = campaign;

                            writer.WriteStartElement("context");

                            writer.WriteAttributeString("id", camp.Id);
                            writer.WriteElementString("description", camp.Description);

                            if (camp.ExternalData != null)
                            {
                                writer.WriteRaw(camp.ExternalData.OuterXml);
                            }

                            List<IActivity> activities = new List<IActivity>();

                            foreach (IActivity listedActivity in camp.InboundActivities)
                                activities.Add(listedActivity);

                            foreach (IActivity listedActivity in camp.OutboundActivities)
                                activities.Add(listedActivity);


                            foreach (IActivity listedActivity in activities)
                            {
                                if (listedActivity.Active)
                                {
                                    writer.WriteStartElement("activity");

                                    writer.WriteAttributeString("type", listedActivity.GetType().Name);
                                    writer.WriteAttributeString("mediatype", listedActivity.MediaType.ToString());
                                    writer.WriteAttributeString("id", listedActivity.Id);
                                    writer.WriteElementString("description", listedActivity.Description);

                                    writer.WriteEndElement();
                                }
                            }

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement(); // contexts

                        writer.WriteEndDocument();
                        writer.Close();
                    }
                    else if (task.Equals("getcontextinternal", StringComparison.OrdinalIgnoreCase))
                    {
                        // Authorization is required here because this reply carries the campaign's
                        // connection string and field configuration.
                        if (!IsAuthorized(request))
                            return;

                        request.Response.AddHeader("content-type", "text/xml");

                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("contextinternal");

                        if (campaign != null)
                        {
                            Campaign camp = campaign;

                            // Here the id goes on the root element itself, since only one campaign
                            // is ever described.
                            writer.WriteAttributeString("context", camp.Id);
                            writer.WriteElementString("description", camp.Description);

                            // GetConnectionString is only called when connection properties exist;
                            // otherwise the element is left out.
                            if (camp.ConnectionProperties != null)
                                writer.WriteElementString("connection", camp.ConnectionProperties.GetConnectionString());

                            if (camp.FieldsConfig != null)
                                writer.WriteRaw(camp.FieldsConfig.OuterXml);

                            if (camp.ExternalData != null)
                                writer.WriteRaw(camp.ExternalData.OuterXml);
                        }

                        writer.WriteEndElement(); // contextinternal

                        writer.WriteEndDocument();
                        writer.Close();
                    }
                    else if (task.Equals("listcontextfields", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("contextfields");

                        if (campaign != null)
                        {
                            writer.WriteAttributeString("context", campaign.Id);

                            if (campaign.FieldsConfig != null)
                            {
                                writer.WriteStartElement("FieldsConfig");

                                // The root attributes of the stored field configuration are copied
                                // onto the new FieldsConfig element, so the reply keeps them while
                                // its children are rebuilt.
                                foreach(XmlAttribute attr in campaign.FieldsConfig.DocumentElement.Attributes)
                                    writer.WriteAttributeString(attr.Name, attr.Value);

                                // Only FieldConfig elements directly under the FieldsConfig root
                                // are copied; other children of that root are left out.
                                foreach (XmlNode fieldConfig in campaign.FieldsConfig.SelectNodes("/FieldsConfig/FieldConfig"))
                                {
                                    writer.WriteRaw(fieldConfig.OuterXml);
                                }

                                // A campaign with a non-blank appointments context and at least
                                // one area gets an extra, synthetic "_AppointmentAreaId" field,
                                // with the same new and original name.
                                if (campaign.AppointmentsContext != null && !String.IsNullOrEmpty(campaign.AppointmentsContext.Trim())
                                    && campaign.AppointmentsContextValue.Areas.Count > 0)
                                {
                                    writer.WriteStartElement("FieldConfig");
                                    writer.WriteElementString("NewFieldName", "_AppointmentAreaId");
                                    writer.WriteElementString("OriginalFieldName", "_AppointmentAreaId");
                                    writer.WriteEndElement();
                                }

                                writer.WriteEndElement(); // FieldsConfig
                            }
                        }

                        writer.WriteEndElement(); // contextfields

                        writer.WriteEndDocument();
                        writer.Close();
                    }
                    else if (task.Equals("getcontextdata", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("contextdata");

                        if (campaign != null)
                        {
                            writer.WriteAttributeString("context", campaign.Id);

                            // The record id is resolved in this order: the "id" key, then the
                            // contact's list id, then the "xapp"/"xkey" mapping, then the first
                            // "__" field lookup. Example: a contact storing L1 and id=L2 reads
                            // record L2.
                            string internalId = listId;

                            if (parameters.ContainsKey("id"))
                            {
                                internalId = parameters["id"];
                            }
                            else if (String.IsNullOrEmpty(internalId))
                            {
                                if (parameters.ContainsKey("xapp"))
                                {
                                    internalId = GetInternalIdentity(parameters["xapp"], parameters["xkey"]);
                                }
                                else
                                {
                                    foreach (string key in parameters.Keys)
                                    {
                                        if (key.StartsWith("__"))
                                        {
                                            internalId = GetInternalIdentityDirect(campaign, key.Substring(2), parameters[key]);
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(internalId))
                            {
                                // bool.Parse throws on anything other than true or false, which
                                // ends the request as a 404; a missing key means false.
                                bool systemData = parameters.ContainsKey("systemdata") ? bool.Parse(parameters["systemdata"]) : false;

                                // The internalId attribute is only written when a record id was
                                // found, so clients can tell a missing record from an empty one.
                                writer.WriteAttributeString("internalId", internalId);

                                ReadCampaignData(campaign, internalId, systemData, writer);

                                if (parameters.ContainsKey("history"))
                                {
                                    int maxEntries;

                                    // Only a positive whole number turns history on: "history=5"
                                    // appends up to 5 entries, while "history=0" or "history=abc"
                                    // adds nothing and does not fail.
                                    if (int.TryParse(parameters["history"], out maxEntries) && maxEntries > 0)
                                    {
                                        ReadContactHistory(campaign, internalId, maxEntries, writer);
                                    }
                                }
                            }
                        }

                        writer.WriteEndElement(); // contextdata

                        writer.WriteEndDocument();
                        writer.Close();
                    }
                    else if (task.Equals("getcompletedata", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        // With "xapp", the document from GetCompleteData is written as a whole,
                        // including its own root; no contextdata wrapper is added.
                        if (parameters.ContainsKey("xapp"))
                        {
                            XmlDocument doc = GetCompleteData(parameterContext, parameterActivity, parameterContact, parameters["xapp"], parameters["xkey"]);

                            doc.WriteContentTo(writer);
                        }
                        else
                        {
                            writer.WriteStartDocument(true);

                            writer.WriteStartElement("contextdata");

                            if (campaign != null)
                            {
                                writer.WriteAttributeString("context", campaign.Id);

                                // Without "xapp", the record id comes from the "id" key, then the
                                // contact's list id, then the first "__" field lookup, and the
                                // reply matches getcontextdata.
                                string internalId = listId;

                                if (parameters.ContainsKey("id"))
                                {
                                    internalId = parameters["id"];
                                }
                                else if (String.IsNullOrEmpty(internalId))
                                {
                                    if (parameters.ContainsKey("xapp"))
                                    {
                                        XmlDocument doc = GetCompleteData(parameterContext, parameterActivity, parameterContact, parameters["xapp"], parameters["xkey"]);
                                    }
                                    else
                                    {
                                        foreach (string key in parameters.Keys)
                                        {
                                            if (key.StartsWith("__"))
                                            {
                                                internalId = GetInternalIdentityDirect(campaign, key.Substring(2), parameters[key]);
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (!string.IsNullOrEmpty(internalId))
                                {
                                    writer.WriteAttributeString("internalId", internalId);

                                    bool systemData = parameters.ContainsKey("systemdata") ? bool.Parse(parameters["systemdata"]) : false;

                                    ReadCampaignData(campaign, internalId, systemData, writer);

                                    if (parameters.ContainsKey("history"))
                                    {
                                        int maxEntries;

                                        if (int.TryParse(parameters["history"], out maxEntries) && maxEntries > 0)
                                        {
                                            ReadContactHistory(campaign, internalId, maxEntries, writer);
                                        }
                                    }
                                }
                            }

                            writer.WriteEndElement(); // contextdata

                            writer.WriteEndDocument();
                        }

                        // Closing here covers both branches, flushing whatever was written to the
                        // response.
                        writer.Close();
                    }
                    else if (task.Equals("getexternaldata", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        // Requests without "xapp" get only the content-type header from this
                        // action.
                        if (parameters.ContainsKey("xapp"))
                        {
                            request.Response.SendText(GetExternalData(parameters["xapp"], parameters["xkey"]));
                        }
                    }
                    else if (task.Equals("createexternaldata", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parameters.ContainsKey("xapp"))
                        {
                            request.Response.AddHeader("content-type", "text/plain");

                            XmlDocument doc = new XmlDocument();

                            // The raw request body is parsed as XML; a body that is not
                            // well-formed makes Load throw, ending the request as a 404 with the
                            // parser's message.
                            using (MemoryStream xmlStream = new MemoryStream(((IHttpPacket)request).RawData))
                            {
                                doc.Load(xmlStream);
                            }

                            // An empty identity from the create call counts as failure and is
                            // answered with 400.
                            string identity = CreateExternalData(parameters["xapp"], doc);

                            if (!string.IsNullOrEmpty(identity))
                            {
                                request.Response.AddHeader("content-type", "text/xml");

                                XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                                // The new external record is mapped to an internal identity before
                                // the complete data is read, so the read can follow that mapping.
                                AddInternalIdentity(parameters["xapp"], identity);

                                // The reply is the stored data re-read after the create, not an
                                // echo of the posted body.
                                doc = GetCompleteData(parameterContext, parameterActivity, parameterContact, parameters["xapp"], identity);

                                doc.WriteContentTo(writer);

                                writer.Close();
                            }
                            else
                            {
                                request.Reject(400);
                            }
                        }
                    }
                    else if (task.Equals("updateexternaldata", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parameters.ContainsKey("xapp"))
                        {
                            request.Response.AddHeader("content-type", "text/plain");

                            XmlDocument doc = new XmlDocument();

                            using (MemoryStream xmlStream = new MemoryStream(((IHttpPacket)request).RawData))
                            {
                                doc.Load(xmlStream);
                            }

                            string identity;

                            // The record to update is named by "xkey" when given, otherwise by the
                            // ElementID attribute on the posted document's root; a root without
                            // that attribute throws and ends as a 404.
                            if (parameters.ContainsKey("xkey"))
                            {
                                identity = parameters["xkey"];
                            }
                            else
                            {
                                identity = doc.DocumentElement.Attributes[ElementDataNodeName.ElementID].Value;
                            }

                            if (!string.IsNullOrEmpty(identity))
                            {
                                // The update is written before the data is read back, so the reply
                                // shows the stored result.
                                UpdateExternalData(parameters["xapp"], identity, doc);

                                request.Response.AddHeader("content-type", "text/xml");

                                XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                                doc = GetCompleteData(parameterContext, parameterActivity, parameterContact, parameters["xapp"], identity);

                                doc.WriteContentTo(writer);

                                writer.Close();
                            }
                            else
                            {
                                request.Reject(400);
                            }
                        }
                    }
                    else if (task.Equals("listmatchingdata", StringComparison.OrdinalIgnoreCase))
                    {
                        List<string> names = new List<string>();
                        List<string> values = new List<string>();

                        // Each "__" key becomes a match condition, e.g. "__city=Rome" adds field
                        // "city" with value "Rome"; the names and values lists stay aligned by
                        // index.
                        foreach (string key in parameters.Keys)
                        {
                            if (key.StartsWith("__"))
                            {
                                names.Add(key.Substring(2));
                                // The value was already unescaped once while parsing the query,
                                // and UrlDecode decodes it again, also turning '+' into a space:
                                // "%2541" becomes "%41" at parse time and "A" here.
                                values.Add(HttpUtility.UrlDecode(parameters[key]));
                            }
                        }

                        if (parameters.ContainsKey("xapp"))
                        {
                            XmlDocument doc = ListMatchingData(parameterContext, parameterActivity, parameterContact, parameters["xapp"], names.ToArray(), values.ToArray());

                            // With fmt=uri the rows are written as comma-separated text instead of
                            // XML.
                            if (parameters.ContainsKey("fmt") && parameters["fmt"].Equals("uri", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Response.AddHeader("content-type", "text/plain");

                                using (StreamWriter writer = new StreamWriter(request.Response.GetResponseStream(), Encoding.UTF8))
                                {
                                    int index = 0;

                                    // index counts element rows only, so the header line is
                                    // written once, before the first real row.
                                    foreach (XmlNode rowNode in doc.DocumentElement.ChildNodes)
                                    {
                                        if (rowNode.NodeType == XmlNodeType.Element)
                                        {
                                            int pos = 0;

                                            if (index++ == 0)
                                            {
                                                int items = 0;

                                                // The header takes the child element names of the
                                                // first row; items counts written names so a comma
                                                // comes before every name but the first.
                                                foreach (XmlNode colNode in rowNode.ChildNodes)
                                                {
                                                    if (colNode.NodeType == XmlNodeType.Element)
                                                    {
                                                        if (items++ != 0)
                                                            writer.Write(",");

                                                        // JScript's escape percent-encodes commas and other
                                                        // special characters, so names and values cannot
                                                        // break the comma-separated layout.
                                                        writer.Write(GlobalObject.escape(colNode.Name));
                                                    }
                                                }

                                                writer.WriteLine();
                                            }

                                            // Each row becomes one line of its children's texts,
                                            // joined by commas; pos plays the same role as items
                                            // in the header.
                                            foreach (XmlNode colNode in rowNode.ChildNodes)
                                            {
                                                if (rowNode.NodeType == XmlNodeType.Element)
                                                {
                                                    if (pos++ != 0)
                                                        writer.Write(",");

                                                    writer.Write(GlobalObject.escape(colNode.InnerText));
                                                }
                                            }

                                            writer.WriteLine();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                request.Response.AddHeader("content-type", "text/xml");

                                using (XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8))
                                {
                                    doc.WriteContentTo(writer);
                                }
                            }
                        }
                        else
                        {
                            // Without "xapp" the search runs against the campaign's own records;
                            // with no campaign the writer is disposed after writing nothing.
                            request.Response.AddHeader("content-type", "text/xml");

                            using (XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8))
                            {
                                if (campaign != null)
                                {
                                    // "returnfields" is passed through as given or null;
                                    // "maxcount" goes through int.Parse, so a non-number throws
                                    // and ends as a 404, and a missing key gives -1.
                                    ListCampaignData(campaign, names.ToArray(), values.ToArray(),
                                        parameters.ContainsKey("returnfields") ? parameters["returnfields"] : null,
                                        parameters.ContainsKey("maxcount") ? int.Parse(parameters["maxcount"]) : -1,
                                        writer);
                                }
                            }
                        }
                    }
                    else if (task.Equals("getqualifications", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("qualifications");

                        // Both a campaign and an activity must be resolved; otherwise the reply is
                        // an empty qualifications element.
                        if (campaign != null && activity != null)
                        {
                            writer.WriteAttributeString("context", campaign.Id);
                            writer.WriteAttributeString("activity", activity.Id);

                            // The two empty strings are passed for the remaining parameters of
                            // GetQualifications.
                            GetQualifications(activity, "", "", writer);
                        }

                        writer.WriteEndElement(); // qualifications

                        writer.WriteEndDocument();
                        writer.Close();
                    }
                    else if (task.Equals("updatecontextdata", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("contextdata");

                        if (campaign != null)
                        {
                            writer.WriteAttributeString("context", campaign.Id);

                            // The record id is found the same way as in getcontextdata; without
                            // one, nothing is updated and only the context attribute is written.
                            string internalId = listId;

                            if (parameters.ContainsKey("id"))
                            {
                                internalId = parameters["id"];
                            }
                            else if (String.IsNullOrEmpty(internalId))
                            {
                                if (parameters.ContainsKey("xapp"))
                                {
                                    internalId = GetInternalIdentity(parameters["xapp"], parameters["xkey"]);
                                }
                                else
                                {
                                    foreach (string key in parameters.Keys)
                                    {
                                        if (key.StartsWith("__"))
                                        {
                                            internalId = GetInternalIdentityDirect(campaign, key.Substring(2), parameters[key]);
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(internalId))
                            {
                                writer.WriteAttributeString("internalId", internalId);

                                XmlDocument doc = new XmlDocument();
                                
                                // A missing or malformed body is ignored, leaving an empty
                                // document that is still passed to UpdateCampaignData.
                                try
                                {
                                    using (MemoryStream xmlStream = new MemoryStream(((IHttpPacket)request).RawData))
                                    {
                                        doc.Load(xmlStream);
                                    }
                                }
                                catch
                                {
                                }

                               bool systemData = parameters.ContainsKey("systemdata") ? bool.Parse(parameters["systemdata"]) : false;

                                // The update comes before the read so the reply reflects the
                                // stored change.
                                UpdateCampaignData(campaign, internalId, doc);

                                ReadCampaignData(campaign, internalId, systemData, writer);

                                if (parameters.ContainsKey("history"))
                                {
                                    int maxEntries;

                                    if (int.TryParse(parameters["history"], out maxEntries) && maxEntries > 0)
                                    {
                                        ReadContactHistory(campaign, internalId, maxEntries, writer);
                                    }
                                }
                            }
                        }

                        writer.WriteEndElement(); // contextdata

                        writer.WriteEndDocument();
                        writer.Close();
                    }
                    else if (task.Equals("createcontextdata", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Response.AddHeader("content-type", "text/xml");

                        XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);

                        writer.WriteStartDocument(true);

                        writer.WriteStartElement("contextdata");

                        if (campaign != null)
                        {
                            writer.WriteAttributeString("context", campaign.Id);

                            string internalId = listId;

                            if (parameters.ContainsKey("id"))
                            {
                                internalId = parameters["id"];
                            }
                            else if (String.IsNullOrEmpty(internalId))
                            {
                                if (parameters.ContainsKey("xapp"))
                                {
                                    internalId = GetInternalIdentity(parameters["xapp"], parameters["xkey"]);
                                }
                                else
                                {
                                    foreach (string key in parameters.Keys)
                                    {
                                        if (key.StartsWith("__"))
                                        {
                                            internalId = GetInternalIdentityDirect(campaign, key.Substring(2), parameters[key]);
                                            break;
                                        }
                                    }
                                }
                            }

                            // When no record id could be found, a new one is made from a GUID in
                            // "N" format, 32 hex digits without hyphens.
                            if(string.IsNullOrEmpty(internalId))
                                internalId = Guid.NewGuid().ToString("N");

                            // The new id is stored on the contact only when a contact is given;
                            // then "dispatch=false" can turn that off.
                            bool dispatch = !string.IsNullOrEmpty(parameterContact);

                            if (dispatch && parameters.ContainsKey("dispatch"))
                                dispatch = bool.Parse(parameters["dispatch"]);

                            writer.WriteAttributeString("internalId", internalId);

                            XmlDocument doc = new XmlDocument();

                            try
                            {
                                // LoadXml parses the body as UTF-8 text, and Trim removes
                                // surrounding whitespace, since leading whitespace before the XML
                                // declaration makes parsing fail. An empty or malformed body
                                // leaves an empty document.
                                doc.LoadXml(Encoding.UTF8.GetString(((IHttpPacket)request).RawData).Trim());
                            }
                            catch
                            {
                            }

                            // The record is created under the resolved id, passed with the field
                            // name "Internal__Id__", together with the posted field values.
                            CreateCampaignData(campaign, activity, parameterContact, "Internal__Id__", internalId, doc);

                            if (dispatch)
                            {
                                // Storing the id as the contact's "@@ContactListId" is what lets
                                // later requests for this contact find the record through the
                                // lookup near the top.
                                m_Dispatcher.SetItemData(DispatcherItemTypes.QueueItem, parameterContact, "@@ContactListId", internalId);
                            }

                            bool systemData = parameters.ContainsKey("systemdata") ? bool.Parse(parameters["systemdata"]) : false;

                            ReadCampaignData(campaign, internalId, systemData, writer);

                            if (parameters.ContainsKey("history"))
                            {
                                int maxEntries;

                                if (int.TryParse(parameters["history"], out maxEntries) && maxEntries > 0)
                                {
                                    ReadContactHistory(campaign, internalId, maxEntries, writer);
                                }
                            }
                        }

                        writer.WriteEndElement(); // contextdata

                        writer.WriteEndDocument();
                        writer.Close();
                    }
                    else if (task.Equals("setinternalid", StringComparison.OrdinalIgnoreCase))
                    {
                        // A campaign, a contact and an "id" key are all required; if any is
                        // missing the reply is 404.
                        if (campaign != null && !String.IsNullOrEmpty(parameterContact) 
                            && parameters.ContainsKey("id"))
                        {
                            bool acceptUndefined;

                            // The literal id "undefined" (any case) gets 400 unless the
                            // "acceptUndefinedInternalId" setting parses as true; a missing or
                            // unparsable setting counts as false.
                            if (parameters["id"].Equals("undefined", StringComparison.OrdinalIgnoreCase)
                                && !(bool.TryParse(m_Settings["acceptUndefinedInternalId"], out acceptUndefined) && acceptUndefined))
                            {
                                request.Reject(400);
                            }
                            else
                            {
                                // Unlike createcontextdata, dispatch starts true here because a
                                // contact is already required above.
                                bool dispatch = true;

                                if (parameters.ContainsKey("dispatch"))
                                    dispatch = bool.Parse(parameters["dispatch"]);

                                if (dispatch)
                                {
                                    m_Dispatcher.SetItemData(DispatcherItemTypes.QueueItem, parameterContact, "@@ContactListId", parameters["id"]);
                                }

                                // Reject is also how a plain success status is sent: 200 with no
                                // body.
                                request.Reject(200);
                            }
                        }
                        else
                        {
                            request.Reject(404);
                        }
                    }

                    else request.Reject(404, task);
                }
                catch (Exception ex)
                {
                    // Missing keys, bad boolean or number values and malformed XML all end here as
                    // 404 with the exception message. Parsing and the path-based branch above run
                    // outside this try, so their exceptions are not caught here.
                    request.Reject(404, ex.Message);
                }
            }
		}

		#endregion
	}
}
