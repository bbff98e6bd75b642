/*
 * Holds a fixed-size ring of the latest Transition samples for one contact association, derives
 * readiness estimates from the samples it holds, and mirrors changes to the AgentStats table. Add
 * writes the next slot in turn, evicting the sample there once the ring is full. It records the
 * change in two pending queues: new samples to insert and evicted ids to delete. SyncDB drains
 * both queues and replays them on one SQL connection, deletes first, then inserts. The ring has no
 * lock of its own; callers lock the instance, while the queues carry their own locks so SyncDB can
 * run alongside.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using ZalriRex.Dialer;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
	public class Transitions
	{
		/// <summary>
		/// Read only when a buffer is constructed, so a new value applies to buffers created
		/// afterwards; existing rings keep their length.
		/// </summary>
		private static int m_MaxSamples =25;
		public static int MaxSamples{get{return m_MaxSamples;} set{m_MaxSamples = value;}}

		private Transition[] m_Transitions;
		/// <summary>
		/// Index of the most recently written slot; it starts at 0 and Add advances before writing,
		/// so with 25 slots the first sample lands in slot 1 and slot 0 is filled by the 25th.
		/// </summary>
		private int m_Position;
		private DBConnectionProperties m_DBConnectionProperties = null;

		public Transitions(DBConnectionProperties connection)
		{
			m_Transitions = new Transition[m_MaxSamples]; 
			m_DBConnectionProperties = connection;
		}

		
		/// <summary>
		/// Ids of evicted samples awaiting deletion; together with m_ToAdd, both queues are emptied
		/// by SyncDB.
		/// </summary>
		private List<string> m_ToDelete = new List<string>();
		private List<Transition> m_ToAdd = new List<Transition>();

		public void Add(Transition transition)
		{
		    if (!transition.IsComingFromDb)
            {
		        lock (m_ToAdd)
		        {
		            m_ToAdd.Add(transition);
		        }
		    }
                
			if((m_Position+1)<m_Transitions.Length)
			{
				m_Position++;
			}
			else
			{
				m_Position =0;
			}
			// An evicted sample still waiting in m_ToAdd was never written, so it is just dropped
			// from the queue; otherwise its row must be deleted.
			if (m_Transitions[m_Position] != null)
			{
                int index = -1;
                lock (m_ToAdd)
                {
                    index = m_ToAdd.IndexOf(m_Transitions[m_Position]);
                    if (index >= 0)
                    {
                        m_ToAdd.RemoveAt(index);
                    }
                }
                if (index < 0)
                {
                    lock (m_ToDelete)
                    {
                        m_ToDelete.Add(m_Transitions[m_Position].Id);
                    }
                }
			}
			m_Transitions[m_Position] = transition; 
		}
		
		/// <summary>
		/// A sample counts as ready in the window when its wrapup ended strictly between duration
		/// and duration + predictTime and it was ready; every non-null sample counts toward the
		/// total. Example: 10 samples with 3 ready ones ending inside the window gives 0.3.
		/// </summary>
		public float ReadyProbabilityFromWrapup(int duration, int predictTime)
		{
			int readys=0;
			int total = 0;
			for(int i=0; i < m_Transitions.Length; i++)
			{
				if (m_Transitions[i] != null)
				{
					if(duration < m_Transitions[i].WrapupDuration && duration +predictTime > m_Transitions[i].WrapupDuration)
					{
						if( m_Transitions[i].Ready)
							readys++;
					}
					total++;
				}
			}

			// With fewer than 5 samples no ratio is given and 0 is returned.
			if(total < 5)
				return 0.0f;

			return (float)readys/total;
		}

		public float ReadyProbabilityFromOnline(int duration, int predictTime)
		{
			int readys=0;
			int total = 0;
			for(int i=0; i < m_Transitions.Length; i++)
			{
				if (m_Transitions[i] != null)
				{
					// Same as the wrapup case, but the window is tested against online plus wrapup
					// duration.
					if(duration < m_Transitions[i].OnlineDuration+ m_Transitions[i].WrapupDuration && duration +predictTime > m_Transitions[i].OnlineDuration + m_Transitions[i].WrapupDuration)
					{
						if( m_Transitions[i].Ready)
							readys++;
					}
					total++;
				}
			}

			if(total < 5)
				return 0.0f;

			return (float)readys/total;
		}

		/// <summary>
		/// Uses only ready samples whose wrapup duration is below duration; returns -1 when there
		/// are none.
		/// </summary>
		public int TimeBeforeReadyFromWrapup(int duration)
		{
			int timeBeforeReady=0;
			int ready = 0;
			for(int i=0; i < m_Transitions.Length; i++)
			{
				if( m_Transitions[i] != null && duration > m_Transitions[i].WrapupDuration)
				{
					if( m_Transitions[i].Ready)
					{
						timeBeforeReady += m_Transitions[i].WrapupDuration -duration;
						ready++;
					}
				}
			}

			if( ready == 0)
			{
				return -1;
			}
			else
				return (int)(timeBeforeReady/ready + 0.5);
		}

		public int TimeBeforeReadyFromOnline(int duration)
		{
			int timeBeforeReady=0;
			int ready = 0;
			for(int i=0; i < m_Transitions.Length; i++)
			{
				if( m_Transitions[i] != null && duration > m_Transitions[i].OnlineDuration)
				{
					if( m_Transitions[i].Ready)
					{
						timeBeforeReady += m_Transitions[i].OnlineDuration -duration + m_Transitions[i].WrapupDuration;
						ready++;
					}
				}
			}

			if( ready == 0)
			{
				return -1;
			}
			else
				return (int)(timeBeforeReady/ready + 0.5);
		}

		public void SyncDB()
		{
            List<Transition> newones = null;
            List<string> deleted = null;

            // The queues are snapshotted and cleared before the connection is opened, so a failed
            // run does not requeue its items.
            lock (m_ToAdd)
            {
                newones = new List<Transition>(m_ToAdd);
                m_ToAdd.Clear();
            }

            lock (m_ToDelete)
            {
                deleted = new List<string>(m_ToDelete);
                m_ToDelete.Clear();
            }

            SqlConnection conn = null;

			try
			{
                    conn = new SqlConnection(m_DBConnectionProperties.GetConnectionStringNoInitialCatalog());
					conn.MonitorConnection();
					conn.Open();
                    // The connection string has no initial catalog; the database is switched after
                    // opening when one is configured.
                    if (m_DBConnectionProperties.GetInitialCatalog() != null)
                        conn.ChangeDatabase(m_DBConnectionProperties.GetInitialCatalog());

					int queryResult = 0;
					using(SqlCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = "Delete from [AgentStats] where [Id] = @id";
						cmd.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Char, 32));
						cmd.CommandType = System.Data.CommandType.Text;
						cmd.Prepare();

                        foreach(string id in deleted)
						{
                            cmd.Parameters["@id"].Value = id;
							queryResult += cmd.ExecuteNonQuery();
						}
					}

					using(SqlCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = "Insert Into [AgentStats] ([Id], [AgentId], [ContactAssociation], [MediaCode], [OnlineDuration], [WrapupDuration], [Ready]) values (@Id, @AgentId, @ContactAssociation, @MediaCode, @OnlineDuration, @WrapupDuration, @Ready)";
						cmd.Parameters.Add(new SqlParameter("@Id", System.Data.SqlDbType.Char, 32));
						cmd.Parameters.Add(new SqlParameter("@AgentId", System.Data.SqlDbType.Char, 32));
                        cmd.Parameters.Add(new SqlParameter("@ContactAssociation", System.Data.SqlDbType.Char, 32));
                        cmd.Parameters.Add(new SqlParameter("@MediaCode", System.Data.SqlDbType.Int));
						cmd.Parameters.Add(new SqlParameter("@OnlineDuration", System.Data.SqlDbType.Int));
						cmd.Parameters.Add(new SqlParameter("@WrapupDuration", System.Data.SqlDbType.Int));
                        cmd.Parameters.Add(new SqlParameter("@Ready", System.Data.SqlDbType.Bit));
						cmd.CommandType = System.Data.CommandType.Text;
						cmd.Prepare();

                        foreach (Transition trans in newones)
						{
							cmd.Parameters["@Id"].Value = trans.Id;
							cmd.Parameters["@AgentId"].Value = trans.AgentId;
							cmd.Parameters["@MediaCode"].Value = trans.MediaCode;
                            cmd.Parameters["@ContactAssociation"].Value = trans.ContactAssociation;
                            cmd.Parameters["@OnlineDuration"].Value = trans.OnlineDuration;
							cmd.Parameters["@WrapupDuration"].Value = trans.WrapupDuration;
							cmd.Parameters["@Ready"].Value = trans.Ready;
							queryResult += cmd.ExecuteNonQuery();
						}
					}
			}
			catch(Exception ex)
			{
				// Errors are only traced; the remaining items of that run are not retried.
				Trace.WriteLine(string.Format("Exception while storing: {0}", ex), "DialingStats");
            }
            finally
            {
                try
                {
                    // Any failure from Close, including when no connection was created, is
                    // ignored.
                    conn.Close();
                }
                catch
                {
                }
            }
		}
	}
}
