/*
 * Routes each HTTP request by whether the parsed URL has a query string and whether that query
 * names a "function". With no query, a raw URL that still contains '?' gets a digest-protected
 * HTML status page built from agendaLinks. Any other URL without a query is digest-checked and
 * then passed to HandleRequest with the identity stored in the session. A query without "function"
 * goes to HandleRequest using only the session keys "AppointmentsMember" and "ByPass". A query
 * with "function" is digest-checked, resolves context, member and campaign through adminAccess,
 * and dispatches to the availability and calendar builders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CRD = ZalriRex.Data;
using ZalriRex.Admin;
using ZalriRex;
using ZalriRex.ApplicationServer;
using Belnolia;
using Belnolia.Agenda;
using ZalriRex.Data;
using CRAS = ZalriRex.ApplicationServer;
namespace A
{
    internal partial class AgendaServer : BaseApplication

    {
        /// <summary>
        /// Checks the request's digest; when it fails, answers 401 with the challenge, or 403 when
        /// there is no new try.
        /// </summary>
        private bool IsDigestAuthorized(IHttpRequest request)
        {
            // A missing Authorization header is passed on as a null value rather than skipped, so
            // validation still runs and can produce a challenge.
            var header = request.Headers["Authorization"];
            string negociate = null;
            if (ZalriRex.ApplicationServer.DigestAuthentication.ValidateAuthentication(this,
                request.Session,
                request.Verb,
                request.Url.PathAndQuery,
                header != null ? header.Value : null,
                out negociate))
            {
                return true;
            }
            // A non-empty challenge string means the client may retry, so it is returned in
            // www-authenticate with 401; an empty one means no retry is offered and 403 is sent.
            if (!String.IsNullOrEmpty(negociate))
            {
                request.Response.AddHeader("www-authenticate", negociate);
                request.Response.SendError(401);
            }
            else
            {
                request.Response.SendError(403);
            }
            // The error response has already been sent here, so callers must return without
            // writing anything else.
            return false;
        }

        public override void ProcessRequest(IHttpRequest request)
        {
            // Reached when the parsed query is empty; the raw URL is then checked for '?' past its
            // first character to pick the status page over normal handling.
            if (String.IsNullOrEmpty(request.Url.Query))
            {
                string path = request.RawURL;
                int indexOfArg = path.IndexOf('?');
                if (indexOfArg > 0)
                {
                    if (!IsDigestAuthorized(request))
                    {
                        return;
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("<html><body>");
                    sb.AppendFormat("<h1>{0}</h1>", GetType().AssemblyQualifiedName);
                    sb.AppendLine();
                    // The lock on agendaLinks is held for the whole enumeration, so code that
                    // locks the same object cannot change the collection while the page is built.
                    lock (agendaLinks)
                    {
                        foreach (var key in agendaLinks.Keys)
                        {
                            var link = agendaLinks[key];
                            sb.AppendLine("<div>");
                            sb.AppendFormat("<div>{0} {1}</div>", key, link.GetType().AssemblyQualifiedName);
                            sb.AppendLine();
                            sb.AppendLine("<div style=\"margin-left: 32px\">");
                            // Each link appends its own status markup into the shared builder,
                            // nested inside a div indented by 32px.
                            link.DumpHtmlStatus(sb);
                            sb.AppendLine("</div>");
                            sb.AppendLine("</div>");
                        }
                    }
                    sb.AppendLine("</body></html>");

                    request.Response.SendText(sb.ToString(), "text/html");
                }
                else
                {
                    // The digest check is repeated inline instead of calling IsDigestAuthorized
                    // because a failure here must also clear the session member before the error
                    // is sent.
                    var header = request.Headers["Authorization"];
                    string _negociate = null;
                    bool isAutorized = ZalriRex.ApplicationServer.DigestAuthentication.ValidateAuthentication(this,
                        request.Session,
                        request.Verb,
                        request.Url.PathAndQuery,
                        header != null ? header.Value : null,
                        out _negociate);

                    if (!isAutorized)
                    {
                        // Dropping the stored member on failed authentication keeps an earlier
                        // identity from staying usable on later requests in the same session.
                        if (request.Session.ContainsKey("AppointmentsMember"))
                        {
                            request.Session.Remove("AppointmentsMember");
                        }

                        if (!String.IsNullOrEmpty(_negociate))
                        {
                            request.Response.AddHeader("www-authenticate", _negociate);
                            request.Response.SendError(401);
                        }
                        else
                        {
                            request.Response.SendError(403);
                        }
                    }
                    else
                    {
                        // The presence of "ByPass" alone turns bypass on, whatever its value, and
                        // the member may then stay null.
                        bool byPass = false;
                        AppointmentsMember am = null;
                        if (request.Session.ContainsKey("AppointmentsMember"))
                        {
                            am = request.Session["AppointmentsMember"] as AppointmentsMember;
                        }

                        if (request.Session.ContainsKey("ByPass"))
                        {
                            byPass = true;
                        }
                        else if (am == null)
                        {
                            // With neither a bypass flag nor a stored member there is no identity
                            // to act for, so the request is refused.
                            request.Reject(403);
                            return; 
                        }

                        // Parameters are null on this path because the URL had no query to parse.
                        HandleRequest(request, byPass, am, null);
                    }
                }

            }
            else
            {
                // Substring(1) drops the leading '?' that Url.Query includes.
                string path2 = request.Url.Query.Substring(1);
                // Empty entries are removed, so "a=1&&b=2" yields two parts rather than three.
                string[] queryParts = path2.Split(AgendaServer.ampersandSeparator, StringSplitOptions.RemoveEmptyEntries);

                SortedDictionary<string, string> parameters = new SortedDictionary<string, string>();
                string[] items = queryParts;
                for (int index = 0; index < items.Length; index++)
                {
                    string item = items[index];
                    // The split stops at the first '=', so "x=a=b" gives key "x" and value "a=b".
                    string[] pair = item.Split(AgendaServer.equalsSeparator, 2);
                    if (pair.Length > 1)
                    {
                        try
                        {
                            // Keys are lower-cased so every lookup below uses lower-case names;
                            // values are percent-decoded, for example "%20" becomes a space.
                            parameters.Add(pair[0].ToLowerInvariant(), Uri.UnescapeDataString(pair[1]));
                        }
                        catch
                        {
                            // If decoding throws, the raw undecoded value is stored instead.
                            parameters.Add(pair[0].ToLowerInvariant(), pair[1]);
                        }
                    }
                    else
                    {
                        // A part with no '=' is kept as a key with an empty value.
                        parameters.Add(pair[0].ToLowerInvariant(), "");
                    }
                }

                // Without a "function" key the request is treated like the no-query path and
                // relies on the session identity, with the parsed parameters passed along.
                if (!parameters.ContainsKey("function"))
                {
                    bool byPass = false;
                    AppointmentsMember am = null;
                    if (request.Session.ContainsKey("AppointmentsMember"))
                    {
                        am = request.Session["AppointmentsMember"] as AppointmentsMember;
                    }

                    if (request.Session.ContainsKey("ByPass"))
                    {
                        byPass = true;
                    }
                    else if (am == null)
                    {
                        request.Reject(403);
                        return;
                    }

                    HandleRequest(request, byPass, am, parameters);
                }
                else
                {
                    // Every function call requires digest authentication before any header is
                    // written.
                    if (!IsDigestAuthorized(request))
                    {
                        return;
                    }

                    // The same RFC 1123 timestamp string is used as both Last-Modified and ETag.
                    String lastUpdated = DateTime.Now.ToString("r");
                    request.Response.Headers.Add("Last-Modified", lastUpdated);
                    request.Response.Headers.Add("Content-Type", "text/plain; charset=utf-8");
                    request.Response.Headers.Add("ETag", lastUpdated);

                    string param = null;

                    // For POST, the body is waited on for up to 5000 ms and is decoded only if it
                    // arrived within that time.
                    if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
                    {
                        if (request.WaitForCompletion(5000) && request.RawData != null)
                        {
                            param = System.Text.Encoding.UTF8.GetString(request.RawData);
                            // Trailing CR/LF is trimmed and the body is split into lines, with
                            // blank lines dropped.
                            string[] values = param.TrimEnd('\r', '\n').Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parameters.ContainsKey("content-type"))
                            {
                                // Lines are percent-decoded only when the query's content-type
                                // parameter matches this string exactly, case included; a line
                                // that fails to decode is left as it was.
                                if (parameters["content-type"] == "application/x-www-form-urlencoded")
                                {
                                    // unescape now
                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        try
                                        {
                                            values[i] = Uri.UnescapeDataString(values[i]);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Any exception during resolution or dispatch, including parse failures, is
                    // logged and answered with 404 carrying the exception message.
                    try
                    {
                        string fct = parameters["function"];
                        Campaign campaign = null;
                        AppointmentsContext ctx = null;
                        AppointmentsMember am = null;

                        // The context is resolved in priority order: an explicit
                        // appointmentscontext first, then the member's context, then the
                        // campaign's context, and the first one found wins.
                        if (parameters.ContainsKey("appointmentscontext"))
                        {
                            ctx = adminAccess.GetAppointmentsContext(parameters["appointmentscontext"]);
                        }

                        if (parameters.ContainsKey("appointmentsmember"))
                        {
                            string member = parameters["appointmentsmember"];
                            // A failed member lookup is swallowed, leaving am null, so a bad
                            // member id does not abort the request.
                            try
                            {
                                am = adminAccess.GetAppointmentsMember(member);
                            }
                            catch { }

                            if (am != null && ctx == null)
                            {
                                ctx = adminAccess.GetAppointmentsContext(am.Context);
                            }
                        }

                        if (parameters.ContainsKey("campaign"))
                        {
                            campaign = adminAccess.GetCampaign(parameters["campaign"]);
                            if (ctx == null && campaign != null)
                            {
                                ctx = campaign.AppointmentsContextValue;
                            }
                        }

                        // Function names are matched case-insensitively.
                        if (fct.Equals("checkavailable", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ctx != null)
                            {
                                if(parameters.ContainsKey("begin"))
                                {
                                    // "begin" must match "yyyy-MM-dd HH:mm:ss" exactly; anything
                                    // else throws and ends in the 404 handler below.
                                    DateTime dt = DateTime.ParseExact(parameters["begin"], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                                    // A non-numeric duration makes int.Parse throw, and the
                                    // request gets a 404.
                                    int duration = parameters.ContainsKey("duration") ? int.Parse(parameters["duration"]) : 0;
                                    string activitySched = parameters.ContainsKey("activity-sched") ? parameters["activity-sched"] : null;
                                    string slotType;
                                    string timezone = parameters.ContainsKey("timezone") ? parameters["timezone"] : "";


                                    // A missing or non-positive duration falls back to the context
                                    // default, then to 30; for example, duration 0 with a context
                                    // default of 0 gives 30.
                                    if(duration <= 0)
                                    {                                     
                                        duration = ctx.DefaultAppointmentDuration;
                                        if (duration <= 0)
                                            duration = 30;
                                    }

                                    slotType = parameters.ContainsKey("slottype") ? parameters["slottype"] : null;


                                    // An "activity" parameter takes precedence, and the slot is
                                    // handled through AddActivityAppointment instead of the
                                    // availability check.
                                    if (parameters.ContainsKey("activity"))
                                    {
                                        request.Response.SendText(AddActivityAppointment(parameters["activity"], dt, duration, timezone, slotType));
                                    }
                                    else
                                    {
                                        var actid = parameters.ContainsKey("actid") ? parameters["actid"] : null;
                                        // activity-sched may be null when absent, and it is passed
                                        // to GetActivity as it stands.
                                        var activity = adminAccess.GetActivity(activitySched);
                                        request.Response.SendText(CheckAvailable(campaign, activity, actid, ctx, dt, duration, timezone, slotType));
                                    }
                                }
                                else
                                {
                                    request.Reject(404, "Invalid parameters");
                                }
                            }
                            else
                            {
                                request.Reject(404, "No context provided or correct");
                            }
                        }
                        else if (fct.Equals("checkallavailables", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ctx != null)
                            {
                                // The start defaults to the current local time when "begin" is
                                // absent.
                                DateTime dt = DateTime.Now;
                                string slotType = parameters.ContainsKey("slottype") ? parameters["slottype"] : null;

                                bool allSlots = false;
                                // The key is read as "allsolts"; TryParse accepts "true" in any
                                // case, and any other value leaves allSlots false.
                                if (parameters.ContainsKey("allsolts"))
                                {
                                    bool.TryParse(parameters["allsolts"], out allSlots);
                                }

                                if (parameters.ContainsKey("begin"))
                                {
                                    dt = DateTime.ParseExact(parameters["begin"], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                                }

                                // An "activity" parameter selects that activity's calendar;
                                // otherwise the resolved context's calendar is returned.
                                if (parameters.ContainsKey("activity"))
                                {
                                    request.Response.SendText(GetActivityCalendar(parameters["activity"], dt, slotType, allSlots));
                                }
                                else
                                {
                                    request.Response.SendText(GetContextCalendar(ctx, dt, slotType, allSlots));
                                }
                            }
                            else
                            {
                                request.Reject(404, "No context provided or correct");
                            }
                        }
                        else if (fct.Equals("getappointmentsmemberinitialization", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ctx != null)
                            {
                                // Only a context is required here, so am can still be null if the
                                // member parameter was missing or its lookup failed.
                                request.Response.SendText(GetMemberCalendar(DateTime.Now, am));
                            }
                            else
                            {
                                request.Reject(404, "No context provided or correct");
                            }
                        }
                        else
                        {
                            // Any other function name is refused, after the context, member and
                            // campaign lookups have already run.
                            request.Reject(404, "Unknown function");
                        }
                    }
                    catch (Exception ex)
                    {
                        BaseApplication.Monitoring.Log(ex);
                        request.Reject(404, ex.Message);
                    }
                }
            }
        }
    }
}
