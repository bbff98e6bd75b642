/*
 * Runs the dialer's missed-contact sweeps and qualification updates against a database, using
 * command objects the base class holds. Each operation takes the instance lock, opens its
 * command's connection, lets an abstract Prepare hook fill in the command, executes it, and closes
 * the connection in a finally block. The four sweeps share m_VerifyMissedCommand and differ only
 * in what they pass to PrepareVerifyMissed. Each sweep collects the first column of every returned
 * row. Errors are logged at error level and not rethrown, and the public overloads drop the
 * collected list.
 */
namespace ZalriRex.Dialer
{
	using System;
	using System.Data;
	using System.Collections;
	using System.Collections.Generic;

	using ZalriRex;
	using ZalriRex.ApplicationServer;
	using ZalriRex.ApplicationServer.Diagnostics;

	/// <summary>
	/// Interfaccia di un gestore di contatti
	/// </summary>
	public abstract class BaseDBContactsDataSource2 : BaseDBContactsDataSource, IContactsDataSource2
	{
		/// <summary>
		/// Metodi astratti da implementare nelle varie istanze
		/// </summary>
		protected abstract void PrepareVerifyMissed(int count, int consecutiveness, int delayMinutes, int validity, int dialingModeOverride, bool looseTarget, int sortInfo);

		/// <summary>
		/// Fills m_SetQualificationCommand for one contact; SetQualification calls it after opening
		/// the connection and before executing the command.
		/// </summary>
		protected abstract void PrepareSetQualification(string internalId, string qualificationId, bool argued, int positive, bool exportable);

		#region Inibite da IContactsDataSource

		public void SetQualification(string contactId, string qualificationId, bool argued, int positive, bool exportable)
		{
			// The lock serializes all callers on this instance, because every operation reuses the
			// same shared command objects and their connections.
			lock(this)
			{
				try
				{
					OpenConnection(m_SetQualificationCommand);

					PrepareSetQualification(contactId, qualificationId, argued, positive, exportable);

					m_SetQualificationCommand.ExecuteNonQuery();
				}
				catch(Exception exc)
				{
					// The error is logged together with the command text and is not rethrown, so
					// the caller returns normally either way.
					Monitoring.Log(string.Format("While executing {0}: {1}", m_SetQualificationCommand.CommandText, exc), m_ContextTrace, MonitoringLevel.Errors);
				}
				finally
				{
					// Close runs even when opening failed, and any error from Close is ignored so
					// it cannot replace the logged one.
					try { m_SetQualificationCommand.Connection.Close(); }
					catch { }
				}
			}
		}

		/// <summary>
		/// Gathers the first-column strings of the rows returned by the sweep query into
		/// targetedHandlers. The list is assigned after the lock is released and is never null. If
		/// reading fails partway, it holds only the rows read before the error, possibly none.
		/// </summary>
		protected void VerifyMissedAndRetryNotBefore(int count, int consecutiveness, int delayInMinutes, int dialInProgressive, out IEnumerable<string> targetedHandlers)
		{
			IDataReader reader = null;
			List<string> targets = new List<string>();
			lock(this)
			{
				try
				{
					OpenConnection(m_VerifyMissedCommand);
					// Validity is fixed at -1 and looseTarget at false. The final 1 is the only
					// argument that differs from VerifyMissedAndRetryAt, which passes -1 there.
					PrepareVerifyMissed(count, consecutiveness, delayInMinutes, -1, dialInProgressive, false, 1);
					reader = m_VerifyMissedCommand.ExecuteReader(CommandBehavior.SingleResult);
					while(reader.Read())
					{
						targets.Add(reader.GetString(0));
					}

					// The logged number is the count of rows read; three rows give "X converted 3
					// callbacks to retries" for an instance whose Id is X.
					Monitoring.Log(string.Format("{0} converted {1} callbacks to retries", Id, targets.Count), "ContactProvider");
				}
				catch(Exception exc)
				{
					Monitoring.Log(string.Format("While executing {0}: {1}", m_VerifyMissedCommand.CommandText, exc), m_ContextTrace, MonitoringLevel.Errors);
				}
				finally
				{
					try { m_VerifyMissedCommand.Connection.Close(); }
					catch { }
				}
			}
			targetedHandlers = targets;
		}

