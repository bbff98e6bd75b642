/*
 * Turns dispatcher events about voice contacts into updates of the agent's contact list and the
 * browser session. The OnPreview and OnAlerting handlers call IdentifyContactEvent, which uses
 * IdentifyGenericEvent to find the agent's session and state machine, then finds or creates the
 * ContactInfo while holding a lock on the state object. ReadContactData reads the contact's
 * dispatcher data and resolves the script from the contact's activity or from the manual-call
 * settings. It copies changed fields into ContactInfo and sends them to the session as one escaped
 * key/value event. UpdateContactSystemData writes handling details for list contacts back to the
 * campaign's system table.
 */
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.CommandServer;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using Belnolia.Applications.AgentExtensions;
using Belnolia.Client;
using Belnolia.Utils;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using System.Xml;

namespace Belnolia.Applications
{
    public partial class ClientApp : ClientBaseApplication, AgentExtensions.IAgentExtensionRegistrar
    {
        /// <summary>
        /// Indexes values 0 through 16, so the array returned for ContactDataKeys must hold at
        /// least 17 entries in that key order. A dispatcher value that is null never clears a field
        /// that ContactInfo already holds. When sessionToNotify is null, contactInfo is still
        /// updated but no event is built. OnAlerting sets ShowAlertingDialog and AutoAnswerDelay
        /// before calling this, so those two values can go out in the same event.
        /// </summary>
        private void ReadContactData(AgentStateMachine state, ContactInfo contactInfo, IHttpSession sessionToNotify)
        {
            // A null result means the dispatcher has no data for this contact, and the method then
            // changes nothing.
            object[] values = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactInfo.Id, ContactDataKeys);

