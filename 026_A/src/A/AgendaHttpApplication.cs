/*
 * Serves HTTP requests for an appointments agenda. HandleRequest turns the URL segments after the
 * first two into a route name and, when rootPath is set, into a file path under that root. It
 * hands existing files to a StaticFilesProcessor, except files with two page extensions, and
 * merges body lines of one verb into the parameters dictionary. It then sends those page files to
 * SendAgendaPage, or routes by route name and an action parameter to the page builders and
 * handlers. SendContextPage, SendAppointmentsPage and SendAppointmentForm build text with a
 * StringBuilder from fixed AL.A strings, adminAccess data and a stored-procedure result, and send
 * it once through request.Response.SendText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using ZalriRex.Data;
using ZalriRex.ApplicationServer;
using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer.Applications;
using ZalriRex.ApplicationServer.Configuration;

namespace A
{
	internal partial class AgendaServer : BaseApplication
	{
		private ZalriRex.AgendaServer.AgendaManagerInfo agendaManagerInfo = null;

		/// <summary>
		/// Used by SendAppointmentsPage to open a connection with no initial catalog for a context
		/// id, and then to name the database to switch to for that same context.
		/// </summary>
		private DBConnectionProperties connectionProperties;

		/// <summary>
		/// Resolves appointment contexts and members by id and lists all contexts; every page
		/// builder below reads from it.
		/// </summary>
		private AdminAccess adminAccess;

		private DispatcherClient dispatcherClient;

		/// <summary>
		/// Created on the first static-file request with rootPath and defaultDocument, then reused
		/// by later requests.
		/// </summary>
		private StaticFilesProcessor staticFilesProcessor;

		private char listSeparator = ',';

		private DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

		private Dictionary<string, Belnolia.Agenda.IAgendaLink> agendaLinks = new Dictionary<string, Belnolia.Agenda.IAgendaLink>();

		private Dictionary<string, List<Belnolia.Agenda.IInfoTarget>> infoTargets = new Dictionary<string, List<Belnolia.Agenda.IInfoTarget>>();

		/// <summary>
		/// When null or empty, HandleRequest does no file lookup and only builds the route name
		/// from the URL.
		/// </summary>
		private string rootPath;

		private string defaultDocument;

		private HttpDomainSettings httpDomainSettings;

		private ZalriRex.ApplicationServer.IApplicationDefinition applicationDefinition;

		/// <summary>
		/// Only the settings are kept; the domain argument is not stored by this constructor.
		/// </summary>
		public AgendaServer(ZalriRex.ApplicationServer.IDomain domain, ZalriRex.ApplicationServer.Configuration.HttpDomainSettings settings)
		{
			httpDomainSettings = settings;
		}

		private static char[] ampersandSeparator = new char[1]
		{
			'&'
		};

		/// <summary>
		/// Used with a split count of 2, so only the first '=' separates key from value: "note=a=b"
		/// gives key "note" and value "a=b".
		/// </summary>
		private static char[] equalsSeparator = new char[1]
		{
			'='
		};

		/// <summary>
		/// Gets the route name and optional file path from the URL and merges body parameters into
		/// parameters, which may be null on entry. It then dispatches. selectMember decides whether
		/// a request with no known action gets the context picker or the slot page for member
		/// alone.
		/// </summary>
		private void HandleRequest(ZalriRex.ApplicationServer.IHttpRequest request, bool selectMember, AppointmentsMember member, SortedDictionary<string, string> parameters)
		{
			// Starts at the configured root and is extended by one path part per URL segment.
			string sRootPath = this.rootPath;
			string routeName = string.Empty;
			ZalriRex.AgendaServer.Tools.Log(string.Format(AL.A(318), request.Url.ToString()), ZalriRex.AgendaServer.Tools.LogType.Info);
			if (!string.IsNullOrEmpty(sRootPath))
			{
				// Segments 0 and 1 are skipped, so the walk starts at the third segment, and the
				// first segment starting with the AL.A(351) marker stops it, so everything from
				// that segment on is left out of both the path and the route name in routeName.
				for (int i = 2; i < request.Url.Segments.Length; i++)
				{
					if (request.Url.Segments[i].StartsWith(AL.A(351)))
					{
						break;
					}
					// Segments keep their trailing slash, so for segments "/", "app/", "agenda/",
					// "list" the route name becomes "agenda/list".
					routeName += request.Url.Segments[i];
					// Forward slashes are turned into backslashes before combining, so "agenda/"
					// is added as the directory part "agenda\".
					sRootPath = Path.Combine(sRootPath, request.Url.Segments[i].Replace('/', '\\'));
				}
				// A segment such as ".." or a rooted path can move the combined path outside
				// rootPath; IsWithinRoot compares normalised full paths and such requests get 404.
				if (!IsWithinRoot(this.rootPath, sRootPath))
				{
					request.Reject(404);
					return;
				}
				// Existing files other than the two page extensions are served as static files and
				// end the request here; page files fall through so they can be rendered after the
				// body is parsed.
				if (File.Exists(sRootPath) && !sRootPath.ToLower().EndsWith(AL.A(354)) && !sRootPath.ToLower().EndsWith(AL.A(365)))
				{
					if (staticFilesProcessor == null)
					{
						staticFilesProcessor = new StaticFilesProcessor(rootPath, defaultDocument);
					}
					staticFilesProcessor.ProcessRequest(request);
					return;
				}
			}
			else
			{
				// Same walk without a root, building only the route name; sRootPath stays null or
				// empty, so the File.Exists checks below return false.
				for (int i = 2; i < request.Url.Segments.Length; i++)
				{
					if (request.Url.Segments[i].StartsWith(AL.A(351)))
					{
						break;
					}
					routeName += request.Url.Segments[i];
				}
			}
			// One UTC timestamp string, formatted by AL.A(374), is written into two response
			// headers so both carry the same instant.
			string value = DateTime.UtcNow.ToString(AL.A(374));
			request.Response.Headers.Add(AL.A(377), value);
			request.Response.Headers.Add(AL.A(386), AL.A(413));
			request.Response.Headers.Add(AL.A(430), value);
			string body = null;
			string[] bodyLines = new string[0];
			// The body is read only for the verb AL.A(445). It waits up to 5000 ms for the request
			// to complete; on timeout the body is ignored and parameters keep whatever they held
			// on entry.
			if (request.Verb.Equals(AL.A(445), StringComparison.OrdinalIgnoreCase))
			{
				if (request.WaitForCompletion(5000))
				{
					if (request.RawData != null)
					{
						body = Encoding.Default.GetString(request.RawData);
						// Trailing CR and LF are trimmed, then the text is split on either
						// character with empty entries dropped: "a=1\r\nb=2\r\n" gives "a=1" and
						// "b=2".
						bodyLines = body.TrimEnd(new char[2]
						{
							'\r',
							'\n'
						}).Split(new char[2]
						{
							'\r',
							'\n'
						}, StringSplitOptions.RemoveEmptyEntries);
						// When parameter AL.A(454) has the value AL.A(461), each whole line is
						// unescaped before splitting; a line that fails to unescape is kept as it
						// was.
						if (parameters != null && parameters.ContainsKey(AL.A(454)))
						{
							if (parameters[AL.A(454)] == AL.A(461))
							{
								for (int j = 0; j < bodyLines.Length; j++)
								{
									try
									{
										bodyLines[j] = Uri.UnescapeDataString(bodyLines[j]);
									}
									catch
									{
									}
								}
							}
						}
					}
					// A dictionary is created only when there are lines. With no lines the loop
					// below does nothing and a null parameters stays null, which the routing below
					// tests for.
					if (bodyLines.Length != 0 && parameters == null)
					{
						parameters = new SortedDictionary<string, string>();
					}
					foreach (string line in bodyLines)
					{
						string[] pair = line.Split(equalsSeparator, 2);
						// Keys are lowercased and the first value wins. An entry already in
						// parameters, or an earlier line with the same key, is never overwritten,
						// so "a=1" followed by "a=2" keeps 1.
						if (!parameters.ContainsKey(pair[0].ToLowerInvariant()))
						{
							if (pair.Length > 1)
							{
								try
								{
									// The value is unescaped where possible; if unescaping throws,
									// the raw value is stored instead.
									parameters.Add(pair[0].ToLowerInvariant(), Uri.UnescapeDataString(pair[1]));
								}
								catch
								{
									parameters.Add(pair[0].ToLowerInvariant(), pair[1]);
								}
							}
							else
							{
								// A line with no '=' becomes a key with an empty value.
								parameters.Add(pair[0].ToLowerInvariant(), "");
							}
						}
					}
				}
			}
			// Page files are read whole and rendered with the merged parameters.
			if (File.Exists(sRootPath) && (sRootPath.ToLower().EndsWith(AL.A(354)) || sRootPath.ToLower().EndsWith(AL.A(365))))
			{
				string sourceCode = File.ReadAllText(sRootPath);
				SendAgendaPage(sourceCode, request, selectMember, member, parameters);
			}
			else if (routeName.Equals(AL.A(468), StringComparison.OrdinalIgnoreCase))
			{
				// With no parameters at all, selectMember picks between the context picker and the
				// slot page for the given member alone.
				if (parameters == null)
				{
					if (selectMember)
					{
						SendContextPage(request, selectMember, member, parameters);
					}
					else
					{
						SendAppointmentsPage(request, selectMember, new AppointmentsMember[1]
						{
							member
						}, parameters);
					}
				}
				else if (parameters.ContainsKey(AL.A(499)))
				{
					// The action value in AL.A(499) is matched case-insensitively. An unrecognised
					// action falls back to the same picker-or-slot-page choice as no action.
					if (parameters[AL.A(499)].Equals(AL.A(508), StringComparison.OrdinalIgnoreCase))
					{
						SendAppointmentForm(request, selectMember, member, parameters);
					}
					else if (parameters[AL.A(499)].Equals(AL.A(523), StringComparison.OrdinalIgnoreCase))
					{
						D(request, selectMember, member, parameters);
					}
					else if (parameters[AL.A(499)].Equals(AL.A(530), StringComparison.OrdinalIgnoreCase))
					{
						G(request, selectMember, member, parameters);
					}
					else if (parameters[AL.A(499)].Equals(AL.A(551), StringComparison.OrdinalIgnoreCase))
					{
						ProcessAppointment(request, selectMember, member, parameters);
					}
					else if (parameters[AL.A(499)].Equals(AL.A(564), StringComparison.OrdinalIgnoreCase))
					{
						E(request, selectMember, member, parameters);
					}
					else if (parameters[AL.A(499)].Equals(AL.A(581), StringComparison.OrdinalIgnoreCase))
					{
						F(request, selectMember, member, parameters);
					}
					else if (selectMember)
					{
						SendContextPage(request, selectMember, member, parameters);
					}
					else
					{
						SendAppointmentsPage(request, selectMember, new AppointmentsMember[1]
						{
							member
						}, parameters);
					}
				}
				else if (selectMember)
				{
					SendContextPage(request, selectMember, member, parameters);
				}
				else
				{
					SendAppointmentsPage(request, selectMember, new AppointmentsMember[1]
					{
						member
					}, parameters);
				}
			}
			else
			{
				// A second route lists appointments; any other route is answered with 404.
				if (routeName.Equals(AL.A(590), StringComparison.OrdinalIgnoreCase))
				{
					ListAppointments(request, selectMember, member, parameters);
				}
				else
				{
					request.Reject(404);
				}
			}
		}

		/// <summary>
		/// Both paths are made absolute and stripped of trailing separators before comparing,
		/// case-insensitively. Requiring root plus a separator as the prefix keeps root "C:\site"
		/// from matching "C:\site2". Any exception from GetFullPath, such as illegal path
		/// characters, counts as outside and returns false.
		/// </summary>
		private static bool IsWithinRoot(string root, string path)
		{
			try
			{
				string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Resolves a context and a member from parameters and sends the slot page when both
		/// resolve. Otherwise it builds a picker listing every context and the members of the
		/// selected one. An exception during resolution, including a null parameters dictionary, is
		/// swallowed and the picker is built instead.
		/// </summary>
		private void SendContextPage(ZalriRex.ApplicationServer.IHttpRequest request, bool selectMember, AppointmentsMember member, SortedDictionary<string, string> parameters)
		{
			StringBuilder stringBuilder = new StringBuilder();
			AppointmentsContext appointmentsContext = null;
			AppointmentsMember appointmentsMember = null;
			try
			{
				if (parameters.ContainsKey(AL.A(609)))
				{
					appointmentsContext = adminAccess.GetAppointmentsContext(parameters[AL.A(609)]);
				}
				if (parameters.ContainsKey(AL.A(624)))
				{
					// The member value AL.A(637) stands for every member of the context and
					// resolves to the context's first member, so it needs the context resolved
					// first.
					appointmentsMember = ((!parameters[AL.A(624)].Equals(AL.A(637), StringComparison.OrdinalIgnoreCase)) ? adminAccess.GetAppointmentsMember(parameters[AL.A(624)]) : appointmentsContext.Members[0]);
				}
				// When both a context and a member are resolved, the slot page is sent here and
				// the method returns without building the picker page below.
				if (appointmentsMember != null && appointmentsContext != null)
				{
					if (parameters[AL.A(624)].Equals(AL.A(637), StringComparison.OrdinalIgnoreCase))
					{
						// For AL.A(637) the slot page gets all members of the context; otherwise
						// it gets only the named member.
						SendAppointmentsPage(request, selectMember, appointmentsContext.Members.ToArray(), parameters);
					}
					else
					{
						SendAppointmentsPage(request, selectMember, new AppointmentsMember[1]
						{
							appointmentsMember
						}, parameters);
					}
					return;
				}
			}
			catch
			{
			}
			try
			{
				stringBuilder.AppendLine(AL.A(644));
				stringBuilder.AppendLine(AL.A(769));
				stringBuilder.AppendLine(AL.A(856));
				stringBuilder.AppendLine(AL.A(871));
				stringBuilder.AppendLine(AL.A(976));
				stringBuilder.AppendLine(AL.A(1081));
				stringBuilder.AppendLine(AL.A(1255));
				stringBuilder.AppendLine(AL.A(1380));
				stringBuilder.AppendLine(AL.A(1397));
				stringBuilder.AppendLine(AL.A(1412));
				stringBuilder.AppendLine(AL.A(1412));
				stringBuilder.AppendLine(AL.A(1423));
				stringBuilder.AppendLine(AL.A(1508));
				stringBuilder.AppendLine(AL.A(1722));
				// With no context resolved from parameters, the first listed context becomes the
				// selected one, and its members are the ones listed below.
				if (adminAccess.AppointmentsContexts.Length != 0)
				{
					stringBuilder.AppendLine(AL.A(1783));
					AppointmentsContext[] appointmentsContexts = adminAccess.AppointmentsContexts;
					foreach (AppointmentsContext appointmentsContext2 in appointmentsContexts)
					{
						if (appointmentsContext == null)
						{
							appointmentsContext = appointmentsContext2;
						}
						string contextSelected = "";
						// Only the option whose id equals the selected context id gets the
						// AL.A(1943) marker; the member list below uses the same marker.
						if (appointmentsContext.Id == appointmentsContext2.Id)
						{
							contextSelected = AL.A(1943);
						}
						stringBuilder.AppendLine(string.Format(AL.A(1960), appointmentsContext2.Id, contextSelected, appointmentsContext2.Description));
					}
					stringBuilder.AppendLine(AL.A(2041));
					stringBuilder.AppendLine(AL.A(1412));
					stringBuilder.AppendLine(AL.A(1412));
					if (appointmentsContext.Members.Count > 0)
					{
						stringBuilder.AppendLine(AL.A(2060));
						stringBuilder.AppendLine(AL.A(2117));
						stringBuilder.AppendLine(AL.A(2186));
						foreach (AppointmentsMember item in appointmentsContext.Members)
						{
							string memberSelected = "";
							if (appointmentsMember != null)
							{
								if (appointmentsMember.Id == item.Id)
								{
									memberSelected = AL.A(1943);
								}
							}
							stringBuilder.AppendLine(string.Format(AL.A(1960), item.Id, memberSelected, item.Description));
						}
						stringBuilder.AppendLine(AL.A(2041));
						stringBuilder.AppendLine(AL.A(1412));
					}
					else
					{
						stringBuilder.AppendLine(AL.A(2267));
					}
				}
				else
				{
					stringBuilder.AppendLine(AL.A(2348));
				}
				stringBuilder.AppendLine(AL.A(1412));
				stringBuilder.AppendLine(AL.A(2419));
				stringBuilder.AppendLine(AL.A(1412));
				stringBuilder.AppendLine(AL.A(2506));
				stringBuilder.AppendLine(AL.A(2521));
				stringBuilder.AppendLine(AL.A(2679));
				stringBuilder.AppendLine(AL.A(2833));
				stringBuilder.AppendLine(AL.A(2989));
				stringBuilder.AppendLine(AL.A(3153));
				stringBuilder.AppendLine(AL.A(3309));
				stringBuilder.AppendLine(AL.A(3326));
				// The page is sent once, at the end; any exception while building it is swallowed
				// and no response is sent from this method.
				request.Response.SendText(stringBuilder.ToString(), AL.A(354));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Renders all slots for the given members from one stored procedure, grouped into sections
		/// and per-day tables. contextId ends up as the last member's context. Member ids are
		/// joined with AL.A(3341), so ids 3, 7, 9 become "3", separator, "7", separator, "9".
		/// </summary>
		private void SendAppointmentsPage(ZalriRex.ApplicationServer.IHttpRequest request, bool selectMember, AppointmentsMember[] members, SortedDictionary<string, string> parameters)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine(AL.A(644));
			stringBuilder.AppendLine(AL.A(769));
			stringBuilder.AppendLine(AL.A(856));
			stringBuilder.AppendLine(AL.A(871));
			stringBuilder.AppendLine(AL.A(976));
			stringBuilder.AppendLine(AL.A(1081));
			stringBuilder.AppendLine(AL.A(1255));
			stringBuilder.AppendLine(AL.A(1380));
			stringBuilder.AppendLine(AL.A(1397));
			stringBuilder.AppendLine(AL.A(1412));
			stringBuilder.AppendLine(AL.A(1412));
			stringBuilder.AppendLine(AL.A(1423));
			string contextId = "";
			string memberIds = "";
			for (int i = 0; i < members.Length; i++)
			{
				contextId = members[i].Context;
				memberIds = ((i + 1 != members.Length) ? (memberIds + members[i].Id + AL.A(3341)) : (memberIds + members[i].Id));
			}
			// The connection opens without an initial catalog and switches database after opening.
			// An exception from Open happens before the try blocks and reaches the caller without
			// a response.
			SqlConnection sqlConnection = connectionProperties.CreateConnectionNoInitialCatalog(contextId);
			SqlConnectionExtension.MonitorConnection(sqlConnection);
			sqlConnection.Open();
			try
			{
				sqlConnection.ChangeDatabase(connectionProperties.GetInitialCatalog(contextId));
				SqlCommand sqlCommand = sqlConnection.CreateCommand();
				sqlCommand = sqlConnection.CreateCommand();
				sqlCommand.CommandType = CommandType.StoredProcedure;
				sqlCommand.CommandText = AL.A(3344);
				// The range from 1900 to 3000 is passed so the procedure is not narrowed by date.
				sqlCommand.Parameters.AddWithValue(AL.A(3381), new DateTime(1900, 1, 1));
				sqlCommand.Parameters.AddWithValue(AL.A(3400), new DateTime(3000, 1, 1));
				sqlCommand.Parameters.AddWithValue(AL.A(3415), memberIds);
				SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
				if (parameters == null)
				{
					parameters = new SortedDictionary<string, string>();
				}
				// The context id is added only when absent, so the heading lookup below always has
				// a key; a context id already in parameters is kept.
				if (!parameters.ContainsKey(AL.A(609)))
				{
					parameters.Add(AL.A(609), contextId);
				}
				try
				{
					stringBuilder.AppendLine(string.Format(AL.A(3432), adminAccess.GetAppointmentsContext(parameters[AL.A(609)]).Description));
					string b = "";
					string b2 = "";
					bool firstRow = true;
					// A new section starts whenever column AL.A(3473) changes and a new day table
					// whenever AL.A(3837) changes. Grouping looks only at the previous row, so
					// values that return after a different one start a new section or table.
					for (int j = 0; sqlDataReader.Read(); j++)
					{
						if (b != sqlDataReader[AL.A(3473)].ToString())
						{
							string newLine = AL.A(3490);
							// firstRow is true only before the first row, so no closing markup is
							// written ahead of the first section.
							if (!firstRow)
							{
								stringBuilder.AppendLine(newLine);
							}
							string newLine2 = AL.A(3511);
							stringBuilder.AppendLine(string.Format(newLine2, sqlDataReader[AL.A(3628)].ToString()));
							b = sqlDataReader[AL.A(3473)].ToString();
							stringBuilder.AppendFormat(AL.A(3641), contextId, b, '"');
						}
						if (b2 != sqlDataReader[AL.A(3837)].ToString())
						{
							string newLine3 = AL.A(3856);
							if (!firstRow)
							{
								stringBuilder.AppendLine(newLine3);
							}
							firstRow = false;
							b2 = sqlDataReader[AL.A(3837)].ToString();
							DateTime dateTime = (DateTime)sqlDataReader[AL.A(3873)];
							string value = AL.A(3892);
							stringBuilder.AppendLine(string.Format(value, dateTime.ToShortDateString()));
							stringBuilder.AppendLine(AL.A(3971));
							stringBuilder.AppendLine(AL.A(4082));
							stringBuilder.AppendLine(AL.A(4149));
							stringBuilder.AppendLine(AL.A(4248));
							stringBuilder.AppendLine(AL.A(4355));
							stringBuilder.AppendLine(AL.A(4458));
							stringBuilder.AppendLine(AL.A(4561));
							stringBuilder.AppendLine(AL.A(4670));
							stringBuilder.AppendLine(AL.A(4812));
							// j is reset for each new table and the row below uses that value; the
							// loop increment then makes the next row odd. So the first row of
							// every table gets the AL.A(4831) text, the second gets "", and so on.
							j = 0;
						}
						string text4 = AL.A(4831);
						if (j % 2 == 1)
						{
							text4 = "";
						}
						try
						{
							stringBuilder.AppendLine(AL.A(4840));
							// A row with an empty AL.A(4887) value gets markup carrying contextId,
							// the section value and the row's AL.A(5425) value; other rows get
							// fixed markup only.
							if (string.IsNullOrEmpty(sqlDataReader[AL.A(4887)].ToString()))
							{
								string format = AL.A(4908);
								stringBuilder.AppendFormat(format, text4);
								stringBuilder.AppendFormat(AL.A(4975));
								stringBuilder.AppendFormat(AL.A(5133), text4, '"', contextId, b, sqlDataReader[AL.A(5425)].ToString());
								stringBuilder.AppendFormat(AL.A(5452), text4, '"', contextId, b, sqlDataReader[AL.A(5425)].ToString());
								stringBuilder.AppendFormat(AL.A(5734));
							}
							else
							{
								stringBuilder.AppendFormat(AL.A(4908), text4);
								stringBuilder.AppendFormat(AL.A(5753));
								stringBuilder.AppendFormat(AL.A(5917));
								stringBuilder.AppendFormat(AL.A(6071));
								stringBuilder.AppendFormat(AL.A(5734));
							}
							DateTime dateTime2 = (DateTime)sqlDataReader[AL.A(3873)];
							stringBuilder.AppendLine(string.Format(AL.A(6217), text4, dateTime2.ToShortTimeString()));
							dateTime2 = (DateTime)sqlDataReader[AL.A(6320)];
							stringBuilder.AppendLine(string.Format(AL.A(6217), text4, dateTime2.ToString()));
							string text5 = sqlDataReader[AL.A(6335)].ToString();
							// Empty values in the two columns below are shown as AL.A(6352).
							if (string.IsNullOrEmpty(text5))
							{
								text5 = AL.A(6352);
							}
							stringBuilder.AppendLine(string.Format(AL.A(6365), text4, text5));
							text5 = sqlDataReader[AL.A(6446)].ToString();
							if (string.IsNullOrEmpty(text5))
							{
								text5 = AL.A(6352);
							}
							stringBuilder.AppendLine(string.Format(AL.A(6365), text4, text5));
							stringBuilder.AppendLine(string.Format(AL.A(6469), text4, sqlDataReader[AL.A(5425)].ToString()));
							stringBuilder.AppendLine(AL.A(6592));
						}
						catch (Exception ex)
						{
							// A failing row is logged and its remaining output skipped, so that
							// row's markup may be incomplete; the loop continues with the next
							// row.
							BaseApplication.Monitoring.Log(AL.A(6603) + ((ex != null) ? ex.ToString() : null));
						}
					}
					// The last table is closed only when at least one row opened one.
					if (!firstRow)
					{
						stringBuilder.AppendLine(AL.A(3856));
					}
					stringBuilder.AppendLine(AL.A(6664));
					request.Response.SendText(stringBuilder.ToString(), AL.A(354));
				}
				catch (Exception ex)
				{
					// Errors after the reader was opened are logged, and the page built so far is
					// closed and sent; the reader is still closed in finally.
					BaseApplication.Monitoring.Log(AL.A(6693) + ((ex != null) ? ex.ToString() : null));
					stringBuilder.AppendLine(AL.A(6664));
					request.Response.SendText(stringBuilder.ToString(), AL.A(354));
				}
				finally
				{
					sqlDataReader.Close();
				}
			}
			catch (Exception ex)
			{
				// Errors from the database switch or ExecuteReader are logged and a partial page
				// is sent; the connection is closed in finally either way.
				BaseApplication.Monitoring.Log(AL.A(6756) + ((ex != null) ? ex.ToString() : null));
				stringBuilder.AppendLine(AL.A(6664));
				request.Response.SendText(stringBuilder.ToString(), AL.A(354));
			}
			finally
			{
				sqlConnection.Close();
			}
		}

		/// <summary>
		/// Builds the appointment form for the member and context named in parameters. It answers
		/// 400 when neither resolves and 500 when resolving throws, with the exception logged.
		/// </summary>
		private void SendAppointmentForm(ZalriRex.ApplicationServer.IHttpRequest request, bool selectMember, AppointmentsMember member, SortedDictionary<string, string> parameters)
		{
			StringBuilder stringBuilder = new StringBuilder();
			AppointmentsContext appointmentsContext = null;
			AppointmentsMember appointmentsMember = null;
			try
			{
				if (parameters.ContainsKey(AL.A(609)))
				{
					appointmentsContext = adminAccess.GetAppointmentsContext(parameters[AL.A(609)]);
				}
				if (parameters.ContainsKey(AL.A(624)))
				{
					appointmentsMember = adminAccess.GetAppointmentsMember(parameters[AL.A(624)]);
				}
				if (appointmentsContext == null && appointmentsMember == null)
				{
					request.Reject(400, AL.A(6815));
				}
			}
			catch (Exception ex)
			{
				BaseApplication.Monitoring.Log(AL.A(6882) + ((ex != null) ? ex.ToString() : null));
				request.Reject(500, AL.A(6961));
			}
			try
			{
				stringBuilder.AppendLine(AL.A(644));
				stringBuilder.AppendLine(AL.A(769));
				stringBuilder.AppendLine(AL.A(856));
				stringBuilder.AppendLine(AL.A(871));
				stringBuilder.AppendLine(AL.A(7016));
				stringBuilder.AppendLine(AL.A(7117));
				stringBuilder.AppendLine(AL.A(7365));
				stringBuilder.AppendLine(AL.A(7531));
				stringBuilder.AppendLine(AL.A(7713));
				stringBuilder.AppendLine(AL.A(7877));
				stringBuilder.AppendLine(AL.A(7998));
				stringBuilder.AppendLine(AL.A(8061));
				stringBuilder.AppendLine(AL.A(8094));
				stringBuilder.AppendLine(AL.A(8123));
				stringBuilder.AppendLine(AL.A(8170));
				stringBuilder.AppendLine(AL.A(8181));
				stringBuilder.AppendLine(AL.A(8214));
				stringBuilder.AppendLine(AL.A(8269));
				stringBuilder.AppendLine(AL.A(8473));
				stringBuilder.AppendLine(AL.A(8619));
				stringBuilder.AppendLine(AL.A(8680));
				stringBuilder.AppendLine(AL.A(8735));
				stringBuilder.AppendLine(AL.A(8828));
				stringBuilder.AppendLine(AL.A(8947));
				stringBuilder.AppendLine(AL.A(9085));
				stringBuilder.AppendLine(AL.A(9142));
				stringBuilder.AppendLine(AL.A(9193));
				stringBuilder.AppendLine(AL.A(9280));
				stringBuilder.AppendLine(AL.A(9391));
				stringBuilder.AppendLine(AL.A(9402));
				stringBuilder.AppendLine(AL.A(1380));
				stringBuilder.AppendLine(AL.A(9421));
				stringBuilder.AppendLine(AL.A(9502));
				stringBuilder.AppendLine(AL.A(9525));
				// The member and context descriptions fill the heading, and their ids are written
				// into the form markup on the next lines.
				stringBuilder.AppendFormat(AL.A(9626), appointmentsMember.Description, appointmentsContext.Description);
				stringBuilder.AppendLine(AL.A(9729));
				stringBuilder.AppendFormat(AL.A(10025), appointmentsMember.Id);
				stringBuilder.AppendFormat(AL.A(10132), appointmentsContext.Id);
				stringBuilder.AppendLine(AL.A(10241));
				stringBuilder.AppendLine(AL.A(10375));
				stringBuilder.AppendLine(AL.A(10500));
				stringBuilder.AppendLine(AL.A(10617));
				stringBuilder.AppendLine(AL.A(10759));
				stringBuilder.AppendLine(AL.A(10782));
				stringBuilder.AppendLine(AL.A(10807));
				stringBuilder.AppendLine(AL.A(10930));
				stringBuilder.AppendLine(AL.A(11049));
				stringBuilder.AppendLine(AL.A(10782));
				stringBuilder.AppendLine(AL.A(11076));
				stringBuilder.AppendLine(AL.A(11230));
				stringBuilder.AppendLine(AL.A(11049));
				stringBuilder.AppendLine(AL.A(11376));
				stringBuilder.AppendLine(AL.A(10759));
				stringBuilder.AppendLine(AL.A(10782));
				stringBuilder.AppendLine(AL.A(11401));
				stringBuilder.AppendLine(AL.A(11537));
				stringBuilder.AppendLine(AL.A(11689));
				stringBuilder.AppendLine(AL.A(11816));
				stringBuilder.AppendLine(AL.A(11049));
				stringBuilder.AppendLine(AL.A(10782));
				stringBuilder.AppendLine(AL.A(11976));
				stringBuilder.AppendLine(AL.A(12108));
				stringBuilder.AppendLine(AL.A(12252));
				stringBuilder.AppendLine(AL.A(12390));
				stringBuilder.AppendLine(AL.A(11049));
				stringBuilder.AppendLine(AL.A(11376));
				stringBuilder.AppendLine(AL.A(12546));
				stringBuilder.AppendLine(AL.A(12565));
				stringBuilder.AppendLine(AL.A(12662));
				stringBuilder.AppendLine(AL.A(12838));
				stringBuilder.AppendLine(AL.A(12913));
				stringBuilder.AppendLine(AL.A(2506));
				stringBuilder.AppendLine(AL.A(6664));
				request.Response.SendText(stringBuilder.ToString(), AL.A(354));
			}
			catch (Exception ex)
			{
				// Any exception while building is logged, and the text built so far is closed with
				// AL.A(6664) and sent.
				BaseApplication.Monitoring.Log(AL.A(12994) + ((ex != null) ? ex.ToString() : null));
				stringBuilder.AppendLine(AL.A(6664));
				request.Response.SendText(stringBuilder.ToString(), AL.A(354));
			}
		}
	}
}
