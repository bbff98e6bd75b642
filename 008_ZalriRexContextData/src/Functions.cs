/*
 * Holds agent extension functions that, when invoked, trace their arguments, find a contact's
 * activity and campaign through the dispatcher and admin access, and parse a query-string style
 * "params" argument into sorted settings. One function hands those settings to
 * ProcessRemoteDataRequest. The other asks ListMatchingData for an XML result and writes it
 * straight to the HTTP response, either as XML or as escaped comma-separated lines. Both declare
 * the same two string parameters, "contact" and "params", and report themselves as request
 * processors. They depend on the HttpApplication passed to their internal constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalriRex.Dispatcher;
using System.Diagnostics;
using ZalriRex.Admin;
using IO = System.IO;
using System.Xml;
using Belnolia.Applications.AgentExtensions;

namespace ZalriRex.ContextData
{
    /// <summary>
    /// Shared base that stores the function name and supplies argument tracing. Derived classes
    /// provide the parameter list and the request-processor flag.
    /// </summary>
    internal abstract class BaseExtensionFunction : IExtensionFunction2, IExtensionFunction
    {
        private string m_Name;

        protected BaseExtensionFunction(string name)
        {
            m_Name = name;
        }

        public abstract ExtensionParameter[] Parameters { get; }
        public abstract bool IsRequestProcessor { get; }

        /// <summary>
        /// The overload without a request forwards a null request, so overrides reached this way
        /// get no request object.
        /// </summary>
        public object Invoke(ZalriRex.ApplicationServer.IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            return Invoke(session, null, agentInfo, parameters);
        }
        /// <summary>
        /// Writes one trace line such as "Invoke X contact=c1, params=a=1". Arguments beyond the
        /// declared Parameters are labelled by index, so a third argument appears as "2=...".
        /// Exceptions raised while building the line are traced instead of thrown. The result is
        /// always null.
        /// </summary>
        public virtual object Invoke(ZalriRex.ApplicationServer.IHttpSession session, ZalriRex.ApplicationServer.IHttpRequest request, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                ExtensionParameter[] ext = Parameters;
                sb.Append("Invoke ").Append(Name).Append(" ");
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    // Names are matched to arguments by position, so the order of Parameters must
                    // follow the caller's argument order.
                    if (i < ext.Length) sb.Append(ext[i].Name);
                    else sb.Append(i);
                    sb.Append("=").Append(parameters[i] == null ? "(null)" : parameters[i].ToString());
                }
                Trace.WriteLine(sb.ToString(), "ContextData");
            }
            catch (Exception ex) { Trace.WriteLine(ex.ToString(), "ContextData"); }
            return null;
        }

        public virtual string Name
        {
            get { return m_Name; }
        }
    }

    internal class ContextDataExecute : BaseExtensionFunction
    {
        private HttpApplication m_Application;
        /// <summary>
        /// The private constructor only fixes the name; callers must use the internal constructor
        /// so that m_Application is set.
        /// </summary>
        private ContextDataExecute()
            : base("ContextDataExecute")
        {
        }

        internal ContextDataExecute(HttpApplication application)
            : this()
        {
            m_Application = application;
        }

        public override object Invoke(ZalriRex.ApplicationServer.IHttpSession session, ZalriRex.ApplicationServer.IHttpRequest request, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            base.Invoke(session, request, agentInfo, parameters);
            Campaign campaign = null;
            // Reads the "@@ActivityId" item of the contact whose id is parameters[0]. If the value
            // is not a non-empty string, or the activity is not found, campaign stays null.
            object activityId = m_Application.Dispatcher.GetItemData(DispatcherItemTypes.Contact, parameters[0] as string, "@@ActivityId");
            if (activityId is string && !string.IsNullOrEmpty((string)activityId))
            {
                IActivity activity = m_Application.AdminAccess.GetActivity((string)activityId);
                if (activity != null)
                {
                    campaign = m_Application.AdminAccess.GetCampaign(activity.CampaignId);
                }
            }
            SortedDictionary<string, string> settings = new SortedDictionary<string, string>();
            // Splits params on '&', then each pair on its first '=' only, and unescapes only the
            // value. For example, "a=1&b=x%3Dy&c" gives a="1", b="x=y" and c="". A repeated key
            // makes SortedDictionary.Add throw out of Invoke.
            string[] pairs = ((string)parameters[1]).Split('&');
            foreach (string pair in pairs)
            {
                string[] keyAndValue = pair.Split(new char[] { '=' }, 2);
                settings.Add(keyAndValue[0], keyAndValue.Length > 1 ? Microsoft.JScript.GlobalObject.unescape(keyAndValue[1]) : "");
            }
            // The request goes through unchanged, so whatever ProcessRemoteDataRequest produces is
            // written to this call's response.
            m_Application.ProcessRemoteDataRequest(request, settings, campaign, null, null);
            return null;
        }

        public override ExtensionParameter[] Parameters
        {
            get
            {
                return new ExtensionParameter[] { 
                    new ExtensionParameter(SimpleDataType.DataString, "contact"), 
                    new ExtensionParameter(SimpleDataType.DataString, "params") };
            }
        }

        public override bool IsRequestProcessor
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Returns list-matching data for a contact, steered by the "xapp", "fmt" and "__"-prefixed
    /// settings.
    /// </summary>
    internal class ContextDataListMatching : BaseExtensionFunction
    {
        private HttpApplication m_Application;
        private ContextDataListMatching()
            : base("ContextDataListMatching")
        {
        }

        internal ContextDataListMatching(HttpApplication application)
            : this()
        {
            m_Application = application;
        }

        public override object Invoke(ZalriRex.ApplicationServer.IHttpSession session, ZalriRex.ApplicationServer.IHttpRequest request, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            base.Invoke(session, request, agentInfo, parameters);
            Campaign campaign = null;
            // Stays "" when no activity is found, and is passed on to ListMatchingData as that
            // empty string.
            string campaignId = "";
            object activityId = m_Application.Dispatcher.GetItemData(DispatcherItemTypes.Contact, parameters[0] as string, "@@ActivityId");
            if (activityId is string && !string.IsNullOrEmpty((string)activityId))
            {
                IActivity activity = m_Application.AdminAccess.GetActivity((string)activityId);
                if (activity != null)
                {
                    campaignId = activity.CampaignId;
                    campaign = m_Application.AdminAccess.GetCampaign(activity.CampaignId);
                }
            }
            SortedDictionary<string, string> settings = new SortedDictionary<string, string>();
            string[] pairs = ((string)parameters[1]).Split('&');
            foreach (string pair in pairs)
            {
                string[] keyAndValue = pair.Split(new char[] { '=' }, 2);
                settings.Add(keyAndValue[0], keyAndValue.Length > 1 ? Microsoft.JScript.GlobalObject.unescape(keyAndValue[1]) : "");
            }
            List<string> field = new List<string>();
            List<string> value = new List<string>();
            // Every key that starts with "__" becomes a field name with the prefix removed, and
            // its value goes in the same index of the value list. Pairs follow the dictionary's
            // sorted key order. For example, "__name=Bob&xapp=A" gives field ["name"] and value
            // ["Bob"].
            foreach (string setting in settings.Keys)
            {
                if (setting.StartsWith("__"))
                {
                    field.Add(setting.Substring(2));
                    value.Add(settings[setting]);
                }
            }
            // Without "xapp" nothing is looked up and the request is rejected with 400.
            if (settings.ContainsKey("xapp"))
            {
                XmlDocument xreturn = m_Application.ListMatchingData(campaignId, activityId as string, parameters[0] as string,
                    settings["xapp"], field.ToArray(), value.ToArray());
                // With fmt=uri (any case), the first line lists the child element names of the
                // first row element. Each row element then gives one line of its child elements'
                // escaped inner text. For example, <r><row><a>1</a><b>x y</b></row></r> gives
                // "a,b" and then "1,x%20y".
                if (settings.ContainsKey("fmt") && settings["fmt"].Equals("uri", StringComparison.OrdinalIgnoreCase))
                {
                    ((ZalriRex.ApplicationServer.IHttpPacket)request.Response).AddHeader("content-type", "text/plain");
                    using (IO.StreamWriter writer = new IO.StreamWriter(request.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        int i = 0;
                        foreach (XmlNode node in xreturn.DocumentElement.ChildNodes)
                            if (node.NodeType == XmlNodeType.Element)
                            {
                                int j = 0;
                                // Because i is incremented only here, the header is written only
                                // before the first element row, and it is based on that row alone.
                                if (i++ == 0)
                                {
                                    int k = 0;
                                    foreach (XmlNode n in node.ChildNodes)
                                        if (n.NodeType == XmlNodeType.Element)
                                        {
                                            if (k++ != 0) writer.Write(",");
                                            writer.Write(Microsoft.JScript.GlobalObject.escape(n.Name));
                                        }
                                    writer.WriteLine();
                                }
                                foreach (XmlNode n in node.ChildNodes)
                                    if (n.NodeType == XmlNodeType.Element)
                                    {
                                        if (j++ != 0) writer.Write(",");
                                        writer.Write(Microsoft.JScript.GlobalObject.escape(n.InnerText));
                                    }
                                writer.WriteLine();
                            }
                    }
                }
                else
                {
                    ((ZalriRex.ApplicationServer.IHttpPacket)request.Response).AddHeader("content-type", "text/xml");
                    // Any other fmt value writes the document's content to the response unchanged,
                    // as text/xml.
                    using (XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8))
                        xreturn.WriteContentTo(writer);
                }
            }
            else
            {
                request.Reject(400);
            }
            return null;
        }

        public override ExtensionParameter[] Parameters
        {
            get
            {
                return new ExtensionParameter[] { 
                    new ExtensionParameter(SimpleDataType.DataString, "contact"), 
                    new ExtensionParameter(SimpleDataType.DataString, "params") };
            }
        }

        public override bool IsRequestProcessor
        {
            get { return true; }
        }
    }
}