            if (values != null)
            {
                string valueOrigin = values[0] as string; // ANI
                string valueDestination = values[1] as string; // DNIS LIKE NAME OF THE QUEUES (WHATEVER THE CONTACT CAME FROM)
                string valueUUI = values[2] as string;
                string valueSystemData1 = values[3] as string;
                string valueQueueId = values[4] as string;
                string valueDirection = values[5] as string;
                string valueCustomerId = values[6] as string;
                string valueContentLinkId = values[7] as string;
                string valueContactListId = values[8] as string;
                // Content type stays 0 when the entry is missing, is not a string (the "as" cast
                // gives null) or is not numeric, because TryParse writes 0 to its out argument
                // when it fails.
                int valueContentType = 0;
                if (values[9] != null)
                    int.TryParse(values[9] as string, out valueContentType);
                string valueCustomerDescription = values[10] as string;
                string valueContactType = values[11] as string;
                string valueSystemData2 = values[12] as string;
                string valueSystemData3 = values[13] as string; // LANGUAGE
                string valueContentHandlerName = values[14] as string;
                string valueScriptParams = values[15] as string;
                // The cast unboxes only a boxed int. A null entry or any other type throws, the
                // exception is swallowed, and the timeout stays 0. That 0 is still written to the
                // contact further down.
                int nConnectTimeout = 0;
                try
                {
                    nConnectTimeout = ((int)values[16]);
                }
                catch
                {
                }

                // The activity branch and the no-activity branch each assign description, so it is
                // always set before the comparisons below.
                string description;
                // An empty string rather than null, so a contact with no activity ends up with an
                // empty CampaignId and never keeps an older one.
                string campaignId = string.Empty;
                string script = null;

                // ManualQualification Always
                //if contact is a campaigncontact the qualification is given by the campaign configuration
                //else by default true

                if (!string.IsNullOrEmpty(valueSystemData2)) // if system data 2 is not null, it contains the valid destination
                    valueDestination = valueSystemData2;

                // Stays null when there is no session to notify, which is why every Append below
                // is guarded.
                StringBuilder eventData = null;

                // A null origin becomes empty, so the later "valueOrigin != null" guard always
                // passes and Origin is overwritten whenever it differs.
                if (valueOrigin == null)
                {
                    valueOrigin = string.Empty;
                }
                else if (valueOrigin.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips a SIP URI down to its user part. For example
                    // "sip:1234@host;user=phone" becomes "1234@host;user=phone" here, then the
                    // first '@' at index 4 cuts it to "1234".
                    valueOrigin = valueOrigin.Substring(4);
                    // Finds whichever of ';' or '@' comes first, so parameters written before the
                    // host are dropped as well.
                    int pos = valueOrigin.IndexOfAny(new char[] { ';', '@' });
                    if (pos >= 0)
                        valueOrigin = valueOrigin.Substring(0, pos);
                }

                // The destination may already have been replaced by system data 2 above, so this
                // normalisation applies to that value too.
                if (valueDestination == null)
                {
                    valueDestination = string.Empty;
                }
                else if (valueDestination.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                {
                    valueDestination = valueDestination.Substring(4);
                    int pos = valueDestination.IndexOfAny(new char[] { ';', '@' });
                    if (pos >= 0)
                        valueDestination = valueDestination.Substring(0, pos);
                }

                IActivity activity;

                // An empty activity id is kept instead of null, so ActivityId is later overwritten
                // with an empty string when the contact has no activity.
                if (valueSystemData1 == null)
                {
                    valueSystemData1 = string.Empty;
                    activity = null;
                }
                else
                    activity = m_AdminAccess.GetActivity(valueSystemData1);

                // Script parameters are resolved from configuration only when the contact itself
                // carries none. Parameters supplied with the contact are passed on unchanged.
                if (activity != null)
                {
                    script = activity.Script;
                    if (string.IsNullOrEmpty(valueScriptParams))
                    {
                        // In this mode the parameters are merged into the script itself.
                        // ScriptParams is split on '|'. Each "name;value" part becomes that
                        // preprocessor's resource with "{13}" replaced by the unescaped value. A
                        // part without exactly one ';' is unescaped and added as it stands. The
                        // results are joined with '|' and put in place of the script's "{13}".
                        if (activity.PredefinedScript != null && activity.PredefinedScript.EditorParams == "ScriptParamsEvalRequired")
                        {
                            List<string> scriptParams = new List<string>();
                            if (activity.ScriptParams != null)
                            {
                                string[] parts = activity.ScriptParams.Split('|');
                                foreach (string part in parts)
                                {
                                    // Split gives exactly two entries only when the part has a
                                    // single ';'. A part with two or more semicolons falls to the
                                    // else branch and is added whole.
                                    string[] kvp = part.Split(';');
                                    if (kvp.Length == 2)
                                    {
                                        // A pair naming an unknown preprocessor is dropped without
                                        // any log entry.
                                        Preprocessor preprocessor = this.m_AdminAccess.GetPreprocessor(kvp[0]);
                                        if (preprocessor != null)
                                        {
                                            // Example: with a preprocessor resource "r|{13}" and
                                            // the part "p1;a%20b", this adds "r|a b". An empty
                                            // value instead removes the "|{13}" suffix and gives
                                            // "r".
                                            if (!string.IsNullOrEmpty(kvp[1]))
                                                scriptParams.Add(preprocessor.Resource.Replace("{13}", System.Uri.UnescapeDataString(kvp[1])));
                                            else
                                                scriptParams.Add(preprocessor.Resource.Replace("|{13}", string.Empty));
                                        }
                                    }
                                    else
                                    {
                                        // Empty parts, such as those produced by a trailing '|',
                                        // are skipped.
                                        if (!string.IsNullOrEmpty(part))
                                            scriptParams.Add(System.Uri.UnescapeDataString(part));
                                    }
                                }
                            }
                            // Cleared because the parameters now live inside the script. A null
                            // value leaves ContactInfo.ScriptParams unchanged further down.
                            valueScriptParams = null;
                            // With nothing collected, the "|{13}" placeholder and its separator
                            // are removed from the script rather than left in it.
                            if (scriptParams.Count > 0)
                                script = script.Replace("{13}", string.Join("|", scriptParams));
                            else
                                script = script.Replace("|{13}", string.Empty);
                        }
                        else
                        {
                            // Without the eval mode, the raw activity parameters are sent to the
                            // client separately from the script.
                            valueScriptParams = activity.ScriptParams;
                        }
                    }
                }
                else
                {
                    // MANUTEL CALL SCRIPT/PARAMS/PREDEFINEDSCRIPT ARE THE VALUES OF THE ADMIN SECTION
                    // THESE CAN BE MODIFIED
                    script = m_AdminAccess.ManualCallsScript;
                    // Follows the same expansion as the activity branch but uses the admin
                    // manual-call settings. Any exception here is only traced, which leaves script
                    // as read from ManualCallsScript and valueScriptParams as received.
                    try
                    {
                        if (string.IsNullOrEmpty(valueScriptParams))
                        {
                            Preprocessor predefinedManualCallsScript = m_AdminAccess.ManualCallsPredefindedScript;
                            if (predefinedManualCallsScript != null && predefinedManualCallsScript.EditorParams == "ScriptParamsEvalRequired")
                            {
                                List<string> scriptParams = new List<string>();
                                if (m_AdminAccess.ManualCallsScriptParams != null)
                                {
                                    string[] parts = m_AdminAccess.ManualCallsScriptParams.Split('|');
                                    foreach (string part in parts)
                                    {
                                        string[] kvp = part.Split(';');
                                        if (kvp.Length == 2)
                                        {
                                            Preprocessor preprocessor = this.m_AdminAccess.GetPreprocessor(kvp[0]);
                                            if (preprocessor != null)
                                            {
                                                if (!string.IsNullOrEmpty(kvp[1]))
                                                    scriptParams.Add(preprocessor.Resource.Replace("{13}", System.Uri.UnescapeDataString(kvp[1])));
                                                else
                                                    scriptParams.Add(preprocessor.Resource.Replace("|{13}", string.Empty));
                                            }
                                        }
                                        else
                                        {
                                            if (!string.IsNullOrEmpty(part))
                                                scriptParams.Add(System.Uri.UnescapeDataString(part));
                                        }
                                    }
                                }
                                valueScriptParams = null;
                                if (scriptParams.Count > 0)
                                    script = script.Replace("{13}", string.Join("|", scriptParams));
                                else
                                    script = script.Replace("|{13}", string.Empty);
                            }
                            else
                            {
                                valueScriptParams = m_AdminAccess.ManualCallsScriptParams;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.ToString());
                    }
                }

                if (script != null)
                {
                    if (state.InitialUri != null)
                    {
                        // The cheap "{{" check skips the four Replace calls for scripts that have
                        // no URI placeholders.
                        if (script.IndexOf("{{") >= 0)
                        {
                            script = script.Replace("{{host}}", state.InitialUri.DnsSafeHost)
                                .Replace("{{authority}}", state.InitialUri.Authority)
                                .Replace("{{path}}", state.InitialUri.AbsolutePath)
                                .Replace("{{scheme}}", state.InitialUri.Scheme);
                        }
                    }
                }

                if (activity != null)
                {
                    // Any value in the contextIsCampaign setting, even "false", switches the
                    // context to the campaign description, because only its presence is tested.
                    if (this.Settings["contextIsCampaign"] == null)
                    {
                        description = activity.Description;
                    }
                    else
                    {
                        var campaign = m_AdminAccess.GetCampaign(activity.CampaignId);
                        description = campaign.Description;
                    }
                    campaignId = activity.CampaignId;

                    // Only V2 clients get history and qualification flags from the activity. An
                    // exception leaves both flags as they were.
                    if (state.IsV2)
                    {
                        try
                        {
                            contactInfo.AllowShowHistory = (activity.RecordingPlaybackLevel > 0);
                            // Manual qualification is also disabled when the activity has no
                            // qualification configured.
                            contactInfo.DisableManualQualification = activity.DisableManualQualification > 0 || activity.Qualification == null;
                        }
                        catch { }
                    }

                    if (script != null)
                    {
                        // "{#name}" tokens are replaced with values from the contact's campaign
                        // data. They need a context data accessor and a usable id, and each
                        // failure is logged rather than thrown.
                        if (script.IndexOf("{#") >= 0)
                        {
                            try
                            {
                                XmlDocument xCampaignData = null;
                                if (ContextData != null)
                                {
                                    // A contact with no list id is looked up by customer id with
                                    // the "_" + Telephone field name. A contact with a list id is
                                    // looked up by that id with no field name. An empty, non-null
                                    // list id is logged as an error and not looked up.
                                    if (valueContactListId == null)
                                    {
                                        if (!string.IsNullOrEmpty(valueCustomerId))
                                            xCampaignData = ContextData.GetContextData(m_AdminAccess.GetCampaign(activity.CampaignId), "_" + FieldMeanings.Telephone.ToString(), valueCustomerId);
                                        else
                                            BaseApplication.Monitoring.Log("ContextData accessor cannot resolve script URL without any ID", MonitoringLevel.Error);
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(valueContactListId))
                                            xCampaignData = ContextData.GetContextData(m_AdminAccess.GetCampaign(activity.CampaignId), null, valueContactListId);
                                        else
                                            BaseApplication.Monitoring.Log("ContextData accessor cannot resolve script URL without a valid ID", MonitoringLevel.Error);
                                    }

                                    if (xCampaignData != null)
                                    {
                                        // The lookup must return a contextdata/campaigndata
                                        // element. Anything else is logged, and the script keeps
                                        // its tokens.
                                        if (xCampaignData.SelectSingleNode("contextdata/campaigndata") != null)
                                        {
                                            StringBuilder final = new StringBuilder(250);
                                            int prev = 0;
                                            int pos;
                                            // Worked example: for "a{#Name}b", pos is 1 and "a" is
                                            // copied. prev moves to the '}' at 7, and the element
                                            // "Name" is looked up and its text URL-escaped. prev++
                                            // moves to 8, no further "{#" is found, and "b" is
                                            // appended.
                                            while ((pos = script.IndexOf("{#", prev)) >= 0)
                                            {
                                                final.Append(script.Substring(prev, pos - prev));
                                                prev = script.IndexOf('}', pos);
                                                if (prev < 0)
                                                    break;
                                                // The name between "{#" and '}' is trimmed, so "{#
                                                // Name }" and "{#Name}" refer to the same element.
                                                string elementName = script.Substring(pos + 2, prev - (pos + 2)).Trim();
                                                try
                                                {
                                                    // When the element is missing, node is null and the
                                                    // exception is swallowed, so the token is removed
                                                    // and nothing takes its place.
                                                    XmlNode node = xCampaignData.SelectSingleNode("contextdata/campaigndata/" + elementName);
                                                    final.Append(Uri.EscapeDataString(node.InnerText));
                                                }
                                                catch { }
                                                // Steps past the closing brace so that the next
                                                // search and the final tail start after the token.
                                                prev++;
                                            }
                                            final.Append(script.Substring(prev));
                                            script = final.ToString();
                                        }
                                        else
                                        {
                                            BaseApplication.Monitoring.Log("ContextData accessor got invalid data result", MonitoringLevel.Error);
                                        }
                                    }
                                }
                                else
                                {
                                    BaseApplication.Monitoring.Log("No ContextData accessor available to resolve script URL", MonitoringLevel.Warning);
                                }
                            }
                            catch (Exception x)
                            {
                                BaseApplication.Monitoring.Log(x);
                            }
                        }
                    }
                }
                else
                {
                    // Without an activity, the context shows the other party's number, which is
                    // the origin for direction "O" and otherwise the destination. A null direction
                    // gives the destination.
                    description = string.Equals(valueDirection, "O", StringComparison.OrdinalIgnoreCase) ? valueOrigin : valueDestination;
                    // Contacts without an activity never allow manual qualification.
                    contactInfo.DisableManualQualification = true;
                }

                Queue queue;

                // A known queue id is replaced by the queue's description. An unknown id is sent
                // as the raw id, and a missing one becomes an empty string.
                if (valueQueueId == null)
                {
                    valueQueueId = string.Empty;
                    queue = null;
                }
                else
                    queue = m_AdminAccess.GetQueue(valueQueueId);

                if (queue != null)
                {
                    valueQueueId = queue.Description;
                }

                if (sessionToNotify != null)
                {
                    eventData = new StringBuilder();
                    // Id and Media always lead the event, so the length check at the end is true
                    // whenever a session was given, and an event is sent even when no field
                    // changed.
                    eventData.Append("Id=").Append(contactInfo.Id).Append("&Media=").Append(contactInfo.Media);
                }

                // Every field below follows the same rule: it is copied only when the new value is
                // non-null and differs from the current one, and only then is it appended as
                // "&Key=value", escaped with the JScript escape function.
                if (contactInfo.CustomerId != valueCustomerId && valueCustomerId != null)
                {
                    contactInfo.CustomerId = valueCustomerId;
                    if (eventData != null)
                    {
                        eventData.Append("&Customer=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.CustomerId));
                    }
                }

                if (contactInfo.CustomerDescription != valueCustomerDescription && valueCustomerDescription != null)
                {
                    contactInfo.CustomerDescription = valueCustomerDescription;
                    if (eventData != null)
                    {
                        eventData.Append("&CustomerDescription=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.CustomerDescription));
                    }
                }

                if (contactInfo.ContactType != valueContactType && valueContactType != null)
                {
                    contactInfo.ContactType = valueContactType;
                    if (eventData != null)
                    {
                        // ContactType is appended without escaping, unlike the other text fields.
                        eventData.Append("&ContactType=").Append(contactInfo.ContactType);
                    }
                }

                // Origin and destination were normalised to non-null strings above, so for these
                // two only the inequality decides.
                if (contactInfo.Origin != valueOrigin && valueOrigin != null)
                {
                    contactInfo.Origin = valueOrigin;
                    if (eventData != null)
                    {
                        eventData.Append("&From=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Origin));
                    }
                }

                if (contactInfo.Destination != valueDestination && valueDestination != null)
                {
                    contactInfo.Destination = valueDestination;
                    if (eventData != null)
                    {
                        eventData.Append("&To=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Destination));
                    }
                }

                if (contactInfo.UUI != valueUUI && valueUUI != null)
                {
                    contactInfo.UUI = valueUUI;
                    if (eventData != null)
                    {
                        eventData.Append("&UUI=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.UUI));
                    }
                }

                if (contactInfo.Language != valueSystemData3 && valueSystemData3 != null)
                {
                    contactInfo.Language = valueSystemData3;
                    if (eventData != null)
                    {
                        eventData.Append("&Language=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Language));
                    }
                }

                if (contactInfo.Queue != valueQueueId && valueQueueId != null)
                {
                    contactInfo.Queue = valueQueueId;
                    if (eventData != null)
                    {
                        eventData.Append("&Queue=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Queue));
                    }
                }

                if (contactInfo.Direction != valueDirection && valueDirection != null)
                {
                    contactInfo.Direction = valueDirection;
                    if (eventData != null)
                    {
                        eventData.Append("&Direction=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Direction));
                    }
                }

                if (contactInfo.Context != description && description != null)
                {
                    contactInfo.Context = description;
                    if (eventData != null)
                    {
                        eventData.Append("&Context=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Context));
                    }
                }

                // The campaign is sent as its id followed by ".1". A contact without an activity
                // therefore sends ".1", because campaignId is empty there.
                if (contactInfo.CampaignId != campaignId && campaignId != null)
                {
                    contactInfo.CampaignId = campaignId;
                    if (eventData != null)
                    {
                        eventData.Append("&Campaign=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.CampaignId + "." + "1"));
                    }
                }

                if (contactInfo.ActivityId != valueSystemData1 && valueSystemData1 != null)
                {
                    contactInfo.ActivityId = valueSystemData1;
                    if (eventData != null)
                    {
                        // The activity is likewise sent with ".1" appended to its id.
                        eventData.Append("&Activity=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ActivityId + "." + "1"));
                    }
                }

                if (contactInfo.Script != script && script != null)
                {
                    contactInfo.Script = script;
                    if (eventData != null)
                    {
                        eventData.Append("&Script=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Script));
                    }
                }

                if (contactInfo.ContentLink != valueContentLinkId && valueContentLinkId != null)
                {
                    contactInfo.ContentLink = valueContentLinkId;
                    if (eventData != null)
                    {
                        eventData.Append("&ContentLink=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ContentLink));
                    }
                }

                if (contactInfo.ContentHandler != valueContentHandlerName && valueContentHandlerName != null)
                {
                    contactInfo.ContentHandler = valueContentHandlerName;
                    if (eventData != null)
                    {
                        eventData.Append("&ContentHandler=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ContentHandler));
                    }
                }

                // Not read from the dispatcher. This value is set by the alerting handler and is
                // sent on every call while it is non-null, without any change check.
                if (contactInfo.ShowAlertingDialog != null)
                {
                    if (eventData != null)
                    {
                        eventData.Append("&ShowAlertingDialog=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ShowAlertingDialog.Value.ToString()));
                    }
                }

                // A negative delay means no auto answer and is left out. Any delay of zero or more
                // is sent on every call.
                if (contactInfo.AutoAnswerDelay >= 0)
                {
                    if (eventData != null)
                    {
                        eventData.Append("&AutoAnswerDelay=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.AutoAnswerDelay.ToString()));
                    }
                }

                // Unlike the other fields, there is no "missing" guard here, so a timeout of 0
                // from a failed read overwrites a previous value.
                if (contactInfo.AgentConnectionTimeout != nConnectTimeout)
                {
                    contactInfo.AgentConnectionTimeout = nConnectTimeout;
                    if (eventData != null)
                    {
                        eventData.Append("&AgentConnectionTimeout=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.AgentConnectionTimeout.ToString()));
                    }
                }

                // Uses the ActivityId just updated above, so the flag follows the current
                // activity. An unknown or empty activity gives false.
                bool bIsCallbackNumberReadOnly = false;
                // The activity is looked up again here even when it was resolved above.
                IActivity subActivity = m_AdminAccess.GetActivity(contactInfo.ActivityId);
                if (subActivity != null)
                    bIsCallbackNumberReadOnly = subActivity.IsCallbackNumberReadOnly;

                if (contactInfo.IsCallbackNumberReadOnly != bIsCallbackNumberReadOnly)
                {
                    contactInfo.IsCallbackNumberReadOnly = bIsCallbackNumberReadOnly;
                    if (eventData != null)
                    {
                        eventData.Append("&IsCallbackNumberReadOnly=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.IsCallbackNumberReadOnly.ToString()));
                    }
                }

                if (contactInfo.ContactListId != valueContactListId && valueContactListId != null)
                {
                    contactInfo.ContactListId = valueContactListId;
                    if (eventData != null)
                    {
                        eventData.Append("&ContactListId=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ContactListId));
                    }
                }

                // A content type of 0 counts as absent and never overwrites an existing value.
                if (contactInfo.ContentType != valueContentType && valueContentType != 0)
                {
                    contactInfo.ContentType = valueContentType;
                    if (eventData != null)
                    {
                        eventData.Append("&ContentType=").Append(contactInfo.ContentType);
                    }
                }

                // Null when the parameters were merged into the script, and in that case nothing
                // is sent.
                if (contactInfo.ScriptParams != valueScriptParams && valueScriptParams != null)
                {
                    contactInfo.ScriptParams = valueScriptParams;
                    if (eventData != null)
                    {
                        eventData.Append("&ScriptParams=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ScriptParams));
                    }
                }

                if (eventData != null && eventData.Length > 0)
                {
                    // The whole event is one query-string-like payload that the session queues for
                    // its client.
                    sessionToNotify.AddEvent(new ContactDataEvent(eventData.ToString()));
                }
            }
        }

        /// <summary>
        /// Runs at most once per contact, and only for contacts that came from a contact list. The
        /// SystemDataUpdated flag is set only after the UPDATE succeeds. Any exception, including a
        /// campaign that cannot be found, is logged and leaves the flag false, so a later call
        /// tries again.
        /// </summary>
        private void UpdateContactSystemData(AgentStateMachine state, ContactInfo contactInfo)
        {
            if (!string.IsNullOrEmpty(contactInfo.ContactListId) && !contactInfo.SystemDataUpdated)
            {
                try
                {
                    if ((m_DebugFlags & DebugFlags.SystemDataUpdates) != 0)
                        BaseApplication.Monitoring.Log(string.Format("UpdateContactSystemData: Contact={0} Internal={1}", contactInfo.Id, contactInfo.ContactListId));

                    // The campaign comes from contactInfo.CampaignId, which ReadContactData fills
                    // from the contact's activity.
                    Campaign campaign = m_AdminAccess.GetCampaign(contactInfo.CampaignId);
                    using (SqlConnection connection = campaign.ConnectionProperties.CreateConnection())
                    {
                        connection.MonitorConnection();
                        connection.Open();

                        using (SqlCommand command = connection.CreateCommand())
                        {
                            // The table name is inserted through the format string and every value
                            // is passed as a parameter. State keeps 14 or 15 and is set to 9 in
                            // every other case. The row is matched by the contact's list id.
                            command.CommandText = string.Format("UPDATE [{0}] SET [State]=case when [State]=14 or [State]=15 then [State] else 9 end, LastHandler=@LastHandler,LastHandlerActivity=@LastHandlerActivity,LastContactId=@LastContactId,LastHandlingTime=@LastHandlingTime WHERE Internal__Id__=@Internal__Id__", campaign.SystemTable);
                            command.Parameters.AddWithValue("@LastHandler", state.AgentID);
                            command.Parameters.AddWithValue("@LastHandlerActivity", contactInfo.ActivityId);
                            command.Parameters.AddWithValue("@LastContactId", contactInfo.Id);
                            // Uses local server time for the last handling time.
                            command.Parameters.AddWithValue("@LastHandlingTime", DateTime.Now);
                            command.Parameters.AddWithValue("@Internal__Id__", contactInfo.ContactListId);
                            command.ExecuteNonQuery();
                            contactInfo.SystemDataUpdated = true;
                        }
                    }
                }
                catch (Exception x)
                {
                    BaseApplication.Monitoring.Log(x);
                }
            }
        }

        /// <summary>
        /// Both outputs start as null. An unknown item id leaves both null. A session whose "agent"
        /// entry is not an AgentStateMachine gives a session with a null state.
        /// </summary>
        void IdentifyGenericEvent(string itemId, out IHttpSession session, out AgentStateMachine state)
        {
            session = null;
            state = null;

            // m_IdentifiedSessions is shared across dispatcher callbacks, so the lookup is done
            // under its lock. The state is read after the lock is released.
            lock (m_IdentifiedSessions)
            {
                if (!m_IdentifiedSessions.TryGetValue(itemId, out session))
                    return;
            }

            state = session["agent"] as AgentStateMachine;
        }

        /// <summary>
        /// Finds the contact with this id in the agent's list. When none is found and
        /// createContactType is not a space, it creates one of that type and adds it. Passing ' '
        /// makes this a lookup only. contactInfo is null when the session or state is unknown or
        /// when the state lock is not obtained.
        /// </summary>
        void IdentifyContactEvent(string itemId, object parameters, char createContactType, out IHttpSession session, out AgentStateMachine state, out ContactInfo contactInfo)
        {
            IdentifyGenericEvent(itemId, out session, out state);

            string contactId = "";
            string contactListId = "";

            // The contact id comes from a plain string, from the first element of a string array,
            // or from the first element of an object array as a string.
            if (parameters is string)
            {
                contactId = parameters as string;
            }
            else if (parameters is string[])
            {
                // A string array must hold at least two entries, since the second is read as the
                // list id.
                string[] prms = parameters as string[];
                contactId = prms[0];
                contactListId = prms[1];
            }
            else if (parameters is object[])
            {
                object[] prms = parameters as object[];
                contactId = prms[0] as string;
            }

            contactInfo = null;

            if (state != null)
            {
                if (contactId != null)
                {
                    // Waits at most 5000 ms for the agent state lock. On timeout contactInfo stays
                    // null and the caller behaves as if the contact were unknown.
                    if (Monitor.TryEnter(state, 5000))
                    {
                        try
                        {
                            for (int i = 0; i < state.Contacts.Count; i++)
                            {
                                if (state.Contacts[i].Id == contactId)
                                {
                                    contactInfo = state.Contacts[i];
                                    break;
                                }
                            }

                            if (contactInfo == null && createContactType != ' ')
                            {
                                contactInfo = new ContactInfo(createContactType, contactId);
                                // A new contact takes the agent's number-hiding setting at
                                // creation time.
                                contactInfo.HideNumbers = state.HideNumbers;
                                // The recording flag may come back as the enum itself, as an int,
                                // or as an enum name. A name that Enum.Parse does not know throws,
                                // which passes through the finally that releases the lock.
                                object[] values = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactId, new string[] { "@@RecordingForbidden" });

                                if (values != null && values[0] != null)
                                {
                                    if (values[0] is RecordingAuthorizationMode)
                                        contactInfo.RecordingForbidden = (RecordingAuthorizationMode)values[0];
                                    else if (values[0] is int)
                                        contactInfo.RecordingForbidden = (RecordingAuthorizationMode)(int)values[0];
                                    else if (values[0] is string)
                                        contactInfo.RecordingForbidden = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)values[0]);
                                }

                                // The new contact is added and the client state event generated
                                // while the lock is still held, so other handlers see the contact
                                // and the event together.
                                state.Contacts.Add(contactInfo);
                                GenerateClientStateEvent(session, state);
                            }
                        }
                        finally
                        {
                            Monitor.Exit(state);
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("State locking too long, failed", "ContactEvent");
                    }
                }
            }
        }

        /// <summary>
        /// Handles a preview trigger, where the agent sees an outbound contact before it is
        /// dialled. The contact is created as type 'V' when it is not yet known. Then the voice
        /// buttons are set, and the handler either dials at once, starts a delayed auto dial, or
        /// clears the progress display.
        /// </summary>
        private void OnPreview(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine state;
            ContactInfo contactInfo;

            // The dial target stays null unless this trigger is the contact's first change to
            // state 'P'.
            string autoDialResultContactId = null;
            // -1 means the activity has no auto-dial delay. Other values are milliseconds, because
            // they are divided by 1000 for the display in seconds.
            int autoDialDelay = -1;
            bool autoDialDelayExtendable = false;

            IdentifyContactEvent(itemId, parameters, 'V', out session, out state, out contactInfo);

            if (session != null)
            {
                if (state != null)
                {
                    string voicemailRecordingId = null;
                    string contactLastRecordingId = null;

                    if (contactInfo != null)
                    {
                        ReadContactData(state, contactInfo, session);

                        // Uses the ActivityId that ReadContactData has just refreshed.
                        OutboundActivity activityForAutodial = m_AdminAccess.GetOutboundActivity(contactInfo.ActivityId);
                        if (activityForAutodial != null)
                        {
                            autoDialDelay = activityForAutodial.AutoDialDelay;
                            autoDialDelayExtendable = activityForAutodial.AutoDialDelayExtendable;
                        }

                        // Only the first preview trigger changes the state, sends the state event
                        // and selects the dial target. Repeated triggers for the same contact
                        // therefore do not dial again.
                        if (contactInfo.State != 'P')
                        {
                            contactInfo.State = 'P';
                            session.AddEvent(new ContactStateEvent(contactInfo));

                            if (state.AutoDialPreview || autoDialDelay >= 0)
                                autoDialResultContactId = contactInfo.Destination;
                        }
                        contactInfo.IsPreview = true;
                        // A contact without a list id is in search mode, and search mode blocks
                        // both auto-dial paths below.
                        if (string.IsNullOrEmpty(contactInfo.ContactListId))
                            contactInfo.IsSearchMode = true;

                        // The contact leaves its queue and this agent is recorded as its active
                        // agent before the buttons are updated.
                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, contactInfo.Id, "@@Dequeue", null);
                        SetActiveAgentAndCheckQualifActionState(contactInfo.Id, state.AgentID);

                        // The voicemail and last recording ids decide whether the two listen
                        // buttons are enabled.
                        object[] values = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactInfo.Id, new string[] { "@@Voicemail", "@@LastRecordingFile" });
                        voicemailRecordingId = values[0] as string;
                        contactLastRecordingId = values[1] as string;

                    }

                    // In preview only new call and hangup are usable. The other call controls stay
                    // off until a call exists.
                    EnableAction(session, CommandCodes.VoiceNewCall, true);
                    EnableAction(session, CommandCodes.VoiceHold, false);
                    EnableAction(session, CommandCodes.VoiceRetrieve, false);
                    EnableAction(session, CommandCodes.VoiceTransfer, false);
                    EnableAction(session, CommandCodes.VoiceConference, false);
                    EnableAction(session, CommandCodes.ExternalSpy, false);
                    EnableAction(session, CommandCodes.VoiceForward, false);
                    EnableAction(session, CommandCodes.VoiceHangup, true);
                    EnableAction(session, CommandCodes.VoiceRecord, false, false);
                    // contactInfo may be null here, so it is checked before each read.
                    EnableAction(session, CommandCodes.ForbidRecording, contactInfo != null && RecordingForbiddenAllowed(contactInfo, state), contactInfo != null && contactInfo.RecordingForbidden == RecordingAuthorizationMode.RecordingForbidden);
                    EnableAction(session, CommandCodes.SuspendRecording, contactInfo != null && RecordingSuspendedAllowed(contactInfo, state), contactInfo != null && contactInfo.RecordingForbidden == RecordingAuthorizationMode.SuspendRecording);
                    // Voicemail listening is also enabled when the agent has a recording selected,
                    // even with no contact.
                    EnableAction(session, CommandCodes.VoicemailListen, !String.IsNullOrEmpty(state.SelectedRecording) || !String.IsNullOrEmpty(voicemailRecordingId));
                    EnableAction(session, CommandCodes.LastConversationListen, !String.IsNullOrEmpty(contactLastRecordingId));

                    // History and qualification buttons go only to V2 clients, using the flags
                    // ReadContactData set from the activity.
                    if (state.IsV2 && contactInfo != null)
                    {
                        EnableActionIfChanged(session, CommandCodes.ShowHistory, contactInfo.AllowShowHistory.GetValueOrDefault());
                        EnableActionIfChanged(session, CommandCodes.SetQualification, !contactInfo.DisableManualQualification.GetValueOrDefault());
                    }

                    // While previewing, the agent is marked as not available for further voice
                    // contacts, both locally and in the dispatcher below.
                    SetAvailableVoice(session, state, false);

                    m_Dispatcher.TriggerItem(itemType, itemId, "@@AvailableOutVoice", false.ToString());
                    m_Dispatcher.TriggerItem(itemType, itemId, "@@LockId", null);

                    // Immediate dialling: the Extend control and the progress display are cleared,
                    // and the agent item is asked to call the contact's destination with the
                    // contact id as the first parameter.
                    if (!String.IsNullOrEmpty(autoDialResultContactId) && contactInfo != null && state.AutoDialPreview && !contactInfo.IsSearchMode)
                    {
                        EnableActionIfChanged(session, CommandCodes.Extend, false, false);
                        session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), String.Empty, -1, -1, "sec"));
                        contactInfo.ResetProgressStart();

                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, state.AgentID, "@@DoNewCall", new string[] { contactInfo.Id, autoDialResultContactId, null, null, null });
                    }
                    else if (autoDialDelay >= 0 && contactInfo != null && !contactInfo.IsSearchMode)
                    {

                        EnableActionIfChanged(session, CommandCodes.Extend, autoDialDelayExtendable, (bool?)null);
                        session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), "Auto dial", 0, (int)(autoDialDelay / 1000.0), "sec"));
                        contactInfo.SetProgressStart("Auto dial", (int)(autoDialDelay / 1000.0), "sec", autoDialDelayExtendable);

                        DelayedAutoDial(session, contactInfo, autoDialResultContactId, autoDialDelay);
                    }
                    else
                    {
                        // When no auto dial applies, Extend is disabled and any progress shown
                        // earlier is cleared.
                        EnableActionIfChanged(session, CommandCodes.Extend, false, false);
                        session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), String.Empty, -1, -1, "sec"));

                        if (contactInfo != null)
                            contactInfo.ResetProgressStart();
                    }
                }
            }
        }

        /// <summary>
        /// Handles a ringing contact. The popupOnConnection setting (false when absent or
        /// unparseable) turns off contact creation. showAlertingDialog stays null unless the
        /// setting parses as a boolean. Known contacts get auto-answer values and refreshed data.
        /// An unknown contact with popup on connection gets a temporary offered contact.
        /// </summary>
        private void OnAlerting(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine state;
            ContactInfo contactInfo;
            bool popupOnConnection = false;
            bool? showAlertingDialog = null;

            if (this.Settings["popupOnConnection"] != null)
            {
                if (!bool.TryParse(this.Settings["popupOnConnection"], out popupOnConnection))
                    popupOnConnection = false;
            }

            if (this.Settings["showAlertingDialog"] != null)
            {
                bool bShowAlertingDialog;
                if (bool.TryParse(this.Settings["showAlertingDialog"], out bShowAlertingDialog))
                    showAlertingDialog = bShowAlertingDialog;
            }

            // With popupOnConnection, ' ' makes the lookup find existing contacts only. Otherwise
            // an unknown ringing contact is created as type 'V'.
            IdentifyContactEvent(itemId, parameters, popupOnConnection ? ' ' : 'V', out session, out state, out contactInfo);

            if (session != null)
            {
                if (state != null)
                {
                    bool sendOffered = false;
                    if (contactInfo != null)
                    {
                        Phone activePhone = state.AdminPhone as Phone;
                        // Auto answer with a delay of zero or less answers immediately, so the
                        // dialog is suppressed and the delay is 0. Otherwise the dialog follows
                        // the setting, and AutoAnswerDelay is changed only when the phone auto
                        // answers.
                        if (activePhone != null && activePhone.AutoAnswer && activePhone.AutoAnswerDelay <= 0)
                        {
                            contactInfo.ShowAlertingDialog = false;
                            contactInfo.AutoAnswerDelay = 0;
                        }
                        else
                        {
                            contactInfo.ShowAlertingDialog = showAlertingDialog;
                            if (activePhone != null && activePhone.AutoAnswer)
                            {
                                contactInfo.AutoAnswerDelay = activePhone.AutoAnswerDelay <= 0 ? 0 : activePhone.AutoAnswerDelay;
                            }
                        }

                        // Called after the alerting values are set so that ReadContactData sends
                        // them in the same event.
                        ReadContactData(state, contactInfo, session);
                        if (contactInfo.State != 'A')
                        {
                            // The state event is sent only on the first change to 'A', so repeated
                            // alerting triggers do not repeat it.
                            contactInfo.State = 'A';
                            session.AddEvent(new ContactStateEvent(contactInfo));
                        }

                        contactInfo.RealContact = false;
                        // With popup on connection, the active agent is not recorded at alerting
                        // time.
                        if (!popupOnConnection)
                            SetActiveAgentAndCheckQualifActionState(contactInfo.Id, state.AgentID);
                    }
                    else if (popupOnConnection)
                    {
                        // The SIP call id is taken from the parameters by the same rules as the
                        // contact id in IdentifyContactEvent.
                        string sipCallId = null;

                        if (parameters is string)
                        {
                            sipCallId = parameters as string;
                        }
                        else if (parameters is string[])
                        {
                            string[] prms = parameters as string[];
                            sipCallId = prms[0];
                        }
                        else if (parameters is object[])
                        {
                            object[] prms = parameters as object[];
                            sipCallId = prms[0] as string;
                        }

                        Phone activePhone = state.AdminPhone as Phone;

                        // This contact is built only to be offered to the client. It is never
                        // added to state.Contacts.
                        ContactInfo contactInfoOfflineOut = new ContactInfo('V', sipCallId);
                        if (activePhone != null)
                        {
                            // An auto-answer phone with delay 0 or less gives no dialog and delay
                            // 0. A positive delay uses the dialog setting and that delay. With no
                            // auto answer or no phone, the dialog is forced on and the delay is
                            // -1, so no auto-answer delay is sent.
                            if (activePhone.AutoAnswer)
                            {
                                if (activePhone.AutoAnswerDelay <= 0)
                                {
                                    contactInfoOfflineOut.ShowAlertingDialog = false;
                                    contactInfoOfflineOut.AutoAnswerDelay = 0;
                                }
                                else
                                {
                                    contactInfoOfflineOut.ShowAlertingDialog = showAlertingDialog;
                                    contactInfoOfflineOut.AutoAnswerDelay = activePhone.AutoAnswerDelay;
                                }
                            }
                            else
                            {
                                contactInfoOfflineOut.ShowAlertingDialog = true;
                                contactInfoOfflineOut.AutoAnswerDelay = -1;
                            }
                        }
                        else
                        {
                            contactInfoOfflineOut.ShowAlertingDialog = true;
                            contactInfoOfflineOut.AutoAnswerDelay = -1;
                        }

                        // Hangup is enabled before the offer is sent, and the later hangup step is
                        // skipped for this path, so hangup ends up enabled on every path through
                        // this handler.
                        sendOffered = true;

                        EnableAction(session, CommandCodes.VoiceHangup, true);

                        SendContactOffered(state, contactInfoOfflineOut, session);
                    }

                    // While ringing, the call, listen and transfer controls are disabled whichever
                    // path was taken.
                    EnableAction(session, CommandCodes.VoiceNewCall, false);
                    EnableAction(session, CommandCodes.VoiceHold, false);
                    EnableAction(session, CommandCodes.VoiceRetrieve, false);
                    EnableAction(session, CommandCodes.VoiceTransfer, false);
                    EnableAction(session, CommandCodes.VoiceConference, false);
                    EnableAction(session, CommandCodes.ExternalSpy, false);
                    EnableAction(session, CommandCodes.VoiceForward, false);
                    EnableAction(session, CommandCodes.VoicemailListen, false);
                    EnableAction(session, CommandCodes.LastConversationListen, false);

                    if (!sendOffered)
                        EnableAction(session, CommandCodes.VoiceHangup, true);

                    // Recording controls are set only for agents whose roles do not include every
                    // Supervisor flag.
                    if ((state.Roles & ClientRoles.Supervisor) != ClientRoles.Supervisor)
                    {
                        EnableAction(session, CommandCodes.VoiceRecord, false, false);
                        EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(contactInfo, state), contactInfo != null && contactInfo.RecordingForbidden == RecordingAuthorizationMode.RecordingForbidden);
                        EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(contactInfo, state), contactInfo != null && contactInfo.RecordingForbidden == RecordingAuthorizationMode.SuspendRecording);
                    }

                    // Unlike preview, alerting keeps the agent's voice availability as the state
                    // already records it.
                    SetAvailableVoice(session, state, state.AvailableVoice);
                }
            }
        }
    }
}