		/// <summary>
		/// Same flow as VerifyMissedAndRetryNotBefore, but with -1 as the final argument to
		/// PrepareVerifyMissed.
		/// </summary>
		protected void VerifyMissedAndRetryAt(int count, int consecutiveness, int delayInMinutes, int dialInProgressive, out IEnumerable<string> targetedHandlers)
		{
			IDataReader reader = null;
			List<string> targets = new List<string>();
			lock(this)
			{
				try
				{
					OpenConnection(m_VerifyMissedCommand);
					PrepareVerifyMissed(count, consecutiveness, delayInMinutes, -1, dialInProgressive, false, -1);
					reader = m_VerifyMissedCommand.ExecuteReader(CommandBehavior.SingleResult);
					while(reader.Read())
					{
						targets.Add(reader.GetString(0));
					}
					Monitoring.Log(string.Format("{0} converted {1} callbacks to Retries", Id, targets.Count), "ContactProvider");
				}
				catch(Exception exc)
				{
					Monitoring.Log(string.Format("While executing {0}: {1}", m_VerifyMissedCommand.CommandText, exc), m_ContextTrace, MonitoringLevel.Errors);
				}
				finally
				{
					try { m_VerifyMissedCommand.Connection.Close(); }
					catch { }
				}
			}
			targetedHandlers = targets;
		}

		/// <summary>
		/// Takes no delay or dialing mode: PrepareVerifyMissed receives -1 for delay and validity,
		/// 0 for the mode, false for looseTarget and a final 0.
		/// </summary>
		protected void VerifyMissedAndDoNotRetry(int count, int consecutiveness, out IEnumerable<string> targetedHandlers)
		{
			IDataReader reader = null;
			List<string> targets = new List<string>();
			lock(this)
			{
				try
				{
					OpenConnection(m_VerifyMissedCommand);
					PrepareVerifyMissed(count, consecutiveness, -1, -1, 0, false, 0);
					reader = m_VerifyMissedCommand.ExecuteReader(CommandBehavior.SingleResult);
					while(reader.Read())
					{
						targets.Add(reader.GetString(0));
					}
					Monitoring.Log(string.Format("{0} converted {1} callbacks to do not retry", Id, targets.Count), "ContactProvider");
				}
				catch(Exception exc)
				{
					Monitoring.Log(string.Format("While executing {0}: {1}", m_VerifyMissedCommand.CommandText, exc), m_ContextTrace, MonitoringLevel.Errors);
				}
				finally
				{
					try { m_VerifyMissedCommand.Connection.Close(); }
					catch { }
				}
			}
			targetedHandlers = targets;
		}

		/// <summary>
		/// The only sweep that forwards a validity window and the looseTaregtHandler flag; its
		/// final argument is -2.
		/// </summary>
		protected void VerifyMissedAndCallback(int count, int consecutiveness, int delayInMinutes, int validityInMinutes, int dialInProgressive, bool looseTaregtHandler, out IEnumerable<string> targetedHandlers)
		{
			IDataReader reader = null;
			List<string> targets = new List<string>();
			lock(this)
			{
				try
				{
					OpenConnection(m_VerifyMissedCommand);
					PrepareVerifyMissed(count, consecutiveness, delayInMinutes, validityInMinutes, dialInProgressive, looseTaregtHandler, -2);

					reader = m_VerifyMissedCommand.ExecuteReader(CommandBehavior.SingleResult);
					while(reader.Read())
					{
						targets.Add(reader.GetString(0));
					}

					Monitoring.Log(string.Format("{0} moved {1} callbacks", Id, targets.Count), "ContactProvider");
				}
				catch(Exception exc)
				{
					Monitoring.Log(string.Format("While executing {0}: {1}", m_VerifyMissedCommand.CommandText, exc), m_ContextTrace, MonitoringLevel.Errors);
				}
				finally
				{
					try { m_VerifyMissedCommand.Connection.Close(); }
					catch { }
				}
			}
			targetedHandlers = targets;
		}
		#endregion

		#region IContactsDataSource2 Members

		/// <summary>
		/// This is the interface entry point, and it discards the collected handler ids.
		/// BaseDBContactsDataSource7 exposes them through IContactsDataSource8.
		/// </summary>
		public void VerifyMissedAndRetryNotBefore(int count, int consecutiveness, int delayInMinutes, int dialInProgressive)
		{
			IEnumerable<string> handlers;
			VerifyMissedAndRetryNotBefore(count, consecutiveness, delayInMinutes, dialInProgressive, out handlers);
		}

		public void VerifyMissedAndRetryAt(int count, int consecutiveness, int delayInMinutes, int dialInProgressive)
		{
			IEnumerable<string> handlers;
			VerifyMissedAndRetryAt(count, consecutiveness, delayInMinutes, dialInProgressive, out handlers);
		}

		public void VerifyMissedAndDoNotRetry(int count, int consecutiveness)
		{
			IEnumerable<string> handlers;
			VerifyMissedAndDoNotRetry(count, consecutiveness, out handlers);
		}

		public void VerifyMissedAndCallback(int count, int consecutiveness, int delayInMinutes, int validityInMinutes, int dialInProgressive, bool looseTaregtHandler)
		{
			IEnumerable<string> handlers;
			VerifyMissedAndCallback(count, consecutiveness, delayInMinutes, validityInMinutes, dialInProgressive, looseTaregtHandler, out handlers);
		}

		#endregion
	}
}
