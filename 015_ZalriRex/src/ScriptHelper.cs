/*
 * Builds the navigation markup for a script page: a home URL and a bulleted list with one item per
 * link on the current page. Each page URL joins the server location with the URL-encoded activity
 * ID and target page ID. Most link actions become javascript: calls that pass the link's action
 * parameter and target URL through ScriptArg, while NAVIGATE uses a plain href. The server
 * location, page and activity are set only in the constructor and stay fixed for the helper's
 * lifetime.
 */
using System;
using System.Text;
using System.Web;

namespace ZalriRex
{
    /// <summary>
    /// Summary description for ScriptHelper.
    /// </summary>
    public class ScriptHelper
    {
        private string    m_Url;           // Our server location
        private string    m_ActivityId;    // The ID of the current activity
        private ScriptPage m_CurrentPage;   // Our current page
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="url">The full virtual path to our server</param>
        public ScriptHelper(string url, ScriptPage page, string activityId)
        {
            m_Url = url;
            m_ActivityId = activityId;
            m_CurrentPage = page;
        }

        [NeedHtmlEncode(Value=false)]
        public string ListLinks
        {
            get
            {
                // With no current page the property yields an empty string rather than an empty
                // list element.
                if(m_CurrentPage == null)
                    return string.Empty;
                else
                {
                    StringBuilder Links = new StringBuilder();
                    Links.AppendLine("<UL>");
                    for(int i=0;i<m_CurrentPage.Links.Count;i++)
                    {
                        // An action that is not listed here adds nothing to the list.
                        switch(m_CurrentPage.Links[i].ScriptAction)
                        {
                            case ScriptAction.CLOSE:    // Close
                                Links.AppendFormat("<LI><A href=\"javascript:CloseScript()\">{0}</A>\n",
                                    HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title));
                                break;
                            case ScriptAction.MODALDIALOG:    // Open modal dialog box
                                // The placeholders are reordered: {2} is the action parameter and
                                // {0} is the target URL, so the script function receives the
                                // parameter first and the URL second.
                                Links.AppendFormat("<LI><A href=\"javascript:Popup('{2}','{0}')\">{1}</A>\n",
                                    ScriptArg(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title),
                                    ScriptArg(m_CurrentPage.Links[i].ActionParam));
                                break;
                            case ScriptAction.NAVIGATE:    // Navigate
                                // The URL goes straight into the href, so only HTML attribute
                                // encoding is needed here; PageUrl has already URL-encoded the
                                // activity and page IDs inside it.
                                Links.AppendFormat("<LI><A href=\"{0}\">{1}</A>\n",
                                    HttpUtility.HtmlAttributeEncode(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title));
                                break;
                            case ScriptAction.QUALIFYANDCLOSE:    // Qualify and close
                                Links.AppendFormat("<LI><A href=\"javascript:QualifyAndClose('{2}','{0}')\">{1}</A>\n",
                                    ScriptArg(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title),
                                    ScriptArg(m_CurrentPage.Links[i].ActionParam));
                                break;
                            case ScriptAction.QUALIFY: // Qualify
                                Links.AppendFormat("<LI><A href=\"javascript:Qualify('{2}','{0}')\">{1}</A>\n",
                                    ScriptArg(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title),
                                    ScriptArg(m_CurrentPage.Links[i].ActionParam));
                                break;
                            case ScriptAction.TRANSFER: // Transfer
                                Links.AppendFormat("<LI><A href=\"javascript:InitTransfer('{2}','{0}')\">{1}</A>\n",
                                    ScriptArg(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title),
                                    ScriptArg(m_CurrentPage.Links[i].ActionParam));
                                break;
                            case ScriptAction.FINALIZETRANSFER: // Finalize transfer
                                // This action passes only the target URL and does not use the
                                // link's action parameter.
                                Links.AppendFormat("<LI><A href=\"javascript:FinalizeTransfer('{0}')\">{1}</A>\n",
                                    ScriptArg(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title));
                                break;
                            case ScriptAction.FINALIZETRANSFERANDQUALIFY: // Finalize transfer and qualify
                                Links.AppendFormat("<LI><A href=\"javascript:FinalizeTransferAndQualify('{2}','{0}')\">{1}</A>\n",
                                    ScriptArg(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title),
                                    ScriptArg(m_CurrentPage.Links[i].ActionParam));
                                break;
                            case ScriptAction.FINALIZETRANSFERQUALIFYANDCLOSE: // Finalize transfer , qualify and close
                                Links.AppendFormat("<LI><A href=\"javascript:FinalizeTransferQualifyAndClose('{2}','{0}')\">{1}</A>\n",
                                    ScriptArg(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title),
                                    ScriptArg(m_CurrentPage.Links[i].ActionParam));
                                break;
                            case ScriptAction.HTTPCALL: // HTTP Call
                                Links.AppendFormat("<LI><A href=\"javascript:HttpCall('{2}','{0}')\">{1}</A>\n",
                                    ScriptArg(PageUrl(m_CurrentPage.Links[i].TargetPage)),HttpUtility.HtmlEncode(m_CurrentPage.Links[i].Title),
                                    ScriptArg(m_CurrentPage.Links[i].ActionParam));
                                break;

                        }
                    }
                     
                    Links.AppendLine("</UL>");
                    return Links.ToString();
                }
            }
        }
        [NeedHtmlEncode(Value=false)]
        public string HomePage
        {
            get
            {
                // Only the activity ID is encoded, and m_Url is inserted as given. For example, a
                // location of /script.aspx with activity a b gives /script.aspx?AcId=a+b.
                return string.Format("{0}?AcId={1}",m_Url,HttpUtility.UrlEncode(m_ActivityId));
            }
        }

        /// <summary>
        /// Builds the URL for a target page, such as /script.aspx?AcId=42&amp;PgId=7 for page 7. A
        /// null target gives an empty PgId, because Convert.ToString returns an empty string for a
        /// null object.
        /// </summary>
        private string PageUrl(object targetPage)
        {
            return string.Format("{0}?AcId={1}&PgId={2}", m_Url,
                HttpUtility.UrlEncode(m_ActivityId), HttpUtility.UrlEncode(Convert.ToString(targetPage)));
        }

        /// <summary>
        /// Encodes a value for a single-quoted JavaScript string inside a javascript: href. The
        /// layers are applied in reverse of the order the browser undoes them: the HTML parser
        /// decodes the attribute, the javascript: URL is percent-decoded, and then the script
        /// string is parsed. Escaping % as %25 keeps a literal percent sign, or an encoded sequence
        /// inside a URL, from being decoded before the script runs.
        /// </summary>
        private static string ScriptArg(object value)
        {
            string js = HttpUtility.JavaScriptStringEncode(Convert.ToString(value)).Replace("%", "%25");
            return HttpUtility.HtmlAttributeEncode(js);
        }
    }
}
