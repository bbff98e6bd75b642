/*
 * Handles appointment requests for a partial AgendaServer. D and F read a member, a context, start
 * and end (milliseconds since the Unix epoch), a description and info from the parameter map, run
 * a create stored procedure in the context's database, and answer with JSON naming the context and
 * member. E resolves a context and member, fetches one appointment by guid, and returns its times
 * as calendar parts and its queue text split into department, hub, queue code and agent. G echoes
 * the guid and both ids with no database access. Each handler writes JSON by hand into a
 * StringBuilder, and every catch logs through Monitoring.Log before rejecting or sending what was
 * built.
 */
namespace A
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Text;

	using ZalriRex.Admin;
	using ZalriRex.ApplicationServer;
	using ZalriRex.Data;

	internal partial class AgendaServer : BaseApplication
	{
		/// <summary>
		/// Creates an appointment. A non-null member argument is used as given; otherwise the
		/// member is resolved from refmember. Everything else comes from parameters, and the
		/// database work runs only when both member and context were resolved.
		/// </summary>
		private void D(IHttpRequest request, bool flag, AppointmentsMember member, SortedDictionary<string, string> parameters)
		{
			var builder = new System.Text.StringBuilder();
			// The epoch has an unspecified DateTimeKind, so start and end are plain offsets from
			// it with no time zone attached; 86400000 gives one day past the epoch.
			var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			AppointmentsContext Entity = null;
			// Key for the new row, in N format: 32 hex digits without hyphens. It goes to the
			// procedure but is not echoed in the response.
			var guid = Guid.NewGuid().ToString("N");
			// MinValue marks a time not yet parsed; the checks below compare against it.
			var start = DateTime.MinValue;
			var end = DateTime.MinValue;
			string freeBlock1 = null;
			string freeBlock2 = null;

			try
			{
				if (parameters == null)
					request.Reject(404, "invalidparameters");

				// Each field has its own try, so an exception while resolving or parsing it is
				// logged and rejected with that field's code rather than the outer catch's
				// invalidrequest.
				try
				{
					if (member == null)
					{
						// The empty else below binds to the inner if, so the following else pairs
						// with ContainsKey; without it, missingmember would attach to the lookup
						// test instead.
						if (parameters.ContainsKey("refmember"))
							if ((member = this.adminAccess.GetAppointmentsMember(parameters["refmember"])) == null)
								request.Reject(404, "invalidmember");
							else
								;
						else
							request.Reject(404, "missingmember");
					}
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidmember");
				}
				try
				{
					if (parameters.ContainsKey("refcontext"))
						if ((Entity = this.adminAccess.GetAppointmentsContext(parameters["refcontext"])) == null)
							request.Reject(404, "invalidcontext");
						else
							;
					else
						request.Reject(404, "missingcontext");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidcontext");
				}

				try
				{
					// double.Parse follows the current culture. Text that is not a number throws
					// FormatException, and a value beyond DateTime's range makes AddMilliseconds
					// throw; both reach the catch with invalidstart.
					if (parameters.ContainsKey("start"))
						if ((start = unixEpoch.AddMilliseconds(double.Parse(parameters["start"]))) == DateTime.MinValue)
							request.Reject(404, "invalidvalue");
						else
							;
					else
						request.Reject(404, "missingstart");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidstart");
				}
				try
				{
					if (parameters.ContainsKey("end"))
						if ((end = unixEpoch.AddMilliseconds(double.Parse(parameters["end"]))) == DateTime.MinValue)
							request.Reject(404, "invalidvalue");
						else
							;
					else
						request.Reject(404, "missingend");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidend");
				}
				try
				{
					// Only presence is tested, so an empty description passes; the null branch is
					// taken only when the map stores null under the key.
					if (parameters.ContainsKey("description"))
						if ((freeBlock1 = parameters["description"]) == null)
							request.Reject(404, "invalidvalue");
						else
							;
					else
						request.Reject(404, "missingdescription");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invaliddescription");
				}
				try
				{
					if (parameters.ContainsKey("info"))
						if ((freeBlock2 = parameters["info"]) == null)
							request.Reject(404, "invalidvalue");
						else
							;
					else
						request.Reject(404, "missinginfo");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidinfo");
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log("ms" + ex);
				request.Reject(404, "invalidrequest");
			}

			// The context Id picks the connection and catalog below, and the member Id goes to the
			// procedure, so both must be present.
			if (Entity == null || member == null)
				return;

			// The connection is created without a catalog and opened before ChangeDatabase, which
			// needs an open connection; the catalog name comes from the same context Id.
			using (SqlConnection connection = connectionProperties.CreateConnectionNoInitialCatalog(Entity.Id))
			{
				connection.MonitorConnection();
				connection.Open();
				try
				{
					connection.ChangeDatabase(connectionProperties.GetInitialCatalog(Entity.Id));

					// The header is written before the procedure runs, so on failure the catch
					// appends its error fields after this partial text.
					builder
						.AppendLine("{")
						.AppendLine("  \"v\": 1,")
						.AppendLine("  \"header\":")
						.AppendLine("  {")
						.AppendLine("    \"info\": \"...\",")
						.AppendLine("    \"fields\": [ \"refcontext\", \"refmember\" ]")
						.AppendLine("  },")
						.AppendLine("  \"data\":");

					using (var command = connection.CreateCommand())
					{
						command.CommandType = System.Data.CommandType.StoredProcedure;
						command.CommandText = "belnolia_appointments_create";

						// Names must match the procedure's parameters; AddWithValue infers SQL
						// types from the C# values, so start and end are sent as datetime.
						command.Parameters.AddWithValue("guid", guid);
						command.Parameters.AddWithValue("refcontext", Entity.Id);
						command.Parameters.AddWithValue("refmember", member.Id);
						command.Parameters.AddWithValue("start", start);
						command.Parameters.AddWithValue("end", end);
						command.Parameters.AddWithValue("description", freeBlock1);
						command.Parameters.AddWithValue("info", freeBlock2);
						command.ExecuteNonQuery();

						// Reached only after ExecuteNonQuery returns. The body names the context
						// and member but not the new guid; the third format argument supplies the
						// quote character.
						builder
							.AppendLine("  {")
							.AppendFormat("    {2}refcontext{2}: {2}{0}{2}, {2}refmember{2}: {2}{1}{2}", Entity.Id, member.Id, '"')
							.AppendLine()
							.AppendLine(" }")
							.AppendLine("}");

						request.Response.SendText(builder.ToString(), "application/json");
					}
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(500, "sqlexecution");

					// Appended after the header already in the builder, so the body sent here is
					// that header followed by the error message and both ids.
					builder
						.AppendLine("  \"error_message\": \"sql\",")
						.AppendFormat("    {2}refcontext{2}: {2}{0}{2}, {2}refmember{2}: {2}{1}{2}", Entity.Id, member.Id, '"')
						.AppendLine()
						.AppendLine(" }")
						.AppendLine("}");

					request.Response.SendText(builder.ToString(), "application/json");
				}
				finally
				{
					// Runs on success and failure alike; the using block then disposes the
					// connection.
					connection.Close();
				}
			}
		}

		/// <summary>
		/// Fetches one appointment by guid. The member argument is ignored; context and member come
		/// only from parameters. A missing guid stays null and is still passed to the procedure.
		/// </summary>
		private void E(IHttpRequest request, bool flag, AppointmentsMember member, SortedDictionary<string, string> parameters)
		{
			var builder = new System.Text.StringBuilder();
			AppointmentsContext refContext = null;
			AppointmentsMember refMember = null;
			string guid = null;
			
			try
			{
				if (parameters.ContainsKey("guid"))
				{
					guid = parameters["guid"];
				}

				if (parameters.ContainsKey("refcontext"))
				{
					refContext = this.adminAccess.GetAppointmentsContext(parameters["refcontext"]);
				}

				if (parameters.ContainsKey("refmember"))
				{
					refMember = this.adminAccess.GetAppointmentsMember(parameters["refmember"]);
				}

				// A missing key or a failed lookup for either one gives 400 missingparameters and
				// ends the method.
				if (refContext == null || refMember == null)
				{
					request.Reject(400, "missingparameters");
					return;
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log("ssss" + ex);
				request.Reject(500, "internalerror");
			}
			
			// Same open-then-ChangeDatabase order as the create path, keyed by the resolved
			// context Id.
			using (SqlConnection connection = connectionProperties.CreateConnectionNoInitialCatalog(refContext.Id))
			{
				connection.MonitorConnection();
				connection.Open();
				try
				{
					connection.ChangeDatabase(connectionProperties.GetInitialCatalog(refContext.Id));

					using (SqlCommand command = connection.CreateCommand())
					{
						command.CommandType = System.Data.CommandType.StoredProcedure;
						command.CommandText = "belnolia_appointments_get_single";

						command.Parameters.AddWithValue("guid", guid);
						SqlDataReader reader = command.ExecuteReader();
						
						// The header and the opening bracket of data are written before any row is
						// read, so the catch below only has to close the array and object.
						builder
							.AppendLine("{")
							.AppendLine("  \"v\": 1,")
							.AppendLine("  \"header\":")
							.AppendLine("  {")
							.AppendLine("    \"info\": \"...\",")
							.AppendLine("    \"fields\": [ \"guid\", \"start\", \"end\", \"description\", \"department\", \"hub\", \"queuecode\", \"agent\", \"ref_member\" ]")
							.AppendLine("  },")
							.AppendLine("  \"data\":")
							.AppendLine("  [");

						// Only the first row is used. A DBNull in app_start or app_end makes the
						// cast throw, which lands in the catch.
						if (reader.Read())
						{
							DateTime start = (DateTime)reader["app_start"];
							DateTime end = (DateTime)reader["app_end"];
							// DBNull.ToString gives an empty string, which splits into one element
							// and so ends up as queue_code.
							string queue = reader["app_queue"].ToString();
							var queueArray = queue.Split('\\');
							string department = "";
							string hub = "";
							string queuecode = "";
							string agent = "";
							string queue_code = "";
							// Only the segment after the first backslash is parsed. Example:
							// X\a-b-c-d-e-f-g gives department b, hub c, queuecode d, agent e and
							// queue_code fg, since parts from index 5 on are joined with no
							// separator; part 0 (a) is dropped.
							if (queueArray.Length > 1)
							{
								var queue_part = queueArray[1].Split('-');
								// A single part becomes queue_code; with two to five parts
								// queue_code stays empty.
								if (queue_part.Length <= 1) queue_code = string.Join("", queue_part);
								if (queue_part.Length > 1) department = queue_part[1];
								if (queue_part.Length > 2) hub = queue_part[2];
								if (queue_part.Length > 3) queuecode = queue_part[3];
								if (queue_part.Length > 4) agent = queue_part[4];
								if (queue_part.Length > 5) queue_code = string.Join("", queue_part, 5, queue_part.Length - 5);
							}
							else
							{
								// Without a backslash the whole queue text becomes the queue name
								// and the other fields stay empty.
								queue_code = queue;
							}

							// Month is written zero-based (March becomes 2), while the other parts
							// are written as stored, with no time-zone conversion.
							builder
								.AppendLine("      {")
								.AppendLine("        \"start\": {")
								.AppendFormat("            \"year\": {0}, \"month\": {1}, \"day\": {2}, \"hour\": {3}, \"minute\": {4}, \"second\": {5}", start.Year, start.Month - 1, start.Day, start.Hour, start.Minute, start.Second)
								.AppendLine()
								.AppendLine("        },")
								.AppendLine("        \"end\": {")
								.AppendFormat("            \"year\": {0}, \"month\": {1}, \"day\": {2}, \"hour\": {3}, \"minute\": {4}, \"second\": {5}", end.Year, end.Month - 1, end.Day, end.Hour, end.Minute, end.Second)
								.AppendLine()
								.AppendLine("        },")
								.AppendFormat("        \"ref_member_name\": \"{0}\", \"ref_context_name\": \"{1}\",", EscapeJsonString(refMember.Description), EscapeJsonString(refContext.Description))
								.AppendLine()
								.AppendFormat("        \"guid\": \"{0}\",", EscapeJsonString(guid))
								.AppendLine()
								.AppendFormat("        \"ref_member_id\": \"{0}\",", refMember.Id)
								.AppendLine()
								.AppendFormat("        \"ref_context_id\": \"{0}\",", refContext.Id)
								.AppendLine()
								.AppendFormat("        \"department\": \"{0}\",", EscapeJsonString(department))
								.AppendLine()
								.AppendFormat("        \"hub\": \"{0}\",", EscapeJsonString(hub))
								.AppendLine()
								.AppendFormat("        \"belnolia_queue_code\": \"{0}\" ,", EscapeJsonString(queuecode))
								.AppendLine()
								.AppendFormat("        \"agent\": \"{0}\" ,", EscapeJsonString(agent))
								.AppendLine()
								.AppendFormat("        \"belnolia_queue_name\": \"{0}\"", EscapeJsonString(queue_code))
								.AppendLine()
								.AppendLine("      }");
						}
						else
						{
							// When no row matches, the data array holds a single object whose guid
							// is null.
							builder
								.AppendLine("      {")
								.AppendLine("        \"guid\": null")
								.AppendLine("      }");
						}

						builder
							.AppendLine("  ]")
							.AppendLine("}");

						request.Response.SendText(builder.ToString(), "application/json");

					}
				}
				catch (Exception ex)
				{
					// Logged but not rejected: whatever part of the body exists is closed with ]
					// and } and sent. A failure in ChangeDatabase, before the header, sends only
					// those closing characters.
					Monitoring.Log("sqlexecution" + ex);

					builder
						.AppendLine("  ]")
						.AppendLine("}");

					request.Response.SendText(builder.ToString(), "application/json");
				}
			}
		}



		/// <summary>
		/// Creates an appointment by the same steps as D: resolve the member (unless given) and the
		/// context, parse start, end, description and info, run the create procedure, and send both
		/// ids as JSON.
		/// </summary>
		private void F(IHttpRequest request, bool flag, AppointmentsMember member, SortedDictionary<string, string> parameters)
		{
			var builder = new System.Text.StringBuilder();
			var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			AppointmentsContext Entity = null;
			var guid = Guid.NewGuid().ToString("N");
			var start = DateTime.MinValue;
			var end = DateTime.MinValue;
			string freeBlock1 = null;
			string freeBlock2 = null;

			try
			{
				if (parameters == null)
					request.Reject(404, "invalidparameters");

				try
				{
					if (member == null)
					{
						// The empty else binds to the inner if, so the outer else pairs with
						// ContainsKey.
						if (parameters.ContainsKey("refmember"))
							if ((member = this.adminAccess.GetAppointmentsMember(parameters["refmember"])) == null)
								request.Reject(404, "invalidmember");
							else
								;
						else
							request.Reject(404, "missingmember");
					}
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidmember");
				}
				try
				{
					if (parameters.ContainsKey("refcontext"))
						if ((Entity = this.adminAccess.GetAppointmentsContext(parameters["refcontext"])) == null)
							request.Reject(404, "invalidcontext");
						else
							;
					else
						request.Reject(404, "missingcontext");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidcontext");
				}

				try
				{
					// Milliseconds since the Unix epoch; 3600000 gives one hour past it.
					if (parameters.ContainsKey("start"))
						if ((start = unixEpoch.AddMilliseconds(double.Parse(parameters["start"]))) == DateTime.MinValue)
							request.Reject(404, "invalidvalue");
						else
							;
					else
						request.Reject(404, "missingstart");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidstart");
				}
				try
				{
					if (parameters.ContainsKey("end"))
						if ((end = unixEpoch.AddMilliseconds(double.Parse(parameters["end"]))) == DateTime.MinValue)
							request.Reject(404, "invalidvalue");
						else
							;
					else
						request.Reject(404, "missingend");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidend");
				}
				try
				{
					if (parameters.ContainsKey("description"))
						if ((freeBlock1 = parameters["description"]) == null)
							request.Reject(404, "invalidvalue");
						else
							;
					else
						request.Reject(404, "missingdescription");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invaliddescription");
				}
				try
				{
					if (parameters.ContainsKey("info"))
						if ((freeBlock2 = parameters["info"]) == null)
							request.Reject(404, "invalidvalue");
						else
							;
					else
						request.Reject(404, "missinginfo");
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(404, "invalidinfo");
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log("ms" + ex);
				request.Reject(404, "invalidrequest");
			}

			// The context is needed for the connection and the member for its Id.
			if (Entity == null || member == null)
				return;

			using (SqlConnection connection = connectionProperties.CreateConnectionNoInitialCatalog(Entity.Id))
			{
				connection.MonitorConnection();
				connection.Open();
				try
				{
					// Runs after Open and selects the catalog tied to the context Id.
					connection.ChangeDatabase(connectionProperties.GetInitialCatalog(Entity.Id));

					builder
						.AppendLine("{")
						.AppendLine("  \"v\": 1,")
						.AppendLine("  \"header\":")
						.AppendLine("  {")
						.AppendLine("    \"info\": \"...\",")
						.AppendLine("    \"fields\": [ \"refcontext\", \"refmember\" ]")
						.AppendLine("  },")
						.AppendLine("  \"data\":");

					using (var command = connection.CreateCommand())
					{
						command.CommandType = System.Data.CommandType.StoredProcedure;
						command.CommandText = "belnolia_appointments_create";

						// The guid made at method start is the new row's key.
						command.Parameters.AddWithValue("guid", guid);
						command.Parameters.AddWithValue("refcontext", Entity.Id);
						command.Parameters.AddWithValue("refmember", member.Id);
						command.Parameters.AddWithValue("start", start);
						command.Parameters.AddWithValue("end", end);
						command.Parameters.AddWithValue("description", freeBlock1);
						command.Parameters.AddWithValue("info", freeBlock2);
						command.ExecuteNonQuery();

						builder
							.AppendLine("  {")
							.AppendFormat("    {2}refcontext{2}: {2}{0}{2}, {2}refmember{2}: {2}{1}{2}", Entity.Id, member.Id, '"')
							.AppendLine()
							.AppendLine(" }")
							.AppendLine("}");

						request.Response.SendText(builder.ToString(), "application/json");
					}
				}
				catch (Exception ex)
				{
					Monitoring.Log("ms" + ex);
					request.Reject(500, "sqlexecution");

					// Error text follows the header already written, then the whole text is sent
					// as JSON.
					builder
						.AppendLine("  \"error_message\": \"sql\",")
						.AppendFormat("    {2}refcontext{2}: {2}{0}{2}, {2}refmember{2}: {2}{1}{2}", Entity.Id, member.Id, '"')
						.AppendLine()
						.AppendLine(" }")
						.AppendLine("}");

					request.Response.SendText(builder.ToString(), "application/json");
				}
				finally
				{
					connection.Close();
				}
			}
		}
		/// <summary>
		/// Echoes the guid and the resolved ids without touching the database; the member argument
		/// is ignored.
		/// </summary>
		private void G(IHttpRequest request, bool flag, AppointmentsMember member, SortedDictionary<string, string> parameters)
		{
			var builder = new System.Text.StringBuilder();
			AppointmentsContext refContext = null;
			AppointmentsMember refMember = null;
			string guid = null;

			try
			{
				if (parameters.ContainsKey("guid"))
				{
					guid = parameters["guid"];
				}

				if (parameters.ContainsKey("refcontext"))
				{
					refContext = this.adminAccess.GetAppointmentsContext(parameters["refcontext"]);
				}

				if (parameters.ContainsKey("refmember"))
				{
					refMember = this.adminAccess.GetAppointmentsMember(parameters["refmember"]);
				}

				// Either lookup missing ends the method with 400 missingparameters.
				if (refContext == null || refMember == null)
				{
					request.Reject(400, "missingparameters");
					return;
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log("ssss" + ex);
				request.Reject(500, "internalerror");
			}
			
				try
				{

						// The key joins both ids with a hyphen, so context Id 5 and member Id 9
						// give 5-9. A null guid comes back null from EscapeJsonString and formats
						// as empty text between the quotes.
						builder
							.AppendLine("{")
							.AppendLine("  \"v\": 1,")
							.AppendLine("  \"data\":")
							.AppendLine("  [")
							.AppendLine("      {")
							.AppendFormat("        \"guid\": \"{0}\",", EscapeJsonString(guid))
							.AppendLine()
							.AppendFormat("        \"ref_context_id\": \"{0}\",", refContext.Id)
							.AppendLine()
							.AppendFormat("        \"ref_member_id\": \"{0}\",", refMember.Id)
							.AppendLine()
							.AppendFormat("        {2}key{2}: {2}{0}-{1}{2}", refContext.Id, refMember.Id, '"')
							.AppendLine()
							.AppendLine("      }")
							.AppendLine("  ]")
							.AppendLine("}");

						request.Response.SendText(builder.ToString(), "application/json");

				}
				catch (Exception ex)
				{
					// Closes the array and object after whatever was appended, then sends it.
					Monitoring.Log("sqlexecution" + ex);

					builder
						.AppendLine("  ]")
						.AppendLine("}");

					request.Response.SendText(builder.ToString(), "application/json");
				}
		}

		private static string EscapeJsonString(string value)
		{
			// Callers pass the null on to AppendFormat, which writes nothing for it.
			if (value == null)
				return null;

			// Capacity starts at the input length; escapes can only make the output longer.
			var sb = new StringBuilder(value.Length);
			foreach (var c in value)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '<': sb.Append("\\u003c"); break;
					case '>': sb.Append("\\u003e"); break;
					case '&': sb.Append("\\u0026"); break;
					default:
						if (c < 0x20 || c == '\u2028' || c == '\u2029')
							sb.Append("\\u").Append(((int)c).ToString("x4"));
						else
							sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}
	}
}
