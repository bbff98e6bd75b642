/*
 * Serves three kinds of agenda request: running a stored procedure against one appointment,
 * listing a member's appointments, and rendering an agenda page from a template. SendAgendaPage
 * first calls InitializeAgenda, which rebuilds the shared agendaManagerInfo field from the URL
 * commands, the session and the caller's member. ApplyTemplate and the Build helpers then read
 * that field to replace the template's placeholders with navigation, script and content fragments.
 * BuildContextOptions and BuildMemberOptions can fill in a null Context or Member while navigation
 * is built, so the script fragments built after it carry those ids. ProcessAppointment and
 * ListAppointments each open their own SQL connection per call, switch it to the context's catalog
 * and close it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Admin;
using ZalriRex.Data;
using System.Data.SqlClient;
using ZalriRex.AgendaServer;
namespace A {
    partial class AgendaServer : BaseApplication {
        /// <summary>
        /// Resolves the member, context and appointment id in that order, rejecting with 404 when
        /// one is missing or unresolved, then runs a stored procedure for the appointment and
        /// answers with a text page built around the outcome.
        /// </summary>
        void ProcessAppointment(IHttpRequest request, bool isAdmin, AppointmentsMember member, SortedDictionary<string, string> commands) {
            StringBuilder sb = new StringBuilder();
            AppointmentsContext context = null;
            string appointmentId = null;
            try {
                if (commands == null) request.Reject(404, AL.A(13062));
                try {
                    // A member passed in by the caller takes precedence; only when it is null is
                    // one looked up from the command value.
                    if (member == null) {
                        if (commands.ContainsKey(AL.A(13091))) {
                            member = adminAccess.GetAppointmentsMember(commands[AL.A(13091)]);
                            if (member == null) request.Reject(404, AL.A(13108));
                        } else request.Reject(404, AL.A(13175));
                    }
                }
                catch (Exception ex) {
                    // Lookup exceptions are logged with their details and mapped to 404, so a
                    // failed lookup and an unknown id give the client the same status.
                    Monitoring.Log(AL.A(18794) + ex);
                    request.Reject(404, AL.A(13273));
                }
                // The context always comes from the commands, never from the member resolved
                // above.
                try {
                    if (commands.ContainsKey(AL.A(13304))) {
                        context = adminAccess.GetAppointmentsContext(commands[AL.A(13304)]);
                        if (context == null) request.Reject(404, AL.A(13323));
                    } else request.Reject(404, AL.A(13392));
                }
                catch (Exception ex) {
                    Monitoring.Log(AL.A(18869) + ex);
                    request.Reject(404, AL.A(13494));
                }
                try {
                    if (commands.ContainsKey(AL.A(15110))) {
                        // The id is taken as given from the command value, with no parsing or
                        // trimming.
                        appointmentId = commands[AL.A(15110)];
                        if (appointmentId == null) request.Reject(404, AL.A(13323));
                    } else request.Reject(404, AL.A(18946));
                }
                catch (Exception ex) {
                    Monitoring.Log(AL.A(18973) + ex);
                    request.Reject(404, AL.A(19046));
                }
            }
            catch (Exception ex) {
                // Catches anything the inner handlers let through, including exceptions raised by
                // their own Reject calls, and maps it to 404 as well.
                Monitoring.Log(AL.A(19075) + ex);
                request.Reject(404, AL.A(14514));
            }
            // Only context and member are checked here; the database work below dereferences both.
            if (context == null || member == null) return;
            // The connection is created without a catalog and switched to the context's catalog
            // after Open, because SqlConnection.ChangeDatabase needs an open connection.
            SqlConnection connection = connectionProperties.CreateConnectionNoInitialCatalog(context.Id);
            connection.MonitorConnection();
            connection.Open();
            // The outer finally closes the connection on both the success path and the error path.
            // Open sits before this try, so a failed Open leaves nothing to close.
            try {
                try {
                    connection.ChangeDatabase(connectionProperties.GetInitialCatalog(context.Id));
                    // These lines go into sb before the procedure runs. The catch below appends to
                    // the same builder, so a failure in ChangeDatabase gives an error page without
                    // them, while a failure in ExecuteNonQuery gives one that includes them.
                    sb.AppendLine(AL.A(644));
                    sb.AppendLine(AL.A(769));
                    sb.AppendLine(AL.A(856));
                    sb.AppendLine(AL.A(871));
                    sb.AppendLine(AL.A(976));
                    sb.AppendLine(AL.A(1081));
                    sb.AppendLine(AL.A(1255));
                    sb.AppendLine(AL.A(1380));
                    sb.AppendLine(AL.A(1397));
                    sb.AppendLine(AL.A(1412));
                    sb.AppendLine(AL.A(1412));
                    SqlCommand command = connection.CreateCommand();
                    // As a stored procedure call, CommandText holds only the procedure name and
                    // the appointment id travels as a named parameter, not as text spliced into
                    // SQL.
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandText = AL.A(19136);
                    command.Parameters.AddWithValue(AL.A(14584), appointmentId);
                    // The affected-row count is ignored; the success line is appended whenever the
                    // call returns without throwing.
                    command.ExecuteNonQuery();
                    sb.AppendLine(AL.A(19171));
                    sb.AppendLine(AL.A(1412));
                    // The context id, member id and a double-quote character fill the format's
                    // first three placeholders.
                    sb.AppendFormat(AL.A(19228), context.Id, member.Id,'"');
                    sb.AppendLine(AL.A(1412));
                    sb.AppendLine(AL.A(3309));
                    sb.AppendLine(AL.A(3326));
                    request.Response.SendText(sb.ToString(), AL.A(354));
                }
                catch (Exception ex) {
                    // Logs the exception and rejects with 500, then still builds and sends the
                    // same trailer as the success path with the failure line in place of the
                    // success line.
                    Monitoring.Log(AL.A(19430) + ex);
                    request.Reject(500, AL.A(14986));
                    sb.AppendLine(AL.A(19489));
                    sb.AppendLine(AL.A(1412));
                    sb.AppendFormat(AL.A(19228), context.Id, member.Id,'"');
                    sb.AppendLine(AL.A(1412));
                    sb.AppendLine(AL.A(3309));
                    sb.AppendLine(AL.A(3326));
                    request.Response.SendText(sb.ToString(), AL.A(354));
                }
            }
            finally {
                connection.Close();
            }
        }
        /// <summary>
        /// Admins with no member get a line per configured context; every other caller gets the
        /// member's appointments read from the member's context database.
        /// </summary>
        void ListAppointments(IHttpRequest request, bool isAdmin, AppointmentsMember member, SortedDictionary<string, string> commands) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AL.A(19558));
            if (member == null && isAdmin) {
                // In this branch each piece is sent with its own SendText call and sb is not used.
                request.Response.SendText(AL.A(19583));
                foreach (AppointmentsContext context in adminAccess.AppointmentsContexts)
                    request.Response.SendText(AL.A(19616) + context.Description);
            } else {
                // member.Context serves here as the key into connectionProperties, in the same way
                // context.Id does in ProcessAppointment.
                SqlConnection connection = connectionProperties.CreateConnectionNoInitialCatalog(member.Context);
                connection.MonitorConnection();
                connection.Open();
                try {
                    connection.ChangeDatabase(connectionProperties.GetInitialCatalog(member.Context));
                    SqlCommand command = connection.CreateCommand();
                    // The command keeps the default Text command type, and the member id is bound
                    // as a named parameter.
                    command.CommandText = AL.A(19629);
                    command.Parameters.AddWithValue(AL.A(19797), member.Id);
                    SqlDataReader reader = command.ExecuteReader();
                    // The reader is closed in the inner finally before the outer finally closes
                    // the connection, so the connection is never closed under an open reader.
                    try {
                        sb.AppendLine(AL.A(19558));
                        sb.AppendLine(AL.A(19816));
                        sb.AppendLine(AL.A(19871));
                        while (reader.Read()) {
                            // Both date columns are cast to DateTime and printed with the current
                            // culture's default format. A DBNull in either makes the cast throw,
                            // and since this method has no catch, the exception leaves it after
                            // the finally blocks close the reader and connection.
                            sb.AppendFormat(AL.A(19886), ((DateTime)reader[AL.A(3873)]).ToString(), ((DateTime)reader[AL.A(6320)]).ToString(), reader[AL.A(20001)].ToString(), reader[AL.A(6446)].ToString());
                            sb.AppendLine();
                        }
                        sb.AppendLine(AL.A(3856));
                    }
                    finally {
                        reader.Close();
                    }
                }
                finally {
                    connection.Close();
                }
                // The response is sent only after the connection is closed, so the page is fully
                // built before anything goes out.
                sb.AppendLine(AL.A(6664));
                request.Response.SendText(sb.ToString(), AL.A(354));
            }
        }
        /// <summary>
        /// Replaces agendaManagerInfo with a new instance on each call, so nothing from a previous
        /// page carries over. It fills that instance from the commands first and the caller's
        /// identity second.
        /// </summary>
        void InitializeAgenda(string template, IHttpRequest request, bool isAdmin, AppointmentsMember member, SortedDictionary<string, string> commands) {
            agendaManagerInfo = new AgendaManagerInfo();
            try {
                // An exception from either lookup is caught by the outer empty catch, which also
                // skips every later key in this block.
                if (commands.ContainsKey(AL.A(609))) {
                    agendaManagerInfo.Context = adminAccess.GetAppointmentsContext(commands[AL.A(609)]);
                }
                if (commands.ContainsKey(AL.A(624))) {
                    agendaManagerInfo.Member = adminAccess.GetAppointmentsMember(commands[AL.A(624)]);
                }
                if (commands.ContainsKey(AL.A(15110))) {
                    try {
                        agendaManagerInfo.System.AppointmentIds = new string[] { commands[AL.A(15110)] };
                    }
                    catch { }
                }
                // When both the single-id key and the list key are present, the list is assigned
                // last and wins.
                if (commands.ContainsKey(AL.A(20012))) {
                    try {
                        agendaManagerInfo.System.AppointmentIds = commands[AL.A(20012)].Split(listSeparator);
                    }
                    catch { }
                }
            }
            catch { }
            // The caller's dictionary object is stored by reference, so the default entry added
            // below also appears in the caller's commands.
            agendaManagerInfo.System.UrlCommands = commands;
            if (agendaManagerInfo.System.UrlCommands == null) agendaManagerInfo.System.UrlCommands = new SortedDictionary<string, string>();
            // Guarantees this key exists, because it is later read with the indexer, which throws
            // KeyNotFoundException on a missing key.
            if (!agendaManagerInfo.System.UrlCommands.ContainsKey(AL.A(499))) {
                agendaManagerInfo.System.UrlCommands.Add(AL.A(499),AL.A(20025));
            }
            // The value is read as milliseconds after unixEpoch and widened to the whole day. For
            // 90000000 (25 hours) with unixEpoch at midnight, the range runs from the epoch date
            // plus one day up to, but not including, the epoch date plus two days.
            if (agendaManagerInfo.System.UrlCommands.ContainsKey(AL.A(20038))) {
                agendaManagerInfo.System.FilterOnDate = true;
                DateTime day = DateTime.MinValue;
                try {
                    day = unixEpoch.AddMilliseconds(double.Parse(agendaManagerInfo.System.UrlCommands[AL.A(20038)]));
                }
                catch (Exception ex) {
                    // On a parse failure, day stays DateTime.MinValue while FilterOnDate remains
                    // true, so the selection becomes the first day of the calendar.
                    BaseApplication.Monitoring.Log(AL.A(20059) + ex.ToString());
                }
                agendaManagerInfo.System.SelectionFromDate = day.Date;
                agendaManagerInfo.System.SelectionToDate = day.Date.AddDays(1);
            }
            // The from and to keys are handled after the single-day key, so when present together
            // they override its bounds.
            if (agendaManagerInfo.System.UrlCommands.ContainsKey(AL.A(20112))) {
                agendaManagerInfo.System.FilterOnDate = true;
                DateTime fromDate = DateTime.MinValue;
                try {
                    fromDate = unixEpoch.AddMilliseconds(double.Parse(agendaManagerInfo.System.UrlCommands[AL.A(20112)]));
                }
                catch (Exception ex) {
                    BaseApplication.Monitoring.Log(AL.A(20141) + ex.ToString());
                }
                agendaManagerInfo.System.SelectionFromDate = fromDate.Date;
            }
            if (agendaManagerInfo.System.UrlCommands.ContainsKey(AL.A(20204))) {
                agendaManagerInfo.System.FilterOnDate = true;
                DateTime toDate = DateTime.MinValue;
                try {
                    toDate = unixEpoch.AddMilliseconds(double.Parse(agendaManagerInfo.System.UrlCommands[AL.A(20204)]));
                }
                catch (Exception ex) {
                    BaseApplication.Monitoring.Log(AL.A(20229) + ex.ToString());
                }
                // The upper bound is exclusive, so one day is added to include the whole end date.
                // For example, an end date of the 10th gives a bound of midnight on the 11th.
                agendaManagerInfo.System.SelectionToDate = toDate.Date.AddDays(1);
            }
            agendaManagerInfo.User.IsAdmin = isAdmin;
            // Non-admins without an explicit context fall back to the member from the commands or,
            // failing that, the caller's member, and take that member's context. Admins keep a
            // null context here, and BuildContextOptions later picks the first one.
            if (agendaManagerInfo.Context == null && !agendaManagerInfo.User.IsAdmin) {
                if (agendaManagerInfo.Member == null) {
                    agendaManagerInfo.Member = member;
                    agendaManagerInfo.Context = adminAccess.GetAppointmentsContext(member.Context);
                }
                else {
                    agendaManagerInfo.Context = adminAccess.GetAppointmentsContext(agendaManagerInfo.Member.Context);
                }
            }
            // The location text grows only when a member is known. It gets the member's
            // description, then a suffix chosen by the case-insensitive value of the key defaulted
            // above; that default value selects the first suffix.
            string location = agendaManagerInfo.System.BaseLocation;
            if (request.Session.ContainsKey(AL.A(20288))) agendaManagerInfo.User.Name = request.Session[AL.A(20288)].ToString();
            if (agendaManagerInfo.Member != null) {
                if (agendaManagerInfo.Member != null) location = location + AL.A(20317) + agendaManagerInfo.Member.Description;
                if (agendaManagerInfo.System.UrlCommands[AL.A(499)].ToLower() == AL.A(20025)) {
                    location += AL.A(20320);
                }
                else if (agendaManagerInfo.System.UrlCommands[AL.A(499)].ToLower() == AL.A(523)) {
                    location += AL.A(20331);
                }
                else if (agendaManagerInfo.System.UrlCommands[AL.A(499)].ToLower() == AL.A(581)) {
                    location += AL.A(20340);
                }
                else if (agendaManagerInfo.System.UrlCommands[AL.A(499)].ToLower() == AL.A(551)) {
                    location += AL.A(20351);
                }
            }
            agendaManagerInfo.System.CurrentLocation = location;
        }
        /// <summary>
        /// InitializeAgenda must run first because ApplyTemplate and every Build helper read
        /// agendaManagerInfo. The UTC timestamp is formatted once and reused for two headers.
        /// </summary>
        void SendAgendaPage(string template, IHttpRequest request, bool isAdmin, AppointmentsMember member, SortedDictionary<string, string> commands) {
            InitializeAgenda(template, request, isAdmin, member, commands);
            string timestamp;
            DateTime now = DateTime.UtcNow;
            timestamp = now.ToString(AL.A(374));
            request.Response.Headers.Add(AL.A(377), timestamp);
            request.Response.Headers.Add(AL.A(386), AL.A(413));
            request.Response.Headers.Add(AL.A(430), timestamp);
            request.Response.Headers.Add(AL.A(20366), AL.A(20391));
            request.Response.SendText(ApplyTemplate(template), AL.A(354));
        }
        /// <summary>
        /// Placeholders are replaced one after another. If any step throws, the exception is logged
        /// at Info level and the partially filled page is returned; for example, a throw in
        /// BuildContent leaves its placeholder in place while the earlier ones are already filled.
        /// String.Replace removes a placeholder when the new value is null.
        /// </summary>
        string ApplyTemplate(string template) {
            string page = template;
            string content = string.Empty;
            try {
                page = page.Replace(AL.A(20440), agendaManagerInfo.User.Name);
                page = page.Replace(AL.A(20469), agendaManagerInfo.System.CurrentLocation);
                page = page.Replace(AL.A(20524), agendaManagerInfo.System.Title);
                // Navigation is built before the script fragments because building it for an admin
                // may set the default Context and Member that the scripts embed.
                page = page.Replace(AL.A(20559), BuildNavigation());
                page = page.Replace(AL.A(20596), BuildContextScript());
                // A null id becomes an empty string in each slot of the popup fragment.
                page = page.Replace(AL.A(20633), BuildPopupScript((string)null));
                page = page.Replace(AL.A(20672), BuildRefreshScript());
                content = BuildContent();
                page = page.Replace(AL.A(20715), content);
            }
            catch(Exception ex) { Tools.Log(AL.A(20748) + ex, Tools.LogType.Info); }
            return page;
        }
        /// <summary>
        /// Wraps the current context id and member id, each empty when null, between fixed
        /// fragments that are shared with the popup, refresh, dialog and form builders.
        /// </summary>
        string BuildContextScript() {
            StringBuilder sb = new StringBuilder();
            try {
                sb.Append(AL.A(20775));
                sb.Append(AL.A(21021));
                sb.Append(AL.A(21074));
                sb.AppendFormat(AL.A(21378), agendaManagerInfo.Context == null ? "" : agendaManagerInfo.Context.Id);
                sb.AppendFormat(AL.A(21475), agendaManagerInfo.Member == null ? "" : agendaManagerInfo.Member.Id);
                sb.Append(AL.A(21570));
            }
            catch(Exception ex) { Tools.Log(AL.A(21597) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        /// <summary>
        /// Inserts the id, empty when null or empty, at three places around the same context and
        /// member slots that BuildContextScript uses.
        /// </summary>
        string BuildPopupScript(string id) {
            StringBuilder sb = new StringBuilder();
            try {
                string value = string.IsNullOrEmpty(id) ? "" : id;
                sb.AppendFormat(AL.A(21640), value);
                sb.Append(AL.A(21021));
                sb.AppendFormat(AL.A(21902), value);
                sb.AppendFormat(AL.A(21378), agendaManagerInfo.Context == null ? "" : agendaManagerInfo.Context.Id);
                sb.AppendFormat(AL.A(21475), agendaManagerInfo.Member == null ? "" : agendaManagerInfo.Member.Id);
                sb.AppendFormat(AL.A(22224), value);
                sb.Append(AL.A(21570));
            }
            catch(Exception ex) { Tools.Log(AL.A(21597) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        string BuildRefreshScript() {
            StringBuilder sb = new StringBuilder();
            try {
                sb.Append(AL.A(22358));
                sb.Append(AL.A(21021));
                sb.Append(AL.A(22622));
                sb.AppendFormat(AL.A(21378), agendaManagerInfo.Context == null ? "" : agendaManagerInfo.Context.Id);
                sb.AppendFormat(AL.A(21475), agendaManagerInfo.Member == null ? "" : agendaManagerInfo.Member.Id);
                // AppendFormat without arguments still treats braces as placeholders, so its
                // format must contain none unescaped. Otherwise it throws FormatException, which
                // the catch below logs.
                sb.AppendFormat(AL.A(22944));
                sb.Append(AL.A(21570));
            }
            catch(Exception ex) { Tools.Log(AL.A(23108) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        /// <summary>
        /// Defaults enabled to true before any setting overrides are applied.
        /// </summary>
        string BuildDialog(string id) {
            return BuildDialog(id, true);
        }
        /// <summary>
        /// Setting values, lowercased, can switch the full fragment on or off regardless of
        /// defaultEnabled. Any exception while reading them keeps defaultEnabled. A disabled dialog
        /// still emits a single fragment carrying the id.
        /// </summary>
        string BuildDialog(string id, bool defaultEnabled) {
            StringBuilder sb = new StringBuilder();
            try {
                string value = string.IsNullOrEmpty(id) ? "" : id;
                bool enabled = defaultEnabled;
                try {
                    if (Settings[AL.A(23157)].ToLower() == AL.A(23196)) enabled = true;
                    else if (Settings[AL.A(23203)].ToLower() == AL.A(23246)) enabled = false;
                }
                catch { }
                if (enabled) {
                    sb.AppendFormat(AL.A(23255), value);
                    sb.Append(AL.A(21021));
                    sb.AppendFormat(AL.A(21902), value);
                    sb.AppendFormat(AL.A(21378), agendaManagerInfo.Context == null ? "" : agendaManagerInfo.Context.Id);
                    sb.AppendFormat(AL.A(21475), agendaManagerInfo.Member == null ? "" : agendaManagerInfo.Member.Id);
                    sb.AppendFormat(AL.A(22224), value);
                    sb.Append(AL.A(21570));
                }
                else {
                    sb.AppendFormat(AL.A(23601), value);
                }
            }
            catch(Exception ex) { Tools.Log(AL.A(23795) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        /// <summary>
        /// Defaults enabled to true before any setting overrides are applied.
        /// </summary>
        string BuildForm(string id) {
            return BuildForm(id, true);
        }
        /// <summary>
        /// Works like BuildDialog, using its own enabled and disabled fragments for the form.
        /// </summary>
        string BuildForm(string id, bool defaultEnabled) {
            StringBuilder sb = new StringBuilder();
            try {
                string value = string.IsNullOrEmpty(id) ? "" : id;
                bool enabled = defaultEnabled;
                try {
                    if (Settings[AL.A(23203)].ToLower() == AL.A(23196)) enabled = true;
                    else if (Settings[AL.A(23203)].ToLower() == AL.A(23246)) enabled = false;
                }
                catch { }
                if (enabled) {
                    sb.AppendFormat(AL.A(23840), value);
                    sb.Append(AL.A(21021));
                    sb.AppendFormat(AL.A(24196), value);
                    sb.AppendFormat(AL.A(21378), agendaManagerInfo.Context == null ? "" : agendaManagerInfo.Context.Id);
                    sb.AppendFormat(AL.A(21475), agendaManagerInfo.Member == null ? "" : agendaManagerInfo.Member.Id);
                    sb.AppendFormat(AL.A(22224), value);
                    sb.Append(AL.A(21570));
                }
                else {
                    sb.AppendFormat(AL.A(24530), value);
                }
            }
            catch(Exception ex) { Tools.Log(AL.A(23108) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        /// <summary>
        /// Only admins get the context and member selectors; day and period navigation are always
        /// added, in that order.
        /// </summary>
        string BuildNavigation() {
            StringBuilder sb = new StringBuilder();
            try {
                if (agendaManagerInfo.User.IsAdmin) {
                    sb.Append(BuildAdminSelection());
                }
                sb.Append(BuildDayNavigation());
                sb.Append(BuildPeriodNavigation());
            }
            catch(Exception ex) { Tools.Log(AL.A(24722) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        /// <summary>
        /// Context options must be built before member options, because BuildMemberOptions
        /// dereferences agendaManagerInfo.Context, which BuildContextOptions sets to the first
        /// context when null. With no contexts at all it stays null, the member step throws, and
        /// the catch returns the fragments appended so far.
        /// </summary>
        string BuildAdminSelection() {
            StringBuilder sb = new StringBuilder();
            try {
                sb.Append(AL.A(24759));
                sb.Append(AL.A(24937));
                sb.Append(AL.A(25062));
                sb.Append(AL.A(25127));
                sb.Append(AL.A(25136));
                sb.Append(AL.A(25520));
                sb.Append(BuildContextOptions());
                sb.Append(AL.A(25619));
                sb.Append(AL.A(25646));
                sb.Append(BuildMemberOptions());
                sb.Append(AL.A(25755));
                sb.Append(AL.A(25882));
                sb.Append(AL.A(25907));
            }
            catch(Exception ex) { Tools.Log(AL.A(25920) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        string BuildContextOptions() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AL.A(25973));
            // The first context listed becomes the selection when none was chosen, and only the
            // option whose id matches the selection gets the selected marker.
            foreach (AppointmentsContext context in adminAccess.AppointmentsContexts) {
                if (agendaManagerInfo.Context == null) agendaManagerInfo.Context = context;
                string selected = "";
                if (agendaManagerInfo.Context.Id == context.Id) selected = AL.A(1943);
                sb.AppendLine(string.Format(AL.A(1960), context.Id, selected, context.Description));
            }
            sb.AppendLine(AL.A(2041));
            sb.AppendLine(AL.A(1412));
            return sb.ToString();
        }
        string BuildMemberOptions() {
            StringBuilder sb = new StringBuilder();
            // With no members a single alternative line replaces the list; otherwise the first
            // member becomes the default selection when none is set.
            if (agendaManagerInfo.Context.Members.Count > 0) {
                sb.AppendLine(AL.A(26191));
                foreach (AppointmentsMember contextMember in agendaManagerInfo.Context.Members) {
                    string selected = "";
                    if (agendaManagerInfo.Member == null) agendaManagerInfo.Member = contextMember;
                    if (agendaManagerInfo.Member != null)
                        if (agendaManagerInfo.Member.Id == contextMember.Id) selected = AL.A(1943);
                    sb.AppendLine(string.Format(AL.A(1960), contextMember.Id, selected, contextMember.Description));
                }
                sb.AppendLine(AL.A(2041));
                sb.AppendLine(AL.A(1412));
            }
            else {
                sb.AppendLine(AL.A(26318));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Turns SelectionFromDate back into milliseconds after unixEpoch, the inverse of the
        /// parsing in InitializeAgenda. Because that parsing dropped the time of day, an input of
        /// 90000000 comes back here as 86400000 when unixEpoch is at midnight.
        /// </summary>
        string BuildDayNavigation() {
            StringBuilder sb = new StringBuilder();
            try {
                sb.Append(AL.A(26399));
                sb.Append(AL.A(26589));
                sb.Append(AL.A(26692));
                sb.Append(AL.A(26709));
                sb.Append(AL.A(27051));
                sb.AppendFormat(AL.A(27142), agendaManagerInfo.System.SelectionFromDate.Subtract(unixEpoch).TotalMilliseconds);
                sb.AppendFormat(AL.A(27286), agendaManagerInfo.Context == null ? "" : agendaManagerInfo.Context.Id);
                sb.AppendFormat(AL.A(27389), agendaManagerInfo.Member == null ? "" : agendaManagerInfo.Member.Id);
                sb.Append(AL.A(25755));
                sb.Append(AL.A(27494));
            }
            catch(Exception ex) { Tools.Log(AL.A(27529) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        /// <summary>
        /// Both bounds are emitted as epoch milliseconds and also shown as formatted dates.
        /// SelectionToDate is the exclusive bound, so the shown end date is one day after the last
        /// selected day.
        /// </summary>
        string BuildPeriodNavigation() {
            StringBuilder sb = new StringBuilder();
            try {
                sb.Append(AL.A(26399));
                sb.Append(AL.A(27564));
                sb.Append(AL.A(27679));
                sb.Append(AL.A(27748));
                sb.AppendFormat(AL.A(28120), agendaManagerInfo.System.SelectionFromDate.Subtract(unixEpoch).TotalMilliseconds);
                sb.AppendFormat(AL.A(28280), agendaManagerInfo.System.SelectionToDate.Subtract(unixEpoch).TotalMilliseconds);
                sb.AppendFormat(AL.A(27286), agendaManagerInfo.Context == null ? "" : agendaManagerInfo.Context.Id);
                sb.AppendFormat(AL.A(27389), agendaManagerInfo.Member == null ? "" : agendaManagerInfo.Member.Id);
                sb.AppendFormat(AL.A(28432));
                sb.AppendFormat(AL.A(28517), agendaManagerInfo.System.SelectionFromDate.ToString(AL.A(29039)));
                sb.AppendFormat(AL.A(29060));
                sb.AppendFormat(AL.A(29141), agendaManagerInfo.System.SelectionToDate.ToString(AL.A(29039)));
                sb.Append(AL.A(25755));
                sb.Append(AL.A(27494));
            }
            catch(Exception ex) { Tools.Log(AL.A(27529) + ex, Tools.LogType.Info); }
            return sb.ToString();
        }
        /// <summary>
        /// Picks the content by the lowercased value of the key defaulted in InitializeAgenda,
        /// then, for three of those values, by a second key. Any combination that matches nothing
        /// yields an empty string.
        /// </summary>
        string BuildContent() {
            StringBuilder sb = new StringBuilder();
            if (agendaManagerInfo.System.UrlCommands.ContainsKey(AL.A(499))) {
                if (agendaManagerInfo.System.UrlCommands[AL.A(499)].ToLower() == AL.A(20025)) {
                    sb.Append(J());
                }
                else if (agendaManagerInfo.System.UrlCommands[AL.A(499)].ToLower() == AL.A(523)) {
                    // The second key is read without a ContainsKey check; when it is absent,
                    // KeyNotFoundException reaches ApplyTemplate's catch and the content
                    // placeholder stays in the page.
                    if (agendaManagerInfo.System.UrlCommands[AL.A(29647)].ToLower() == AL.A(29654)) {
                        sb.Append(K());
                    }
                    else if (agendaManagerInfo.System.UrlCommands[AL.A(29647)].ToLower() == AL.A(29669)) {
                        sb.Append(N());
                    }
                }
                else if (agendaManagerInfo.System.UrlCommands[AL.A(499)].ToLower() == AL.A(581)) {
                    if (agendaManagerInfo.System.UrlCommands[AL.A(29647)].ToLower() == AL.A(29654)) {
                        sb.Append(L());
                    }
                    else if (agendaManagerInfo.System.UrlCommands[AL.A(29647)].ToLower() == AL.A(29669)) {
                        sb.Append(N());
                    }
                }
                else if (agendaManagerInfo.System.UrlCommands[AL.A(499)].ToLower() == AL.A(551)) {
                    if (agendaManagerInfo.System.UrlCommands[AL.A(29647)].ToLower() == AL.A(29654)) {
                        sb.Append(M());
                    }
                    else if (agendaManagerInfo.System.UrlCommands[AL.A(29647)].ToLower() == AL.A(29678)) {
                        // O() is called before J() is appended, and nothing from O() is added to
                        // the builder.
                        O();
                        sb.Append(J());
                    }
                }
            }
            return sb.ToString();
        }
    }
}
