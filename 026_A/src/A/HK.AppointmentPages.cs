/*
 * Builds HTML fragments for agenda pages from the shared agendaManagerInfo state, using
 * connectionProperties to reach the database of the current context and stored procedures to read
 * or change agenda items. J renders the appointment list for the selected member. K renders an
 * agent and customer detail panel whose cells are left for page scripts. L renders details of the
 * first selected appointment, and M renders a table of all selected appointments. N and O first
 * run an update or a removal when the force-unlock URL command parses as true, then return J's
 * list. Each database method opens its own connection and closes it in a finally block; failures
 * are logged through Monitoring.Log, and every method except J and K also returns them through E.
 */
using System;
using System.Data;
using System.Net;
using System.Text;
using ZalriRex.ApplicationServer;
using ZalriRex.AgendaServer;
using System.Data.SqlClient;
using ZalriRex.Data;
using ZalriRex.ApplicationServer.Diagnostics;

namespace A
{
	internal partial class AgendaServer : BaseApplication
	{
		/// <summary>
		/// Shows the list of appointments that can be selected for the selected member.
		/// </summary>
		/// <returns>Returns the list of appointments that can be selected for the selected member.</returns>
		string J()
		{
			// J hands back the HTML built so far on every handled path: early exits for a missing
			// Member or Context return only what was appended, and both catch blocks add a closing
			// table tag before returning the partial list.
			StringBuilder q = new StringBuilder();
			// Stays null when an early return happens before the connection is created; the
			// finally block then calls Close on null, which throws a NullReferenceException that
			// the empty catch swallows.
			SqlConnection s = null;
			try
			{
				q.Append(string.Concat(new object[] {
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						""}));
				// Both checks come before any connection is made, because the connection needs
				// Context.Id and the query needs Member.Id.
				if (this.agendaManagerInfo.Member == null) return q.ToString();
				if (this.agendaManagerInfo.Context == null) return q.ToString();
				//Create a new connection do not remove it is used at a a little bit further
				s = connectionProperties.CreateConnectionNoInitialCatalog(this.agendaManagerInfo.Context.Id);
				s.MonitorConnection();
				// ChangeDatabase only works on an open connection, so Open must come before
				// switching to the context's catalog.
				s.Open();
				s.ChangeDatabase(connectionProperties.GetInitialCatalog(this.agendaManagerInfo.Context.Id));
				//Append the start of the table
				q.Append("<table class=\"stylesmall\">");
				q.Append("<tr class=\"styletablesmallheader\">");
				q.Append("<td>Date</td>");
				q.Append("<td>Customer</td>");
				q.Append("<td>Description</td>");
				q.Append("<td>Phone</td>");
				q.Append("<td>Status</td>");
				q.Append("<td>Result</td>");
				q.Append("</tr>");
				SqlCommand c3 = s.CreateCommand();
				c3.CommandType = CommandType.StoredProcedure;
				c3.CommandText = "[void_agendaitems_sel_02]";
				c3.Parameters.AddWithValue("MemberId", this.agendaManagerInfo.Member.Id);
				// With date filtering on, the procedure receives both bounds from the system
				// selection; otherwise only FromDate is sent, set to today's date at local
				// midnight, and no ToDate parameter is added.
				if (this.agendaManagerInfo.System.FilterOnDate == true)
				{
					c3.Parameters.AddWithValue("FromDate", this.agendaManagerInfo.System.SelectionFromDate);
					c3.Parameters.AddWithValue("ToDate", this.agendaManagerInfo.System.SelectionToDate);
				}
				else
				{
					c3.Parameters.AddWithValue("FromDate", DateTime.Now.Date);
				}
				SqlDataReader r3 = c3.ExecuteReader();
				try
				{
					// lastindex holds the MemberId of the previous row and a new block starts only
					// when it differs, so rows with the same MemberId share one block only if the
					// procedure returns them next to each other.
					string lastindex = "";
					// first stays true until a row is read; it decides whether a previous block
					// must be closed and whether the closing tags after the loop are written.
					bool first = true;
					int i = 0;
					//Read all the appointments for each customer.
					while (r3.Read())
					{
						//When the customer has changed we add a new block
						if (lastindex != r3["MemberId"].ToString())
						{
							// Every block after the first closes the previous block's inner table
							// and opens a new wrapping row before writing its own header.
							if (!first)
							{
								q.AppendLine("</table></td></tr>");
								q.AppendLine("<tr class=\"styletablesmallitem\"><td colspan=\"6\">");
							}
							first = false;
							lastindex = r3["MemberId"].ToString();
							// The block title shows the short date of the block's first row only.
							DateTime dd2 = (DateTime)r3["ActDate"];
							q.AppendFormat("<table class=\"styleagendamemberlist\"><tr class=\"styletablesmallitem\"><td colspan=\"6\"><div class=\"styleagendatitle\"><img class=\"styleagendatitleleft\"><img class=\"styleagendatitleright\">{0}</div></td></tr>", dd2.ToShortDateString());
							q.AppendLine("<tr class=\"styletablesmallheader\"><td>ID</td><td>Customer</td><td>Description</td><td>Phone</td><td>Status</td><td>Result</td></tr>");
							q.AppendLine("<tr valign=\"bottom\"><td colspan=\"7\"><table style=\"width:100%; height:100%;\"><tbody>");
							// The stripe counter restarts for each block, so the first row of
							// every block gets the odd-row class.
							i = 0;
						}
						// Rows at even positions within a block get styletablerowodd and rows at
						// odd positions get no class, e.g. positions 0, 1, 2 give odd, none, odd.
						string row = "class=\"styletablerowodd\"";
						if (i % 2 == 1) row = "";
						// Each row has its own try, so a bad row, such as a DBNull in ActDate or
						// DateRequest failing the DateTime cast, is logged while the loop goes on;
						// markup appended for that row before the failure stays in the output and
						// i still advances.
						try
						{
							// Both branches write the same encoded phone cell; they differ only in
							// which pair of helpers is called with the phone number, chosen by
							// whether FirstName is empty.
							if (string.IsNullOrEmpty(r3["FirstName"].ToString()))
							{
								q.AppendFormat("<TR {0} >", row);
								q.AppendFormat("<td nowrap>{2}</td>", C(r3["CustomerPhone"].ToString()), D(r3["CustomerPhone"].ToString()), WebUtility.HtmlEncode(r3["CustomerPhone"].ToString()));
							}
							else
							{
								q.AppendFormat("<TR {0} >", row);
								q.AppendFormat("<td nowrap>{2}</TD>", this.A(r3["CustomerPhone"].ToString(), false), B(r3["CustomerPhone"].ToString(), false), WebUtility.HtmlEncode(r3["CustomerPhone"].ToString()));
							}
							// Text fields are HTML-encoded, and an empty result is replaced by a
							// non-breaking space so the cell is not rendered empty.
							string s1 = WebUtility.HtmlEncode(r3["Relation"].ToString());
							if (string.IsNullOrEmpty(s1)) s1 = "&nbsp;";
							q.AppendFormat("<td nowrap>{0}</TD>", s1);
							DateTime dd3 = (DateTime)r3["ActDate"];
							// Only the time part of ActDate is shown here, in parentheses, while
							// the date appears in the block title.
							q.AppendFormat("<td nowrap>({0})</TD>", dd3.ToShortTimeString());
							dd3 = (DateTime)r3["DateRequest"];
							q.AppendFormat("<td nowrap>{0}</TD>", dd3.ToString());
							q.AppendFormat("<td nowrap>{0}</TD>", "");
							s1 = WebUtility.HtmlEncode(r3["ActDesc"].ToString());
							if (string.IsNullOrEmpty(s1)) s1 = "&nbsp;";
							q.AppendFormat("<td NOWRAP>{0}</TD>", s1);
							s1 = WebUtility.HtmlEncode(r3["ResultDesc"].ToString());
							if (string.IsNullOrEmpty(s1)) s1 = "&nbsp;";
							q.AppendFormat("<td NOWRAP>{0}</TD>", s1);
							q.AppendFormat("<td NOWRAP>{0}</TD>", WebUtility.HtmlEncode(r3["CustomerPhone"].ToString()));

							q.AppendLine("</TR>");
						}
						catch (Exception e1)
						{
							Monitoring.Log("Critical exception  " + e1.ToString());
						}
						i++;
					}
					//We need to close the table
					if (!first)
					{
						q.Append("</table></td></tr>");
						q.Append("<tr class=\"styletablesmallitem\"><td colspan=\"5\">");
					}
					//Close the table
					q.Append("</table>");
					return q.ToString();
				}
				catch (Exception e2)
				{
					// A failure while reading still returns the rows built so far, closed with a
					// table tag; this finally closes the reader before the outer finally closes
					// the connection.
					Monitoring.Log("Critical exception  " + e2.ToString());
					q.Append("</table>");
					return q.ToString();
				}
				finally
				{
					// Errors from closing the reader are swallowed so they cannot replace the
					// returned HTML.
					try { r3.Close(); }
					catch { }
				}
			}
			catch (Exception e)
			{
				Monitoring.Log("Critical exception  " + e.ToString());
				q.Append("</table>");
				return q.ToString();
			}
			finally
			{
				try { s.Close(); }
				catch { }
			}
		}
		/// <summary>
		/// Builds a detail panel without any database access: it writes script variables holding
		/// the member and context ids, loads two scripts, and lays out labelled rows whose empty
		/// cells carry agent- and cust- ids for page scripts to fill. Member and Context are read
		/// without null checks, so a missing one throws inside the try, is logged, and only the
		/// markup appended before the failure is returned.
		/// </summary>
		private string K()
		{
			//Shows the customer info on the screen with the down shadow
			StringBuilder stringBuilder = new StringBuilder();
			try
			{
				stringBuilder.AppendLine("<FORM METHOD=\"post\">");
				stringBuilder.AppendLine("<script>");

				stringBuilder.AppendFormat("g_dialerkeySessionid = \"{0}\";", this.agendaManagerInfo.Member.Id);
				stringBuilder.AppendFormat("g_dialerkeyInstance = \"{0}\";", this.agendaManagerInfo.Context.Id);

				// doscroll is called only if it works; when the call throws, doscroll is assigned
				// null.
				stringBuilder.AppendLine("try{doscroll('right');}catch(e){var doscroll=null;}");
				stringBuilder.AppendLine("</script>\r\n<style></style>");

				stringBuilder.AppendLine("</FORM>");
				stringBuilder.AppendLine("<script src=\"datamanager2.js\"></script>");
				stringBuilder.AppendFormat("<tr valign=\"top\"><td class=\"type1\">Agent</td><td>{0}</TD></TR>", this.agendaManagerInfo.Member.Description);
				stringBuilder.AppendLine("<script src=\"act0_functions.js\"></script>");

				// The outer table is absolutely positioned to fill its container, 15 pixels below
				// the top.
				stringBuilder.AppendLine("<table cellspacing='1' cellpadding='5' class='stylesmall' style='position:absolute;left:0px;top:15px;width:100%;height:100%'>");

				//Agent details header
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type2\" colspan=\"2\">Agent details</td></TR>");

				//Agent details
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Contact</td><td><span id=\"agent-contact\"></span></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Status</td><td id=\"agent-communicatestatus\"><span id=\"agent-statustext\"></span></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Since</td><td><span id=\"agent-since\"></span></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">For</td><td><span id=\"agent-communicatefor\"></span></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Prediction</td><td id=\"agent-communicateprediction\"></TD></TR>");

