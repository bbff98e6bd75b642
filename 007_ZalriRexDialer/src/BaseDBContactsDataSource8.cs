/*
 * Records a dialing outcome for one contact. Under the instance lock, it opens
 * m_SetStatusCommand's connection, lets the abstract PrepareSetStatus fill the command, executes
 * it, logs any error without rethrowing, and closes the connection.
 */
namespace ZalriRex.Dialer
{
	using System;

	using ZalriRex;
	using ZalriRex.ApplicationServer.Diagnostics;

	/// <summary>
	/// Interfaccia di un gestore di contatti
	/// </summary>
	public abstract class BaseDBContactsDataSource8 : BaseDBContactsDataSource7, IContactsDataSource9
	{
		#region Inibiti
		protected abstract void PrepareSetStatus(string internalId, string activity, string contactId, DialDisconnectionReason reason, string destination, string originator, int originatorStrategy);

		public void SetContactDialingStatus(string internalId, string activity, string contactId, DialDisconnectionReason disconnectReason, string destination, string originator, int originatorStrategy)
		{
			lock(this)
			{
				try
				{
					OpenConnection(m_SetStatusCommand);

					PrepareSetStatus(internalId, activity, contactId, disconnectReason, destination, originator, originatorStrategy);

					m_SetStatusCommand.ExecuteNonQuery();
				}
				catch(Exception exc)
				{
					Monitoring.Log(string.Format("While executing {0}: {1}", m_SetStatusCommand.CommandText, exc), m_ContextTrace, MonitoringLevel.Errors);
				}
				finally
				{
					// Close also runs when opening failed, and its errors are ignored so they
					// cannot mask the logged failure.
					try { m_SetStatusCommand.Connection.Close(); }
					catch { }
				}
			}
		}
		#endregion

	}
}
