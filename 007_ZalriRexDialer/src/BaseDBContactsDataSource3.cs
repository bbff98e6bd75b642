/*
 * Counts the contacts dialable now and within the next hour for a media and activity. An abstract
 * hook prepares the commands, then two scalar queries run under the instance lock, each on a
 * connection it opens and closes.
 */
namespace ZalriRex.Dialer
{
	using System.Data;
	using System.Data.SqlClient;

	using ZalriRex;
	using ZalriRex.ApplicationServer;
	using ZalriRex.ApplicationServer.Diagnostics;

	/// <summary>
	/// Interfaccia di un gestore di contatti
	/// </summary>
	public abstract class BaseDBContactsDataSource3 : BaseDBContactsDataSource2, IContactsDataSource3
	{
		protected IDbCommand m_DialiableNowCountCmd;
		protected IDbCommand m_DialiableNextHourCountCmd;
		protected IDbCommand m_DialiableTargetedCBNowCountCmd;
		protected IDbCommand m_DialiableTargetedCBNextHourCountCmd;

		protected abstract void PrepareDialableCount(MediaType media, string currentActivity);

		#region inibiti

		public int[] GetDialableNowCount(MediaType media, string currentActivity)
		{
			// Only slots 0 and 1 are filled, so slots 2 and 3 stay 0. Any failure, including a
			// scalar that is not a boxed int, leaves that slot at 0, and the next query still
			// runs.
			int[] counts = new int[4];
			lock(this)
			{
				try
				{
					PrepareDialableCount(media, currentActivity);
				}
				catch { }
				try
				{
					OpenConnection(m_DialiableNowCountCmd);
					counts[0] = (int)m_DialiableNowCountCmd.ExecuteScalar();
				}
				catch { }
				finally
				{
					try { m_DialiableNowCountCmd.Connection.Close(); }
					catch { }
				}
				try
				{
					OpenConnection(m_DialiableNextHourCountCmd);
					counts[1] = (int)m_DialiableNextHourCountCmd.ExecuteScalar();
				}
				catch { }
				finally
				{
					try { m_DialiableNextHourCountCmd.Connection.Close(); }
					catch { }
				}
			}
			return counts;
		}

		#endregion
	}
}
