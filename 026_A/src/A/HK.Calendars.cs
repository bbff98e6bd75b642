/*
 * Prepares each appointments context's database at startup, renders weekly availability calendars
 * as text, and routes booking requests to CheckAvailable. InitializeAppointmentsDatabases goes
 * through every context returned by adminAccess. For each one it creates the catalog if it is
 * missing, runs setup commands, grants role permissions and refills the shared infoTargets map
 * with quota managers loaded from the database. GetActivityCalendar and AddActivityAppointment
 * both resolve an activity through the dispatcher client and adminAccess to reach its campaign's
 * appointments context. GetContextCalendar and GetMemberCalendar then share one pipeline: find the
 * Monday-based week, query the members' appointments, add blocking entries for non-working
 * planning slots, build a Schedule and write one line per day with a state for each time slot.
 */
#define TRACE
#pragma warning disable 1591

using ZalriRex.Data;

namespace A
{
	internal partial class AgendaServer : ZalriRex.ApplicationServer.BaseApplication
	{
		/// <summary>
		/// Clears infoTargets and rebuilds it on every call. Each context gets its own connection,
		/// which is closed in the finally block even when a step throws and ends the loop.
		/// </summary>
		private void InitializeAppointmentsDatabases()
		{
			infoTargets.Clear();
			foreach (var context in adminAccess.AppointmentsContexts)
			{
				// The connection opens without an initial catalog because the catalog may not
				// exist yet; it is selected later with ChangeDatabase.
				var connection = connectionProperties.CreateDesignConnectionNoInitialCatalog(context.Id);
				connection.MonitorConnection();
				connection.Open();
				try
				{
					var catalog = connectionProperties.GetDesignInitialCatalog(context.Id);
					var objectName = AL.A(41122);

					var command = connection.CreateCommand();
					command.CommandText = string.Format(AL.A(46333), catalog);
					// A DBNull result from this scalar query selects the creation branch. That
					// branch creates the catalog, records it against the context through
					// UpdateAppointmentContextDatabase, switches into it and creates the default
					// roles.
					var result = command.ExecuteScalar();
					command.Dispose();
					if (result is System.DBNull)
					{
						command = connection.CreateCommand();
						command.CommandText = string.Format(AL.A(46374), catalog);
						command.ExecuteNonQuery();
						adminAccess.UpdateAppointmentContextDatabase(context.Id, catalog);
						connection.ChangeDatabase(catalog);

						DataManager.CreateDefaultRoles(connection);

						if (httpDomainSettings.DbManagementAddon != null)
						{
							// Failures inside the addon's DatabaseCreated hook are only logged, so
							// the rest of the setup still runs.
							try
							{
								httpDomainSettings.DbManagementAddon.DatabaseCreated(connection, DatabasePurpose.All);
							}
							catch (System.Exception ex)
							{
								Monitoring.Log(ex.ToString(), AL.A(45209));
							}
						}
						command.Dispose();
						// Checks the new database with a 10 * 1000 = 10000 ms timeout; a failed
						// check is only logged and setup continues.
						if (!connectionProperties.VerifyConnection(10 * 1000, context.Id))
							Monitoring.Log(AL.A(46417), AL.A(45209));
					}
					else
					{
						// For an existing catalog this branch also switches into it and creates
						// default roles, so both branches reach the steps below in the same state.
						connection.ChangeDatabase(catalog);

						DataManager.CreateDefaultRoles(connection);
					}
					command = connection.CreateCommand();
					// Formatted with both the catalog and objectName. The grants that follow give
					// Users Update, Administrators Create | Call and Supervisors All on that
					// object.
					command.CommandText = string.Format(AL.A(46565), catalog, objectName);
					command.ExecuteNonQuery();
					command.Dispose();

					DataManager.GrantPermissions(connection, objectName, DbRole.User, DbPermission.Update);
					DataManager.GrantPermissions(connection, objectName, DbRole.Administrator, DbPermission.Create | DbPermission.Call);
					DataManager.GrantPermissions(connection, objectName, DbRole.Supervisor, DbPermission.All);

					// Reads the rows that describe info targets. Each row names a type that is
					// loaded with Type.GetType and instantiated with Activator.CreateInstance.
					command = connection.CreateCommand();
					command.CommandText = AL.A(48655);

					try
					{
						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								// This per-row try means a row that fails to load or parse is
								// skipped and reading continues. The outer try covers a failure of
								// the query itself.
								try
								{
									var target = System.Activator.CreateInstance(System.Type.GetType(reader[AL.A(48696)].ToString())) as Belnolia.Agenda.IInfoTarget;
									var settings = new System.Collections.Specialized.NameValueCollection();
									if (!(reader[AL.A(48713)] is System.DBNull))
									{
										// Settings text is split on CR and LF, dropping empty
										// lines. Each line splits at its first '=' only, so
										// "a=b=c" gives key "a" and value "b=c". A line without
										// '=' gets a null value, and a blank key is ignored.
										var lines = reader[AL.A(48713)].ToString().Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
										foreach (var line in lines)
										{
											var parts = line.Split(new char[] { '=' }, 2);
											if (parts[0].Trim().Length > 0)
											{
												settings.Add(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : null);
											}
										}
									}
									// Only targets implementing IQuotaManager are loaded with the
									// context and kept. The per-context list is created the first
									// time a target for that context is added.
									if (target is Belnolia.Agenda.IQuotaManager)
									{
										(target as Belnolia.Agenda.IQuotaManager).Load(context, settings);
										if (!infoTargets.ContainsKey(context.Id))
											infoTargets.Add(context.Id, new System.Collections.Generic.List<Belnolia.Agenda.IInfoTarget>());
										infoTargets[context.Id].Add(target);
									}
								}
								catch
								{
								}
							}
						}
					}
					catch
					{
					}
					// Switches to the context's catalog again before the remaining setup commands.
					connection.ChangeDatabase(catalog);

					string applicationCatalog = null;
					// applicationCatalog stays null when the service's settings or its connection
					// properties are missing. In that case the two steps formatted with
					// applicationCatalog below are skipped.
					var applicationSettings = httpDomainSettings.GetApplicationSettingsByServiceId(AL.A(45575));
					if (applicationSettings != null)
					{
						// Builds connection properties from the application's own domain settings,
						// id and a named setting, and reads their initial catalog.
						var connectionProperties = DBConnectionHelper.GetDBConnectionProperties(applicationSettings.DomainSettings, applicationSettings.ApplicationID, applicationSettings.Settings[AL.A(48730)]);
						if (connectionProperties != null)
							applicationCatalog = connectionProperties.GetInitialCatalog();
					}

					// Each of the following steps runs its command inside its own try. Only when
					// the command succeeds are all three roles granted rights on the related
					// object, so a failed step skips just its own grants.
					command = connection.CreateCommand();
					command.CommandText = AL.A(48751);

					try
					{
						command.ExecuteNonQuery();
						// This step grants Update to all three roles; the later steps grant only
						// Read.
						DataManager.GrantPermissions(connection, AL.A(52493), DbRole.User, DbPermission.Update);
						DataManager.GrantPermissions(connection, AL.A(52493), DbRole.Administrator, DbPermission.Update);
						DataManager.GrantPermissions(connection, AL.A(52493), DbRole.Supervisor, DbPermission.Update);
					}
					catch
					{
					}
					command.Dispose();

					command = connection.CreateCommand();
					command.CommandText = AL.A(52504);

					try
					{
						command.ExecuteNonQuery();
						DataManager.GrantPermissions(connection, AL.A(19136), DbRole.User, DbPermission.Read);
						DataManager.GrantPermissions(connection, AL.A(19136), DbRole.Administrator, DbPermission.Read);
						DataManager.GrantPermissions(connection, AL.A(19136), DbRole.Supervisor, DbPermission.Read);
					}
					catch
					{
					}
					command.Dispose();
					// This step and the one at the later applicationCatalog check need the
					// application catalog name in their command text.
					if (applicationCatalog != null)
					{
						command = connection.CreateCommand();
						command.CommandText = string.Format(AL.A(53590), applicationCatalog);

						try
						{
							command.ExecuteNonQuery();
							DataManager.GrantPermissions(connection, AL.A(3344), DbRole.User, DbPermission.Read);
							DataManager.GrantPermissions(connection, AL.A(3344), DbRole.Administrator, DbPermission.Read);
							DataManager.GrantPermissions(connection, AL.A(3344), DbRole.Supervisor, DbPermission.Read);
						}
						catch
						{
						}
						command.Dispose();
					}

					command = connection.CreateCommand();
					command.CommandText = AL.A(57552);

					try
					{
						command.ExecuteNonQuery();
						DataManager.GrantPermissions(connection, AL.A(15202), DbRole.User, DbPermission.Read);
						DataManager.GrantPermissions(connection, AL.A(15202), DbRole.Administrator, DbPermission.Read);
						DataManager.GrantPermissions(connection, AL.A(15202), DbRole.Supervisor, DbPermission.Read);
					}
					catch
					{
					}
					command.Dispose();

					command = connection.CreateCommand();
					command.CommandText = AL.A(58656);

					try
					{
						command.ExecuteNonQuery();
						DataManager.GrantPermissions(connection, AL.A(43490), DbRole.User, DbPermission.Read);
						DataManager.GrantPermissions(connection, AL.A(43490), DbRole.Administrator, DbPermission.Read);
						DataManager.GrantPermissions(connection, AL.A(43490), DbRole.Supervisor, DbPermission.Read);
					}
					catch
					{
					}
					command.Dispose();

					command = connection.CreateCommand();
					command.CommandText = AL.A(60920);

					try
					{
						command.ExecuteNonQuery();
						DataManager.GrantPermissions(connection, AL.A(14555), DbRole.User, DbPermission.Read);
						DataManager.GrantPermissions(connection, AL.A(14555), DbRole.Administrator, DbPermission.Read);
						DataManager.GrantPermissions(connection, AL.A(14555), DbRole.Supervisor, DbPermission.Read);
					}
					catch
					{
					}
					command.Dispose();
					if (applicationCatalog != null)
					{
						command = connection.CreateCommand();
						command.CommandText = string.Format(AL.A(62984), applicationCatalog);

						try
						{
							command.ExecuteNonQuery();
							DataManager.GrantPermissions(connection, AL.A(65704), DbRole.User, DbPermission.Read);
							DataManager.GrantPermissions(connection, AL.A(65704), DbRole.Administrator, DbPermission.Read);
							DataManager.GrantPermissions(connection, AL.A(65704), DbRole.Supervisor, DbPermission.Read);
						}
						catch
						{
						}
						command.Dispose();
					}
				}
				finally
				{
					connection.Close();
				}
			}
		}
		
		/// <summary>
		/// Returns an empty string after logging in five cases: the activity id is empty, the
		/// dispatcher's first field is empty, or the activity, its campaign or the campaign's
		/// appointments context is missing. Unexpected exceptions are logged and rethrown.
		/// </summary>
		internal string GetActivityCalendar(string activityId, System.DateTime date, string areaId, bool debug)
		{
			try
			{
				if (string.IsNullOrEmpty(activityId))
				{
					Monitoring.Log(AL.A(65745), AL.A(45209));
					return "";
				}
				// The dispatcher returns the three requested fields in order. data[0] identifies
				// the activity for GetActivity, and data[1] is the fallback area.
				var data = dispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Activity, activityId, new string[] { AL.A(65782), AL.A(65807), AL.A(65844) });
				if (string.IsNullOrEmpty(data[0] as string))
				{
					Monitoring.Log(AL.A(65875), AL.A(45209));
					return "";
				}
				var activity = adminAccess.GetActivity(data[0] as string) as ZalriRex.Admin.IActivity;
				// An explicit areaId takes precedence over the dispatcher's area, because 'as'
				// binds tighter than '??'.
				var area = areaId ?? data[1] as string;
				if (activity == null)
				{
					Monitoring.Log(AL.A(65914), AL.A(45209));
					return "";
				}
				var campaign = adminAccess.GetCampaign(activity.CampaignId);
				if (campaign == null)
				{
					Monitoring.Log(AL.A(65953), AL.A(45209));
					return "";
				}
				if (campaign.AppointmentsContextValue == null)
				{
					Monitoring.Log(AL.A(65986), AL.A(45209));
					return "";
				}
				// The campaign is looked up a second time here and its appointments context is
				// passed on.
				return GetContextCalendar(adminAccess.GetCampaign(activity.CampaignId).AppointmentsContextValue, date, area, debug);
			}
			catch (System.Exception ex)
			{
				Monitoring.Log(ex, AL.A(45209));
				throw;
			}
		}
		
		/// <summary>
		/// Builds the weekly calendar for one member. Returns an empty string when the member's
		/// context cannot be loaded or is null, without rethrowing.
		/// </summary>
		internal string GetMemberCalendar(System.DateTime date, ZalriRex.Admin.AppointmentsMember member)
		{
			ZalriRex.Admin.AppointmentsContext context = null;
			try
			{
				context = adminAccess.GetAppointmentsContext(member.Context);
				if (context == null)
				{
					return "";
				}
			}
			catch
			{
				return "";
			}

			var result = new System.Text.StringBuilder();

			// Steps back to Monday: a Thursday moves back three days and a Monday stays. weekEnd,
			// seven days later, is exclusive in the day loops.
			var weekStart = date.Date;
			while (weekStart.DayOfWeek != System.DayOfWeek.Monday) weekStart = weekStart.AddDays(-1d);
			var weekEnd = weekStart.AddDays(7);

			try
			{
				// Wraps the single member in an array so the query-building and grouping steps
				// work the same way as in GetContextCalendar.
				var members = new ZalriRex.Admin.AppointmentsMember[] { member };
				if (members != null)
				{
					var query = new System.Text.StringBuilder();
					var planning = adminAccess.GetPlanning(context.PlanningId);

					// The query is a prefix, then comma-separated placeholders @member0, @member1
					// and so on, then a suffix. With one member the list is just @member0, and the
					// values are bound as parameters.
					query.Append(AL.A(66031));
					for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
					{
						if (memberIndex > 0) query.Append(',');
						query.Append("@member").Append(memberIndex);
					}
					query.Append(AL.A(66341));
					var connection = connectionProperties.CreateConnectionNoInitialCatalog(context.Id);
					connection.MonitorConnection();
					connection.Open();
					try
					{
						connection.ChangeDatabase(connectionProperties.GetInitialCatalog(context.Id));

						var command = connection.CreateCommand();
						command.CommandText = query.ToString();
						// Binds the week bounds. A member with a null Id is bound as an empty
						// string.
						command.Parameters.AddWithValue(AL.A(66380), weekStart);
						command.Parameters.AddWithValue(AL.A(66401), weekEnd);
						for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
							command.Parameters.AddWithValue("@member" + memberIndex, members[memberIndex].Id ?? "");

						var reader = command.ExecuteReader();
						// The group gets a freshly generated GUID as its name, formatted with the
						// given format string.
						var group = new Belnolia.Agenda.Group(System.Guid.NewGuid().ToString(AL.A(13059)));
						for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
						{
							var user = new Belnolia.Agenda.User(members[memberIndex].Id);
							group.Add(user);
							// For a member with a planning, every non-working slot of each day in
							// the week becomes a dummy appointment with empty texts, so the
							// schedule treats it as taken.
							if (!string.IsNullOrEmpty(members[memberIndex].PlanningId))
							{
								for (var day = weekStart; day < weekEnd; day = day.AddDays(1d))
								{
									var planningMap = new ZalriRex.AgendaServer.PlanningMap(adminAccess.GetPlanning(members[memberIndex].PlanningId), day);
									for (int slotIndex = 0; slotIndex < planningMap.Count; slotIndex++)
									{
										if (!planningMap[slotIndex].Working) ((System.Collections.Generic.List<Belnolia.Agenda.Appointment>)user.Calendar).Add((Belnolia.Agenda.Appointment)new Belnolia.Agenda.DummyAppointment(members[memberIndex].Id, planningMap[slotIndex].From, planningMap[slotIndex].To, "", "", null));
									}
								}
							}
						}

						// Rows are attached to users by name. currentUser is reused while
						// consecutive rows share a name; a new name is looked up in the group, or
						// added as a new user if it is not there yet.
						Belnolia.Agenda.User currentUser = null;
						while (reader.Read())
						{
							var userName = reader[AL.A(3473)].ToString();
							// The two time columns are cast straight to DateTime and the two text
							// columns to string.
							var appointment = new Belnolia.Agenda.Appointment(userName, (System.DateTime)reader[AL.A(3873)], (System.DateTime)reader[AL.A(6320)], (string)reader[AL.A(20001)], (string)reader[AL.A(6446)], null);
							if (currentUser == null || currentUser.UserName != userName)
							{
								if (!group.Contains(userName))
								{
									currentUser = new Belnolia.Agenda.User(userName);
									group.Add(currentUser);
								}
								else
								{
									currentUser = group[userName];
								}
							}
							((System.Collections.Generic.List<Belnolia.Agenda.Appointment>)currentUser.Calendar).Add(appointment);
						}
						reader.Close();

						// The schedule is built at the context's granularity from the group
						// holding both real and dummy appointments.
						var schedule = new Belnolia.Agenda.Schedule(context.Granularity, group);
						for (var day = weekStart; day < weekEnd; day = day.AddDays(1d))
						{
							// The day's window runs from the context's start time of day to its
							// end time. The range passed to the schedule indexer ends 1 ms after
							// dayEnd.
							var dayStart = day.Add(ZalriRex.Admin.AppointmentsContext.ConvertToDateTime(context.StartTime).TimeOfDay);
							var dayEnd = day.Add(ZalriRex.Admin.AppointmentsContext.ConvertToDateTime(context.EndTime).TimeOfDay);
							ZalriRex.AgendaServer.PlanningMap dayPlanning = null;
							var items = schedule[dayStart, dayEnd.AddMilliseconds(1)];
							if (planning != null) dayPlanning = new ZalriRex.AgendaServer.PlanningMap(planning, day);
							if (items.Length != 0)
							{
								// The day header holds the day's start as milliseconds since the
								// Unix epoch in UTC: the tick difference divided by 10000 ticks
								// per millisecond. A day starting exactly one day after the epoch
								// gives 86400000.
								result.Append(AL.A(66418)).Append(((day.ToUniversalTime().Ticks - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).Ticks) / 10000L).ToString()).Append(AL.A(66423));
								for (int itemIndex = 0; itemIndex < items.Length; itemIndex++)
								{
									// State codes: 2 means the slot lies outside the context
									// planning's working time. 1 means it starts before now plus
									// InitialDelay hours, or it is labelled. 0 means neither
									// applies. With InitialDelay 24, a slot starting within the
									// next 24 hours gets 1.
									int state = 0;
									if (dayPlanning != null && !dayPlanning.IsWorking(items[itemIndex].From, items[itemIndex].To))
									{
										state = 2;
									}
									else
									{
										if (items[itemIndex].From < System.DateTime.Now.Add(new System.TimeSpan(context.InitialDelay, 0, 0)))
										{
											state = 1;
										}
									}
									if (state == 0 && items[itemIndex].OccupationLevel == Belnolia.Agenda.ScheduleOccupationLevel.Label)
										state = 1;
									// Each slot is written as its time name, numeric occupation
									// level, state and label. The label is passed through JScript
									// escape, and an empty label is written as empty text.
									result.Append(AL.A(66426)).Append(items[itemIndex].TimeName).Append(',').Append(((int)items[itemIndex].OccupationLevel).ToString()).Append(',').Append(state.ToString()).Append(',').Append(string.IsNullOrEmpty(items[itemIndex].Label) ? "" : Microsoft.JScript.GlobalObject.escape(items[itemIndex].Label)).Append(AL.A(66423));
								}
								// Ends the day's line; days with no schedule items produce no line
								// at all.
								result.AppendLine(AL.A(66431));
							}
						}
					}
					finally
					{
						connection.Close();
					}
				}
				else
				{
					Monitoring.Log(string.Format(AL.A(66434), context.Id), AL.A(45209));
				}
			}
			catch (System.Exception ex)
			{
				Monitoring.Log(ex, AL.A(45209));
				throw;
			}

			return result.ToString();
		}
		
		/// <summary>
		/// Builds the weekly calendar for a whole context, or for one area within it. It uses the
		/// same output format as GetMemberCalendar, plus a UTC offset and daylight flag in each day
		/// header and a look-ahead over the slots a default appointment would cover.
		/// </summary>
		internal string GetContextCalendar(ZalriRex.Admin.AppointmentsContext context, System.DateTime date, string areaId, bool debug)
		{
			// Number of slots one default appointment covers, rounded up. For example, 45 / 15
			// gives 3, and 50 / 15 = 3.33 gives 4.
			var slotsPerAppointment = (int)System.Math.Ceiling((double)context.DefaultAppointmentDuration / (double)context.Granularity);

			var result = new System.Text.StringBuilder();

			// This date is moved back to Monday further down, after the area and setting have been
			// read.
			var weekStart = date.Date;

			var areaIsMember = false;
			ZalriRex.Admin.AppointmentsArea area = null;
			if (!string.IsNullOrEmpty(areaId)) area = adminAccess.GetAppointmentsArea(areaId);

			bool areaAsMember;
			// A missing or unparsable setting means false.
			if (!bool.TryParse(m_Settings[AL.A(66485)], out areaAsMember)) areaAsMember = false;

			while (weekStart.DayOfWeek != System.DayOfWeek.Monday) weekStart = weekStart.AddDays(-1d);
			var weekEnd = weekStart.AddDays(7);

			try
			{
				ZalriRex.Admin.AppointmentsMember[] members = null;
				// Without an area, members come from the whole context; with an area, from that
				// area alone.
				if (string.IsNullOrEmpty(areaId))
				{
					members = adminAccess.GetAppointmentsMembersFromContext(context.Id);
				}
				else
				{
					members = adminAccess.GetAppointmentsMembersFromArea(areaId);
				}
				// When no members are found, the area itself can stand in as the only member,
				// using its Id. This needs the setting to be true and the area to exist, and
				// areaIsMember then tells the Schedule about it.
				if (members == null || members.Length == 0)
				{
					if (debug) Monitoring.Log(string.Format(AL.A(66522),
						new object[] { context.Id, areaId, areaAsMember, area == null ? AL.A(66686) : area.Id }), AL.A(45209));
					if (areaAsMember && area != null)
					{
						var areaMember = new ZalriRex.Admin.AppointmentsMember();
						areaMember.Id = area.Id;
						members = new ZalriRex.Admin.AppointmentsMember[] { areaMember };
						areaIsMember = true;
					}
				}
				if (members != null && members.Length > 0)
				{
					var query = new System.Text.StringBuilder();
					var planning = adminAccess.GetPlanning(context.PlanningId);

					query.Append(AL.A(66031));
					for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
					{
						if (memberIndex > 0) query.Append(',');
						query.Append("@member").Append(memberIndex);
					}
					// With an area, its id is added as an extra @area placeholder in the same
					// list, so rows booked against the area are read too.
					if (!string.IsNullOrEmpty(areaId)) query.Append(',').Append("@area");
					query.Append(AL.A(66341));
					var connection = connectionProperties.CreateConnectionNoInitialCatalog(context.Id);
					connection.MonitorConnection();
					connection.Open();
					try
					{
						connection.ChangeDatabase(connectionProperties.GetInitialCatalog(context.Id));

						var command = connection.CreateCommand();
						command.CommandText = query.ToString();
						command.Parameters.AddWithValue(AL.A(66380), weekStart);
						command.Parameters.AddWithValue(AL.A(66401), weekEnd);
						for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
							command.Parameters.AddWithValue("@member" + memberIndex, members[memberIndex].Id ?? "");
						if (!string.IsNullOrEmpty(areaId)) command.Parameters.AddWithValue("@area", areaId);

						var reader = command.ExecuteReader();
						var group = new Belnolia.Agenda.Group(System.Guid.NewGuid().ToString(AL.A(13059)));
						for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
						{
							var user = new Belnolia.Agenda.User(members[memberIndex].Id);
							group.Add(user);
							if (!string.IsNullOrEmpty(members[memberIndex].PlanningId))
							{
								for (var day = weekStart; day < weekEnd; day = day.AddDays(1d))
								{
									var planningMap = new ZalriRex.AgendaServer.PlanningMap(adminAccess.GetPlanning(members[memberIndex].PlanningId), day);
									for (int slotIndex = 0; slotIndex < planningMap.Count; slotIndex++)
									{
										if (!planningMap[slotIndex].Working)
										{
											((System.Collections.Generic.List<Belnolia.Agenda.Appointment>)user.Calendar).Add((Belnolia.Agenda.Appointment)new Belnolia.Agenda.DummyAppointment(members[memberIndex].Id, planningMap[slotIndex].From, planningMap[slotIndex].To, "", "", null));
											// In debug mode, each non-working slot added as a
											// dummy appointment is traced with the member's
											// description.
											if (debug) System.Diagnostics.Trace.WriteLine(string.Format(AL.A(66695), members[memberIndex].Description, planningMap[slotIndex].From, planningMap[slotIndex].To), AL.A(66766));
										}
									}
								}
							}
						}

						Belnolia.Agenda.User currentUser = null;
						while (reader.Read())
						{
							var userName = reader[AL.A(3473)].ToString();
							var appointment = new Belnolia.Agenda.Appointment(userName, (System.DateTime)reader[AL.A(3873)], (System.DateTime)reader[AL.A(6320)], (string)reader[AL.A(20001)], (string)reader[AL.A(6446)], null);
							if (currentUser == null || currentUser.UserName != userName)
							{
								if (!group.Contains(userName))
								{
									currentUser = new Belnolia.Agenda.User(userName);
									group.Add(currentUser);
								}
								else
								{
									currentUser = group[userName];
								}
							}
							((System.Collections.Generic.List<Belnolia.Agenda.Appointment>)currentUser.Calendar).Add(appointment);
						}
						reader.Close();

						Belnolia.Agenda.Schedule schedule = null;
						// With an area, the schedule also receives the area's MaxAppointments and
						// MaxConcurentAppointments limits and the areaIsMember flag.
						if (area != null)
						{
							schedule = new Belnolia.Agenda.Schedule(context.Granularity, group, area.MaxAppointments, area.MaxConcurentAppointments, areaIsMember);
						}
						else
						{
							schedule = new Belnolia.Agenda.Schedule(context.Granularity, group);
						}
						schedule.Debug = debug;
						for (var day = weekStart; day < weekEnd; day = day.AddDays(1d))
						{
							var dayStart = day.Add(ZalriRex.Admin.AppointmentsContext.ConvertToDateTime(context.StartTime).TimeOfDay);
							var dayEnd = day.Add(ZalriRex.Admin.AppointmentsContext.ConvertToDateTime(context.EndTime).TimeOfDay);
							ZalriRex.AgendaServer.PlanningMap dayPlanning = null;
							var items = schedule[dayStart, dayEnd.AddMilliseconds(1)];
							if (planning != null) dayPlanning = new ZalriRex.AgendaServer.PlanningMap(planning, day);
							if (items.Length != 0)
							{
								// The header also carries the local UTC offset in minutes and a
								// daylight-saving flag (1 or 0), both evaluated at noon of that
								// day.
								var utcOffset = (int)System.TimeZone.CurrentTimeZone.GetUtcOffset(day.AddHours(12d)).TotalMinutes;
								var daylightSaving = System.TimeZone.CurrentTimeZone.IsDaylightSavingTime(day.AddHours(12d)) ? 1 : 0;
								result.Append(AL.A(66418)).Append((((day.ToUniversalTime().Ticks - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).Ticks) / 10000L).ToString())).Append(',').Append(utcOffset.ToString()).Append(',').Append(daylightSaving.ToString()).Append(AL.A(66423));
								for (int itemIndex = 0; itemIndex < items.Length; itemIndex++)
								{
									int state = 0;
									if (dayPlanning != null && !dayPlanning.IsWorking(items[itemIndex].From, items[itemIndex].To))
									{
										if (debug) System.Diagnostics.Trace.WriteLine(string.Format(AL.A(66791), items[itemIndex].From, items[itemIndex].To), AL.A(66766));
										state = 2;
									}
									else
									{
										if (items[itemIndex].From < System.DateTime.Now.Add(new System.TimeSpan(context.InitialDelay, 0, 0)))
										{
											state = 1;
										}
										if (state == 0)
										{
											// Look-ahead: a slot that is still 0 becomes 1 if any
											// of the next slotsPerAppointment - 1 slots is
											// labelled or outside working time, stopping at the
											// last item. With 3 slots per appointment, items
											// itemIndex + 1 and itemIndex + 2 are checked.
											for (int nextIndex = itemIndex + 1; nextIndex < itemIndex + slotsPerAppointment && nextIndex < items.Length; nextIndex++)
											{
												if (items[nextIndex].OccupationLevel == Belnolia.Agenda.ScheduleOccupationLevel.Label)
													state = 1;
												if (dayPlanning != null && !dayPlanning.IsWorking(items[nextIndex].From, items[nextIndex].To))
													state = 1;
											}
										}
									}
									// A labelled slot that passed every other check is still
									// written with state 1.
									if (state == 0 && items[itemIndex].OccupationLevel == Belnolia.Agenda.ScheduleOccupationLevel.Label)
										state = 1;
									result.Append(AL.A(66426)).Append(items[itemIndex].TimeName).Append(',').Append(((int)items[itemIndex].OccupationLevel).ToString()).Append(',').Append(state.ToString()).Append(',').Append(string.IsNullOrEmpty(items[itemIndex].Label) ? "" : Microsoft.JScript.GlobalObject.escape(items[itemIndex].Label)).Append(AL.A(66423));
								}
								result.AppendLine(AL.A(66431));
							}
						}
					}
					finally
					{
						connection.Close();
					}
				}
				else
				{
					// Logged with the context and area ids when there are still no members, even
					// after the area fallback.
					Monitoring.Log(string.Format(AL.A(66846), context.Id, areaId), AL.A(45209));
				}
			}
			catch (System.Exception ex)
			{
				Monitoring.Log(ex, AL.A(45209));
				throw;
			}

			return result.ToString();
		}
		
		/// <summary>
		/// Returns an empty string after logging when the dispatcher data is null or has fewer than
		/// three fields, when the activity is missing, or when the campaign has no appointments
		/// context. Exceptions are logged and rethrown.
		/// </summary>
		internal string AddActivityAppointment(string activityId, System.DateTime time, int duration, string description, string areaId)
		{
			try
			{
				var data = dispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Activity, activityId, new string[] { AL.A(65782), AL.A(65807), AL.A(65844) });
				if (data == null || data.Length < 3)
				{
					Monitoring.Log(string.Format(AL.A(66929), activityId), AL.A(45209));
					return "";
				}
				var activity = adminAccess.GetActivity(data[0] as string) as ZalriRex.Admin.IActivity;
				if (activity == null)
				{
					Monitoring.Log(string.Format(AL.A(66972), data[0], activityId), AL.A(45209));
					return "";
				}
				var campaign = adminAccess.GetCampaign(activity.CampaignId);
				// An explicit areaId takes precedence over the dispatcher's area field.
				var area = areaId ?? data[1] as string;
				var context = campaign.AppointmentsContextValue;
				if (context == null)
				{
					Monitoring.Log(string.Format(AL.A(67049), campaign.Id, activityId), AL.A(45209));
					return "";
				}
				// A duration of zero or less is replaced by the context's default appointment
				// duration.
				if (!(duration > 0))
				{
					duration = context.DefaultAppointmentDuration;
				}
				// The availability check and booking are delegated to CheckAvailable, which also
				// receives the dispatcher's third field.
				return CheckAvailable(campaign, activity, data[2] as string, context, time, duration, description, area);
			}
			catch (System.Exception ex)
			{
				Monitoring.Log(ex, AL.A(45209));
				throw;
			}
		}
	}
}
