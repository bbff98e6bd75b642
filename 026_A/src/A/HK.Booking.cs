/*
 * Books appointments for a campaign activity against an appointments context or area.
 * CheckAvailable first narrows the candidate members by their planned off-time and derives booking
 * caps from the area. It then counts existing appointments with SQL queries on the context's
 * database, picks the least-loaded free member and inserts the appointment row. P turns a dialing
 * item id into its activity, campaign and context, then hands the appointment id to A, which runs
 * one command and returns the affected row count as text. Each database method opens its own
 * connection, switches to the context's catalog and closes it in a finally block, and every method
 * logs any exception under one category before rethrowing it.
 */
namespace A
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Text;

    using ZalriRex.Admin;
    using ZalriRex.Data;
    using Microsoft.JScript;
    using ZalriRex.ApplicationServer;
    using ZalriRex.Dispatcher;
    using ZalriRex.AgendaServer;

    using Belnolia.Agenda;

    internal partial class AgendaServer : BaseApplication
    {
        /// <summary>
        /// Result == "" => no error
        /// Result == Appointment => success
        /// </summary>
        internal string CheckAvailable(Campaign campaign, IActivity activity, string contactId, AppointmentsContext context, DateTime start, int duration, string location, string areaId)
        {
            // On success this holds one line: the appointment id, the start as milliseconds since
            // the Unix epoch in UTC, and the member user name, separated by semicolons. When the
            // user name is non-empty it continues with the escaped member, area and context
            // descriptions, the duration and the escaped mailbox id. It stays empty when no member
            // is left, the day cap is reached or no one is free.
            StringBuilder result = new StringBuilder();

            // The duration is in minutes; end bounds both the availability queries and the
            // inserted row.
            DateTime end = start.AddMinutes(duration);

            bool allowEscape;
            bool noUsers = false;
            // Int32.MaxValue stands for no cap; the area values below can only replace it when an
            // area was found.
            int maxAppointments = Int32.MaxValue;
            int maxConcurrent = Int32.MaxValue;

            // area stays null when no areaId is given or the lookup returns null, and then no caps
            // are applied and the fallback member below is not created.
            AppointmentsArea area = null;
            if (!string.IsNullOrEmpty(areaId))
                area = adminAccess.GetAppointmentsArea(areaId);

            // A value that does not parse as a boolean counts as false, which keeps the fallback
            // member below switched off.
            if (!Boolean.TryParse(m_Settings[AL.A(66485)], out allowEscape))
                allowEscape = false;

            try
            {
                List<AppointmentsMember> members = null;
                if (String.IsNullOrEmpty(areaId))
                {
                    // A null array from either lookup becomes an empty list, so the count check
                    // below handles both a null and an empty result.
                    members = new List<AppointmentsMember>(adminAccess.GetAppointmentsMembersFromContext(context.Id) ?? new AppointmentsMember[0]);
                }
                else
                {
                    members = new List<AppointmentsMember>(adminAccess.GetAppointmentsMembersFromArea(areaId) ?? new AppointmentsMember[0]);
                }
                if (members.Count == 0)
                {
                    Monitoring.Log(String.Format(AL.A(66522), context.Id, areaId, allowEscape, area == null ? AL.A(66686) : area.Id), AL.A(45209));
                    if (allowEscape && area != null)
                    {
                        // The placeholder member carries the area id as its Id, so the day query
                        // below runs against the area id; noUsers switches the busy check to the
                        // command that takes only the slot times.
                        AppointmentsMember escapeMember = new AppointmentsMember();
                        escapeMember.Id = areaId;
                        members = new List<AppointmentsMember>(new AppointmentsMember[] { escapeMember });
                        noUsers = true;
                        if (area.MaxAppointments > 0)
                        {
                            maxAppointments = area.MaxAppointments;
                        }
                        if (area.MaxConcurentAppointments > 0)
                        {
                            maxConcurrent = area.MaxConcurentAppointments;
                        }
                        else
                        {
                            // Here MaxConcurentAppointments is zero or negative and is added to
                            // the appointment cap. With MaxAppointments 10 and concurrency -2 the
                            // cap is 8; with both zero it stays Int32.MaxValue.
                            maxConcurrent = maxAppointments + area.MaxConcurentAppointments;
                        }
                    }
                }
                else
                {
                    // Drops each member whose planning has a non-working entry overlapping the
                    // slot on any calendar day from the start date through the end date. Members
                    // without a planning id are kept as they are.
                    for (int i = 0; i < members.Count; i++) // Is member available ? (not planned off)
                    {
                        // First we extract Working&Planning of user
                        if (!string.IsNullOrEmpty(members[i].PlanningId))
                        {
                            bool removed = false;
                            // For each day of the week on look
                            for (DateTime day = start.Date; !removed && day <= start.AddMinutes(duration).Date; day = day.AddDays(1))
                            {
                                // The planning map is rebuilt for each day, so a slot crossing
                                // midnight is checked against both days.
                                PlanningMap planning = new PlanningMap(adminAccess.GetPlanning(members[i].PlanningId), day);
                                // Is Working?
                                for (int j = 0; j < planning.Count; j++)
                                {
                                    // Overlap is strict: an off period 12:00-13:00 against a slot
                                    // 11:00-12:00 gives From 12:00 < end 12:00 as false, so the
                                    // member stays.
                                    if (!planning[j].Working)
                                    {
                                        // Off => are we in planning ?
                                        if (planning[j].From < start.AddMinutes(duration) && planning[j].To > start)
                                        {
                                            // Decrementing i keeps the loop on the member that
                                            // shifts into this index, and removed ends the day
                                            // loop for a member already gone.
                                            members.RemoveAt(i--);// do not book user
                                            removed = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (area != null)
                    {
                        // A negative MaxAppointments is relative to the members left after the
                        // planning check: 5 members and -2 give a cap of 3. Zero leaves the cap
                        // unlimited.
                        if (area.MaxAppointments < 0)
                            maxAppointments = members.Count + area.MaxAppointments;
                        else if (area.MaxAppointments > 0)
                            maxAppointments = area.MaxAppointments;
                        if (area.MaxConcurentAppointments > 0)
                        {
                            maxConcurrent = area.MaxConcurentAppointments;
                        }
                        else
                        {
                            // Zero or negative concurrency is also relative to the member count: 4
                            // members with -1 allow 3 concurrent bookings, and with 0 they allow
                            // 4.
                            maxConcurrent = members.Count + area.MaxConcurentAppointments;
                        }
                    }
                }

                // With no members left nothing is queried, and the empty result reports that no
                // booking was made.
                if (members.Count > 0)
                {
                    // We did not exceed the limit, let's ask for slot availability
                    StringBuilder query = new StringBuilder();
                    query.Append(AL.A(67160));
                    for (int i = 0; i < members.Count; ++i)
                    {
                        if (i > 0) query.Append(',');
                        // Each member id gets its own numbered parameter, so the list travels as
                        // @memberId0, @memberId1 and so on rather than as text in the SQL.
                        query.Append("@memberId").Append(i);
                    }
                    query.Append(AL.A(67422));
                    // The connection opens without a catalog and is switched to the context's
                    // catalog right after opening.
                    SqlConnection connection = connectionProperties.CreateConnectionNoInitialCatalog(context.Id);
                    connection.MonitorConnection();
                    connection.Open();
                    try
                    {
                        connection.ChangeDatabase(connectionProperties.GetInitialCatalog(context.Id));
                        SqlCommand command = connection.CreateCommand();
                        command.CommandText = query.ToString();
                        for (int i = 0; i < members.Count; ++i)
                            command.Parameters.AddWithValue("@memberId" + i, members[i].Id ?? "");
                        SqlParameter paramStart = command.Parameters.AddWithValue(AL.A(66380), start.Date);
                        // The range covers whole days, from midnight of the start date to midnight
                        // after the end date. Each row read below adds one to count, which is then
                        // compared with maxAppointments.
                        SqlParameter paramEnd = command.Parameters.AddWithValue(AL.A(66401), end.Date.AddDays(1));
                        // Every member is seeded into the group, so members with no rows still
                        // appear with an empty calendar and can win the least-loaded choice below.
                        Group freeUsers = new Group(Guid.NewGuid().ToString(AL.A(13059)));
                        for (int i = 0; i < members.Count; ++i)
                            freeUsers.Add(new User(members[i].Id));
                        int count = 0;
                        User currentUser = null;
                        SqlDataReader reader = command.ExecuteReader();
                        try
                        {
                            while (reader.Read())
                            {
                                string agenda = reader[AL.A(3473)].ToString();
                                Appointment appointment = new Appointment(agenda, (DateTime)reader[AL.A(3873)], (DateTime)reader[AL.A(6320)], "", "", null);
                                // currentUser is reused while consecutive rows share an agenda,
                                // which saves a group lookup per row. An agenda not yet in the
                                // group is added to it and so also becomes a candidate.
                                if (currentUser == null || currentUser.UserName != agenda)
                                {
                                    if (!freeUsers.Contains(agenda))
                                    {
                                        currentUser = new User(agenda);
                                        freeUsers.Add(currentUser);
                                    }
                                    else
                                    {
                                        currentUser = freeUsers[agenda];
                                    }
                                }
                                currentUser.Calendar.Add(appointment);
                                count++;
                            }
                        }
                        finally
                        {
                            reader.Close();
                            command.Dispose();
                        }

                        // Booking goes on only while the day total is under the cap; a cap
                        // computed below zero also lets it go on.
                        if (maxAppointments < 0 || count < maxAppointments)
                        {
                            if (!noUsers)
                            {
                                query = new StringBuilder();
                                // This query uses the exact slot start and end rather than whole
                                // days. Every row it returns counts as busy and removes that
                                // agenda from the candidates.
                                query.Append(AL.A(67425));
                                for (int i = 0; i < members.Count; ++i)
                                {
                                    if (i > 0) query.Append(',');
                                    query.Append("@memberId").Append(i);
                                }
                                query.Append(AL.A(67422));
                                command = connection.CreateCommand();
                                command.CommandText = query.ToString();
                                for (int i = 0; i < members.Count; ++i)
                                    command.Parameters.AddWithValue("@memberId" + i, members[i].Id ?? "");
                                paramStart = command.Parameters.AddWithValue(AL.A(66380), start);
                                paramEnd = command.Parameters.AddWithValue(AL.A(66401), end);
                                reader = command.ExecuteReader();
                                int busy = 0;
                                try
                                {
                                    while (reader.Read())
                                    {
                                        string agenda = reader[AL.A(3473)].ToString();
                                        busy++;
                                        if (freeUsers.Contains(agenda))
                                            freeUsers.Remove(agenda);
                                    }
                                }
                                finally
                                {
                                    reader.Close();
                                    command.Dispose();
                                }
                                // Reaching the concurrency cap empties the group, so nobody is
                                // booked even when some members are still free.
                                if (busy >= maxConcurrent)
                                {
                                    freeUsers.Clear();
                                }
                            }
                            else
                            {
                                // For the placeholder member the command takes only the slot
                                // times, so busy counts the rows whatever member they belong to.
                                command = connection.CreateCommand();
                                command.CommandText = AL.A(67633);
                                paramStart = command.Parameters.AddWithValue(AL.A(66380), start);
                                paramEnd = command.Parameters.AddWithValue(AL.A(66401), end);
                                reader = command.ExecuteReader();
                                int busy = 0;
                                try
                                {
                                    while (reader.Read())
                                    {
                                        busy++;
                                    }
                                }
                                finally
                                {
                                    reader.Close();
                                    command.Dispose();
                                }
                                if (busy >= maxConcurrent)
                                {
                                    freeUsers.Clear();
                                }
                            }

                            if (freeUsers.Count > 0)
                            {
                                // Ties keep the earlier member because the comparison is strict,
                                // so the order of the group decides between equally loaded
                                // members.
                                int min = 999999;
                                int userIndex = -1;
                                for (int i = 0; i < freeUsers.Count; ++i)
                                {
                                    if (freeUsers[i].Calendar.Count < min)
                                    {
                                        min = freeUsers[i].Calendar.Count;
                                        userIndex = i;
                                    }
                                }
                                command = connection.CreateCommand();
                                command.CommandText = AL.A(67805);
                                string appointmentId = Guid.NewGuid().ToString(AL.A(13059));
                                string description, place;
                                // A location containing a backslash is split at its first
                                // backslash: "North\Room 2" gives the description "North". Without
                                // a backslash the context description is used.
                                if (string.IsNullOrEmpty(location) || location.IndexOf('\\') < 0)
                                {
                                    description = context.Description;
                                    place = location;
                                }
                                else
                                {
                                    description = location.Substring(0, location.IndexOf('\\'));
                                    place = location.Substring(location.IndexOf('\\') + 1);
                                }
                                command.Parameters.AddWithValue(AL.A(68371), appointmentId);
                                command.Parameters.AddWithValue(AL.A(19797), freeUsers[userIndex].UserName);
                                command.Parameters.AddWithValue(AL.A(68400), context.Id);
                                command.Parameters.AddWithValue(AL.A(68421), areaId == null ? "" : areaId);
                                command.Parameters.AddWithValue(AL.A(68436), campaign == null ? "" : campaign.Id);
                                command.Parameters.AddWithValue(AL.A(68459), activity == null ? "" : activity.Id);
                                command.Parameters.AddWithValue(AL.A(68482), contactId == null ? "" : contactId);
                                command.Parameters.AddWithValue(AL.A(66380), start);
                                command.Parameters.AddWithValue(AL.A(66401), end);
                                command.Parameters.AddWithValue(AL.A(68505), description);
                                command.Parameters.AddWithValue(AL.A(68518), location == null ? "" : location);
                                // Only a single inserted row counts as success; otherwise the
                                // result holds just the line break appended below.
                                if (command.ExecuteNonQuery() == 1)
                                {
                                    result.Append(appointmentId).Append(';');
                                    // Ticks since the Unix epoch divided by TicksPerMillisecond
                                    // give milliseconds. A start one second after the epoch in UTC
                                    // yields 10,000,000 ticks / 10,000 = 1000. ToUniversalTime
                                    // treats an unspecified kind as local time.
                                    result.Append((start.ToUniversalTime().Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerMillisecond).Append(';');
                                    result.Append(freeUsers[userIndex].UserName);
                                    if (!string.IsNullOrEmpty(freeUsers[userIndex].UserName))
                                    {
                                        AppointmentsMember member = adminAccess.GetAppointmentsMember(freeUsers[userIndex].UserName);
                                        result.Append(';');
                                        // escape percent-encodes the free-text fields, so a
                                        // semicolon inside a description cannot shift the fields
                                        // of the record.
                                        result.Append(GlobalObject.escape(member == null ? "" : member.Description)).Append(';');
                                        result.Append(GlobalObject.escape(area == null ? "" : area.Description)).Append(';');
                                        result.Append(GlobalObject.escape(context.Description)).Append(';');
                                        result.Append(duration).Append(';');
                                        result.Append(GlobalObject.escape(member == null ? "" : member.MailboxId));
                                    }
                                }
                                result.AppendLine();
                            }
                        }
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown unchanged, so the caller still sees the
                // original error and stack.
                Monitoring.Log(ex, AL.A(45209));
                throw;
            }

            return result.ToString();
        }

        /// <summary>
        /// Resolves the dialing item to its activity using the first of the three requested fields,
        /// then the activity's campaign and its appointments context, and passes that context with
        /// the appointment id to A. A null at any step makes the chained member access throw, and
        /// that exception is logged and rethrown.
        /// </summary>
        internal string P(string itemId, string appointmentId)
        {
            try
            {
                object[] record = dispatcherClient.GetItemData(DispatcherItemTypes.Dialing, itemId, new string[] { AL.A(65782), AL.A(65807), AL.A(65844) });
                IActivity activity = adminAccess.GetActivity(record[0] as string);
                return A(adminAccess.GetCampaign(activity.CampaignId).AppointmentsContextValue, appointmentId);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, AL.A(45209));
                throw;
            }
        }

        internal string F(string itemId)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, AL.A(45209));
                throw;
            }
            return null;
        }

        /// <summary>
        /// Walks the chain from dialing item to activity, campaign and appointments context,
        /// logging and returning an empty string at the first missing link.
        /// </summary>
        internal string R(string itemId, string areaId)
        {
            try
            {
                if (String.IsNullOrEmpty(itemId))
                {
                    Monitoring.Log(AL.A(65745), AL.A(45209));
                    return "";
                }
                object[] record = dispatcherClient.GetItemData(DispatcherItemTypes.Dialing, itemId, new string[] { AL.A(65782), AL.A(65807), AL.A(65844) });
                if (string.IsNullOrEmpty(record[0] as string))
                {
                    Monitoring.Log(AL.A(65875), AL.A(45209));
                    return "";
                }
                IActivity activity = adminAccess.GetActivity(record[0] as string);
                // An explicit areaId wins; when it is null, the second field of the dialing item
                // supplies the zone.
                string zone = areaId != null ? areaId : record[1] as string;

                if (activity == null)
                {
                    Monitoring.Log(AL.A(65914), AL.A(45209));
                    return "";
                }
                Campaign campaign = adminAccess.GetCampaign(activity.CampaignId);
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
                AppointmentsArea area = null;
                AppointmentsMember[] members = null;
                if (!string.IsNullOrEmpty(zone))
                    area = adminAccess.GetAppointmentsArea(zone);
                // Members come from the campaign's context when areaId is null or empty, even if
                // the item supplied a zone; with an areaId they come from that area.
                if (String.IsNullOrEmpty(areaId))
                    members = adminAccess.GetAppointmentsMembersFromContext(campaign.AppointmentsContextValue.Id);
                else
                    members = adminAccess.GetAppointmentsMembersFromArea(zone);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, AL.A(45209));
                throw;
            }
            return null;
        }

        /// <summary>
        /// Runs one command keyed by the appointment id on the context's catalog and returns the
        /// number of affected rows as text, such as "1" or "0".
        /// </summary>
        internal string A(AppointmentsContext context, string appointmentId)
        {
            try
            {
                SqlConnection connection = connectionProperties.CreateConnectionNoInitialCatalog(context.Id);
                connection.MonitorConnection();
                connection.Open();
                try
                {
                    connection.ChangeDatabase(connectionProperties.GetInitialCatalog(context.Id));
                    SqlCommand command = connection.CreateCommand();
                    command.CommandText = AL.A(68543);
                    command.Parameters.AddWithValue(AL.A(68371), appointmentId);
                    int count = command.ExecuteNonQuery();
                    return count.ToString();
                }
                finally
                {
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, AL.A(45209));
                throw;
            }
        }
    }
}