				//Start customer detail
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type2\" colspan=\"2\">Agenda item</td></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\"><td class=\"type1\">Starting</td><td id=\"cust-agendaitem-star\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Ending</td><td id=\"cust-agendaitem-end\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type1\"><td colspan=\"2\">&nbsp;</td></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Notes</td><td id=\"cust-agendaitem-notes\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\"><td class=\"type2\" colspan=\"2\">&nbsp;</TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Duration</td><td id=\"cust-agendaitem-duration\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type1\"><td class=\"type1\">Billing</td><td id=\"cust-agendaitem-billing\"></TD></TR>");
				//Customer information
				stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type2\" colspan=\"2\">Customer</td></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type2><td class=type1>First Name</td><td id=\"cust-cbo_firstname\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type1><td class=type1>Last Name</td><td id=\"cust-cbo_lastname\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type2><td class=type1>Company</td><td id=\"cust-cp_label\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type1><td class=type1>ID</td><td id=\"cust-default-cbo_address8\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type2><td class=type1>Phone</td><td><a href=\"tel:\"></a></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type1><td class=type1>Other Phone</td><td id=\"cust-default-cbo_othertelephone\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type2><td class=type1>Fax</td><td id=\"cust-default-cbo_fax\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type1><td class=type1>Email</td><td id=\"cust-default-cbo_email\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type2><td class=type1>Company</td><td id=\"cust-default-cbo_company\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type1><td class=type1>Birthday</td><td id=\"cust-default-cbo_birthday_date_mdy\"></TD></TR>");
				stringBuilder.AppendLine("<tr valign=\"top\" class=type2><td class=type1>Comment</td><td id=\"cust-default-cbo_comment\"></TD></TR>");


				//Append the bottom of the screen that shadows the screen
				stringBuilder.AppendLine("<tr style=\"height:100%;\"><td class=\"type0\">");
				stringBuilder.AppendLine("<table style=\"width:100%; height:100%;\">");
				stringBuilder.AppendLine("<tbody>");
				stringBuilder.AppendLine("<tr valign=\"bottom\">");
				// The bottom shadow is three images: fixed left and right corners with a middle
				// image stretched to 100% width.
				stringBuilder.AppendLine("<td class=\"type0\"><img border=\"0\" src=\"convergence/tables/0000/bottomleft.gif\"></td>");
				stringBuilder.AppendLine("<td width=\"100%\" class=\"type0\"><img border=\"0\" src=\"convergence/tables/0000/bottom.gif\"></td>");
				stringBuilder.AppendLine("<td><img border=\"0\" src=\"convergence/tables/0000/bottomright.gif\"></td>");
				stringBuilder.AppendLine("</tr>");
				stringBuilder.AppendLine("</tbody>");
				stringBuilder.AppendLine("</table>");
				stringBuilder.AppendLine("</td></tr>");
				stringBuilder.AppendLine("</table>");

				//Close the open tags
				stringBuilder.AppendLine("</div></div>");
			}
			catch (Exception e1)
			{
				Monitoring.Log("Critical exception  " + e1.ToString());
				stringBuilder.Append("");
			}
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Renders the first selected appointment only: it reads that item through
		/// void_agendaitem_sel_01, exposes its ids and its timestamps in epoch milliseconds as
		/// script variables, and lists the fields split out of cbo_address8. When the procedure
		/// returns no row, the result is an empty string.
		/// </summary>
		private string L()
		{
			StringBuilder stringBuilder = new StringBuilder();
			SqlConnection s = null;
			string text = "none";
			// The Unix epoch with unspecified kind; subtracting it turns database dates into
			// milliseconds since the epoch for the page script.
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			try
			{
				// Guards run in this order, so an empty id list is reported before a missing
				// context or member; a null AppointmentIds throws here and ends in the Internal
				// error! path.
				if (this.agendaManagerInfo.System.AppointmentIds.Length == 0) return E("Invalid id (length 0)", text, "");
				if (this.agendaManagerInfo.Context == null) return E("ContextId not found!", text, "");
				if (this.agendaManagerInfo.Member == null) return E("Agent not found!", text, "");
				//Create a new connection do not remove it is used at a a little bit further
				s = connectionProperties.CreateConnectionNoInitialCatalog(this.agendaManagerInfo.Context.Id);
				s.MonitorConnection();
				s.Open();
				s.ChangeDatabase(connectionProperties.GetInitialCatalog(this.agendaManagerInfo.Context.Id));
				SqlCommand c3 = s.CreateCommand();
				c3.CommandType = CommandType.StoredProcedure;
				//Get basic information about the customer field
				c3.CommandText = "[void_agendaitem_sel_01]";
				// Only the first id is queried, even when several are selected.
				c3.Parameters.AddWithValue("ItemId", this.agendaManagerInfo.System.AppointmentIds[0]);

				SqlDataReader r3 = c3.ExecuteReader();
				if (r3.Read())
				{
					DateTime dateTimeCID = (DateTime)r3["ActDate"];
					DateTime dateTimeMD = (DateTime)r3["DateRequest"];
					string cbo_address8 = r3["cbo_address8"].ToString();
					// cbo_address8 is split on backslashes and only the second segment is parsed
					// further, by dashes: piece 0 is dropped, pieces 1 to 4 give table, date,
					// schedule and start time, and pieces 5 onward are joined with no separator
					// into the UID. For example X\a-T-D-S-F-U1-U2 gives T, D, S, F and UID U1U2.
					string[] partscbo_address8 = cbo_address8.Split('\\');
					string curTable = "";
					string curDate = "";
					string curScedule = "";
					string curTimeFrom = "";
					string curUID = "";
					if (partscbo_address8.Length > 1)
					{
						//there is a separator
						string[] parts2=partscbo_address8[1].Split('-');
						// A second segment containing no dash is taken whole as the UID.
						if (!(parts2.Length > 1)) curUID = string.Join("", parts2);
						if (parts2.Length > 1) curTable = parts2[1];
						if (parts2.Length > 2) curDate = parts2[2];
						if (parts2.Length > 3) curScedule = parts2[3];
						if (parts2.Length > 4) curTimeFrom = parts2[4];
						if (parts2.Length > 5) curUID = string.Join("", parts2, 5, parts2.Length - 5);
					}
					else
					{
						// Without a backslash the whole value becomes the UID and the other fields
						// stay empty.
						curUID = cbo_address8;
					}
					stringBuilder.AppendLine("<FORM METHOD=\"post\">");
					stringBuilder.AppendLine("<script>");
					stringBuilder.AppendFormat("g_dialerkeySessionid = \"{0}\";", this.agendaManagerInfo.Member.Id);
					stringBuilder.AppendFormat("g_dialerkeyInstance = \"{0}\";", this.agendaManagerInfo.Context.Id);
					stringBuilder.AppendFormat("g_dialerkeyAppointmentId = \"{0}\";", this.agendaManagerInfo.System.AppointmentIds[0]);
					// An ActDate exactly one day after the epoch gives 86400000; N does the
					// reverse, adding parsed milliseconds to the same epoch.
					stringBuilder.AppendFormat("g_dialerkeyStartingTime = \"{0}\";", dateTimeCID.Subtract(dt).TotalMilliseconds );
					stringBuilder.AppendFormat("g_dialerkeyLastModifiedTime = \"{0}\";", dateTimeMD.Subtract(dt).TotalMilliseconds);
					stringBuilder.AppendFormat("g_pageDatasetFilter = new Array();");
					stringBuilder.AppendLine("</script>");
					stringBuilder.AppendFormat("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Agent</td><td>{0}</TD></TR>", this.agendaManagerInfo.Member.Description);
					stringBuilder.AppendLine("<style></style>");
					stringBuilder.AppendLine("</body>");
					// The format puts a colon before the milliseconds, e.g. 13:05:09:123.
					stringBuilder.AppendFormat("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">CreationDate</td><td>{0}</TD></TR>", dateTimeCID.ToString("yyyy-MM-dd HH:mm:ss:fff") );

					stringBuilder.AppendLine("</FORM>");
					stringBuilder.AppendLine("<table cellspacing='1' cellpadding='5' class='stylesmall' style='position:absolute;left:0px;top:15px;width:100%;height:100%'>");

					stringBuilder.AppendLine( "<tr valign=\"top\" class=\"type2\"><td class=\"type2\" colspan=\"2\">Times</td></TR>");
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">?</td><td>" + "" + "</TD></TR>");
					stringBuilder.AppendFormat("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">ModifiedDate</td><td>{0}</TD></TR>", dateTimeMD.ToString("yyyy-MM-dd HH:mm:ss:fff"));
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type2\" colspan=\"2\">Details</td></TR>");
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">cbo_address6</td><td><span id=\"agent-cbo_address6\"></span></TD></TR>");
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">cbo_address9</td><td><span id=\"agent-cbo_address9\"></span></TD></TR>");
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type2\" colspan=\"2\">Agenda item</td></TR>");
					// Values split from cbo_address8 are HTML-encoded before they enter the
					// markup.
					stringBuilder.AppendFormat("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Table</td><td id=\"agent-communicatestatus\">{0}</span></TD></TR>", WebUtility.HtmlEncode(curTable));
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type1\"><td colspan=\"2\">&nbsp;</td></TR>");
					stringBuilder.AppendLine("<tr valign=\"top\"><td class=\"type2\" colspan=\"2\">&nbsp;</TD></TR>");
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Duration</td><td id=\"cust-agendaitem-duration\"></TD></TR>");
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type1\"><td class=\"type1\">Billing</td><td id=\"cust-agendaitem-billing\"></TD></TR>");
					stringBuilder.AppendFormat("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">DateRequest</td><td><span id=\"agent-since\">{0}</span></TD></TR>", WebUtility.HtmlEncode(curDate));
					//Customer information
					stringBuilder.AppendLine("<tr valign=\"top\" class=\"type2\"><td class=\"type2\" colspan=\"2\">Customer</td></TR>");
					stringBuilder.AppendLine("</tr>");
					//Append the bottom of the screen that shadows the screen
					stringBuilder.AppendLine("<tr style=\"height:100%;\"><td class=\"type0\">");
					stringBuilder.AppendLine("<table style=\"width:100%; height:100%;\">");
					stringBuilder.AppendFormat("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Scedule</td><td><span id=\"agent-communicatefor\">{0}</span></TD></TR>", WebUtility.HtmlEncode(curScedule));
					stringBuilder.AppendLine("<tbody>");
					stringBuilder.AppendLine("<tr valign=\"bottom\">");
					stringBuilder.AppendLine("<td class=\"type0\"><img border=\"0\" src=\"convergence/tables/0000/bottomleft.gif\"></td>");
					stringBuilder.AppendLine("<td width=\"100%\" class=\"type0\"><img border=\"0\" src=\"convergence/tables/0000/bottom.gif\"></td>");
					stringBuilder.AppendFormat("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">Time From</td><td id=\"agent-communicateprediction\">{0}</TD></TR>", WebUtility.HtmlEncode(curTimeFrom));
					stringBuilder.AppendLine("<td><img border=\"0\" src=\"convergence/tables/0000/bottomright.gif\"></td>");
					stringBuilder.AppendLine("</tr>");
					stringBuilder.AppendLine("</tbody>");
					stringBuilder.AppendLine("</table>");
					stringBuilder.AppendFormat("<tr valign=\"top\" class=\"type2\"><td class=\"type1\">GUID</td><td id=\"agent-communicateprediction\">{0}</TD></TR>", WebUtility.HtmlEncode(curUID));
					stringBuilder.AppendLine("</td></tr>");
					stringBuilder.AppendLine("</table>");
					stringBuilder.AppendLine("");
					stringBuilder.AppendLine("");
					stringBuilder.AppendLine("");
					stringBuilder.AppendLine("");
					stringBuilder.AppendLine("");

					//Close the open tags
					stringBuilder.AppendLine("</div></div>");
				}
				// Reached with an empty builder when the queried id returns no row.
				return stringBuilder.ToString();
			}
			catch (Exception e1)
			{
				Monitoring.Log("Critical exception  " + e1.ToString());
				// Any exception, including a failed DateTime cast on a DBNull column, ends here
				// and goes to E together with the exception text.
				return E("Internal error!", text, e1.ToString());
			}
			finally
			{
				// When a guard returns before the connection is created, s is null and Close
				// throws into the empty catch.
				try { s.Close(); }
				catch { }
			}
		}
		/// <summary>
		/// Renders a table of all selected appointments: the ids are joined with listSeparator into
		/// one ItemId value for void_agendaitem_sel_01, and each returned row becomes a striped
		/// table row. Guards, script variables and forms are written before the connection is
		/// opened.
		/// </summary>
		private string M()
		{
			StringBuilder stringBuilder = new StringBuilder();
			SqlConnection s = null;
			string text = "none";

			try
			{
				if (this.agendaManagerInfo.System.AppointmentIds.Length == 0) return E("Invalid id (length 0)", text, "");
				if (this.agendaManagerInfo.Context == null) return E("ContextId not found!", text, "");
				if (this.agendaManagerInfo.Member == null) return E("Agent not found!", text, "");

				stringBuilder.AppendFormat("<tr><td align=left bgcolor=#5A78B2 class=defaultbold12white>{0} Appointments removed</td>", this.agendaManagerInfo.System.AppointmentIds.Length, (this.agendaManagerInfo.System.AppointmentIds.Length > 1) ? "s" : "");
				stringBuilder.Append("<script language=\"JavaScript\">");
				// On screens narrower than 1024 pixels the parent window's doFS(1) is called; any
				// script error is ignored.
				stringBuilder.AppendLine("try { window.parent.screen.width; if (window.parent.screen.width < 1024) { window.parent.doFS(1); }}catch(e) { };");
				stringBuilder.AppendFormat("g_dialerkeySessionid = \"{0}\";", this.agendaManagerInfo.Member.Id);
				stringBuilder.AppendFormat("g_dialerkeyInstance = \"{0}\";", this.agendaManagerInfo.Context.Id);
				stringBuilder.AppendFormat("", string.Join(this.listSeparator.ToString(), this.agendaManagerInfo.System.AppointmentIds));
				stringBuilder.AppendFormat("g_pageDatasetFilter = new Array();");
				stringBuilder.AppendFormat("g_filteringByCbo = -1;");
				stringBuilder.AppendLine("</script>");
				stringBuilder.AppendLine("<form name \"Form1\"><input type=\"hidden\" name=\"u_id\" value=\"\"><input type=\"hidden\" name=\"user_id\" value=\"\"></form>");
				stringBuilder.Append("<form name= \"Form1\"><input type=\"hidden\" name=\"u_id\" value=\"\"><input type=\"hidden\" name=\"user_id\" value=\"\"></form>");
				stringBuilder.Append(string.Concat(new object[] {
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						"",
						""}));

				s = connectionProperties.CreateConnectionNoInitialCatalog(this.agendaManagerInfo.Context.Id);
				s.MonitorConnection();
				s.Open();
				s.ChangeDatabase(connectionProperties.GetInitialCatalog(this.agendaManagerInfo.Context.Id));

				//Append the start of the table
				stringBuilder.Append("<table class=\"stylesmall\">");
				stringBuilder.Append("<tr class=\"styletablesmallheader\">");
				stringBuilder.Append("<td>Ids removed</td>");
				stringBuilder.Append("<td>Date</td>");
				stringBuilder.Append("<td>Customer</td>");
				stringBuilder.Append("<td>Description</td>");
				stringBuilder.Append("<td>Phone</td>");
				stringBuilder.Append("<td>Status</td>");
				stringBuilder.Append("<td>Result</td>");
				stringBuilder.Append("</tr>");

				SqlCommand c3 = s.CreateCommand();
				c3.CommandType = CommandType.StoredProcedure;
				//Get basic information about the customer field
				c3.CommandText = "[void_agendaitem_sel_01]";
				// All ids travel in one parameter as a single string, e.g. ids a, b and c with a
				// comma as listSeparator become a,b,c.
				c3.Parameters.AddWithValue("ItemId", string.Join(this.listSeparator.ToString(), this.agendaManagerInfo.System.AppointmentIds));

				SqlDataReader r3 = c3.ExecuteReader();
				stringBuilder.AppendLine("<tr valign=\"bottom\"><td colspan=\"7\"><table style=\"width:100%; height:100%;\"><tbody>");
				// Unlike J, the stripe counter is never reset because all rows form one list, so
				// the first row gets the odd-row class.
				int i = 0;
				while (r3.Read())
				{
					//This ensures every other row has a different color
					string row = "class=\"styletablerowodd\"";
					if ((i % 2) == 1) row = "";
					if (string.IsNullOrEmpty(r3["FirstName"].ToString()))
					{
						stringBuilder.AppendFormat("<TR {0} >", row);
						stringBuilder.AppendFormat("<td NOWRAP>NULL</TD>");
					}
					else
					{
						stringBuilder.AppendFormat("<TR {0} >", row);
						stringBuilder.AppendFormat("<td NOWRAP>NULL</TD>");
					}

					string df = WebUtility.HtmlEncode(r3["Relation"].ToString());
					if (string.IsNullOrEmpty(df)) df = "&nbsp;";
					stringBuilder.AppendFormat("<td NOWRAP>{0}</TD>", df);
					// A DBNull in ActDate or DateRequest makes this cast throw, and with no
					// per-row catch the whole method ends in the Internal error! result.
					DateTime dt2 = (DateTime)r3["ActDate"];
					stringBuilder.AppendFormat("<td NOWRAP>({0})</TD>", dt2.ToShortTimeString());
					dt2 = (DateTime)r3["DateRequest"];
					stringBuilder.AppendFormat("<td NOWRAP>{0}</TD>", dt2.ToString());
					df = WebUtility.HtmlEncode(r3["ResultDesc"].ToString());
					if (string.IsNullOrEmpty(df)) df = "&nbsp;";
					stringBuilder.AppendFormat("<td NOWRAP>{0}</TD>", df);
					stringBuilder.AppendFormat("<td NOWRAP>{0}</TD>", WebUtility.HtmlEncode(r3["CustomerPhone"].ToString()));
					stringBuilder.AppendLine("</TR>");
					i++;
				}
				//Close the table
				stringBuilder.Append("</table></td></tr>");
				stringBuilder.Append("<tr class=\"styletablesmallitem\"><td colspan=\"5\">");
				return stringBuilder.ToString();
			}
			catch (Exception e1)
			{
				Monitoring.Log("Critical exception  " + e1.ToString());
				return E("Internal error!", text, e1.ToString());
			}
			finally
			{
				try { s.Close(); }
				catch { }
			}
		}
		/// <summary>
		/// When force-unlock parses as true, N checks the cid and mmd millisecond timestamps, packs
		/// selected URL values into one parms string and writes a status update through one of two
		/// procedures; it then returns J's appointment list. When force-unlock is missing or not
		/// true, nothing is written and only J's list is returned.
		/// </summary>
		string N()
		{
			StringBuilder q = new StringBuilder();
			SqlConnection s = null;
			string result = "none";
			// unlock selects the procedure: with at least one appointment id the first id is
			// updated through void_agendaitems_updstat_01, otherwise void_agendaitems_updstat_00
			// gets a newly generated GUID as ItemId.
			bool unlock = false;
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			try
			{
				bool ok = false;
				// bool.TryParse accepts true or false in any letter case, ignoring surrounding
				// white space; any other value leaves ok false, so no write happens.
				if (agendaManagerInfo.System.UrlCommands.ContainsKey("force-unlock"))
				{
					bool.TryParse(agendaManagerInfo.System.UrlCommands["force-unlock"], out ok);
				}
				if (ok == true)
				{
					if (this.agendaManagerInfo.System.AppointmentIds.Length != 0) unlock = true;
					DateTime dateTimeCID = DateTime.MinValue;
					try
					{
						if (agendaManagerInfo.System.UrlCommands.ContainsKey("cid"))
						{
							// cid is milliseconds since the epoch, so 86400000 becomes one day
							// after the epoch. A non-numeric value throws in double.Parse, which
							// uses the current culture, and a result outside the DateTime range
							// throws in AddMilliseconds; both are caught below and reported as
							// Invalid time 3.
							dateTimeCID = dt.AddMilliseconds(double.Parse(agendaManagerInfo.System.UrlCommands["cid"]));
							if (dateTimeCID == DateTime.MinValue) return E("Invalid time (date cid)!", result, "");
						}
						else return E("Invalid time 2 (date cid)!", result, "");
					}
					catch (Exception e1)
					{
						Monitoring.Log("Error getting the date from:" + e1.ToString());
						return E("Invalid time 3 (date cid)!", result, e1.ToString());
					}

					DateTime dateTimeMD = DateTime.MinValue;
					try
					{
						// mmd follows the same rules as cid and is checked only after cid has
						// passed.
						if (agendaManagerInfo.System.UrlCommands.ContainsKey("mmd"))
						{
							dateTimeMD = dt.AddMilliseconds(double.Parse(agendaManagerInfo.System.UrlCommands["mmd"]));
							if (dateTimeMD == DateTime.MinValue) return E("Invalid time (date mmd)!", result, "");
						}
						else return E("Invalid time 2 (date mmd)!", result, "");
					}
					catch (Exception e1)
					{
						Monitoring.Log("Error getting the date from:" + e1.ToString());
						return E("Invalid time 3 (date mmd)!", result, e1.ToString());
					}

					// parms is five values each followed by the {C} marker, then cbo_address8 with
					// no marker; a missing key leaves its slot empty. For example relation R,
					// defaultnrphone P and cbo_address8 X, with the rest absent, give
					// R{C}{C}P{C}{C}R{C}X, since relation fills both the first and the fifth slot.
					string parms = string.Empty;
					if (agendaManagerInfo.System.UrlCommands.ContainsKey("relation")) parms = parms + agendaManagerInfo.System.UrlCommands["relation"] + "{C}"; else parms += "{C}";
					if (agendaManagerInfo.System.UrlCommands.ContainsKey("cboagent")) parms = parms + agendaManagerInfo.System.UrlCommands["cboagent"] + "{C}"; else parms += "{C}";
					if (agendaManagerInfo.System.UrlCommands.ContainsKey("defaultnrphone")) parms = parms + agendaManagerInfo.System.UrlCommands["defaultnrphone"] + "{C}"; else parms += "{C}";
					if (agendaManagerInfo.System.UrlCommands.ContainsKey("defaultnrmobile")) parms = parms + agendaManagerInfo.System.UrlCommands["defaultnrmobile"] + "{C}"; else parms += "{C}";
					if (agendaManagerInfo.System.UrlCommands.ContainsKey("relation")) parms = parms + agendaManagerInfo.System.UrlCommands["relation"] + "{C}"; else parms += "{C}";
					if (agendaManagerInfo.System.UrlCommands.ContainsKey("cbo_address8")) parms += agendaManagerInfo.System.UrlCommands["cbo_address8"];

					// Context and Member are checked only after both timestamps, so timestamp
					// errors are reported first.
					if (agendaManagerInfo.Context == null) return E("ContextId not found!", result, "");
					if (agendaManagerInfo.Member == null) return E("Agent not found!", result, "");
					//Create a new connection do not remove it is used at a a little bit further
					s = connectionProperties.CreateConnectionNoInitialCatalog(agendaManagerInfo.Context.Id);
					s.MonitorConnection();
					s.Open();
					s.ChangeDatabase(connectionProperties.GetInitialCatalog(agendaManagerInfo.Context.Id));

					SqlCommand c3 = s.CreateCommand();
					c3.CommandType = CommandType.StoredProcedure;
					if (unlock) {
						c3.CommandText = "[void_agendaitems_updstat_01]";
						c3.Parameters.AddWithValue("ItemId", this.agendaManagerInfo.System.AppointmentIds[0]);
					}
					else
					{
						c3.CommandText = "[void_agendaitems_updstat_00]";
						// Format D writes the GUID as 32 hex digits in five groups separated by
						// dashes.
						c3.Parameters.AddWithValue("ItemId", Guid.NewGuid().ToString("D"));
					}
					c3.Parameters.AddWithValue("CampaignId", this.agendaManagerInfo.Context.Id);
					c3.Parameters.AddWithValue("MemberId", this.agendaManagerInfo.Member.Id);
					c3.Parameters.AddWithValue("CreationDate", dateTimeCID);
					c3.Parameters.AddWithValue("LastModifiedDate", dateTimeMD);
					// LastModifiedAgent reuses the relation command value, or an empty string when
					// that key is absent.
					c3.Parameters.AddWithValue("LastModifiedAgent", agendaManagerInfo.System.UrlCommands.ContainsKey("relation") ? agendaManagerInfo.System.UrlCommands["relation"] : "");
					c3.Parameters.AddWithValue("Parms", parms);
					c3.ExecuteNonQuery();
				}

				// J runs inside the try, before the finally closes s, so J opens its own second
				// connection while this one is still open.
				return J(); 
			}
			catch (Exception e1)
			{
				Monitoring.Log("Critical exception  " + e1.ToString());
				return E("Internal error!", result, e1.ToString());
			}
			finally
			{
				try { s.Close(); }
				catch { }
			}
		}
		/// <summary>
		/// Removes all selected appointments in one call to void_agendaitems_rem_01, passing the
		/// ids joined by listSeparator, but only when force-unlock parses as true; in either case
		/// it then returns J's list.
		/// </summary>
		private string O()
		{
			StringBuilder q = new StringBuilder();
			SqlConnection s = null;
			string result = "none";
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			try
			{
				bool ok = false;
				if (agendaManagerInfo.System.UrlCommands.ContainsKey("force-unlock"))
				{
					bool.TryParse(agendaManagerInfo.System.UrlCommands["force-unlock"], out ok);
				}
				if (ok == true)
				{
					// Unlike N, an empty id list is an error here, and all three checks run only
					// when force-unlock is true.
					if (this.agendaManagerInfo.System.AppointmentIds.Length == 0) return E("Invalid id (length 0)", result, "");
					if (agendaManagerInfo.Context == null) return E("ContextId not found!", result, "");
					if (agendaManagerInfo.Member == null) return E("Agent not found!", result, "");
					//Create a new connection do not remove it is used at a a little bit further
					s = connectionProperties.CreateConnectionNoInitialCatalog(agendaManagerInfo.Context.Id);
					s.MonitorConnection();
					s.Open();
					s.ChangeDatabase(connectionProperties.GetInitialCatalog(agendaManagerInfo.Context.Id));

					SqlCommand c3 = s.CreateCommand();
					c3.CommandType = CommandType.StoredProcedure;
					c3.CommandText = "[void_agendaitems_rem_01]";
					c3.Parameters.AddWithValue("ItemId", string.Join(this.listSeparator.ToString(), this.agendaManagerInfo.System.AppointmentIds));
					c3.ExecuteNonQuery();
				}
				// Reached both after a removal and when force-unlock is absent or not true.
				return J();
			}
			catch (Exception e1)
			{
				Monitoring.Log("Critical exception  " + e1.ToString());
				return E("Internal error!", result, e1.ToString());
			}
			finally
			{
				// s stays null when force-unlock is not true, so Close throws and the empty catch
				// swallows it.
				try { s.Close(); }
				catch { }
			}
		}
	}
}
