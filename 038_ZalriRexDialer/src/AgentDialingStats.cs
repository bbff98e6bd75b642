/*
 * Keeps, for one agent and media, samples of how wrapup periods ended, grouped by contact
 * association, and answers readiness predictions from them. The constructor loads the stored
 * samples for this agent and media through the data manager. It feeds each one into a Transitions
 * buffer keyed by its contact association. New samples arrive through the public
 * AddWrapupTransition. The probability and time queries look up the buffer for an association and
 * delegate to it under that buffer's lock, and SyncDB pushes each buffer's pending inserts and
 * deletes to the database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using ZalriRex.Dialer;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
	public class AgentDialingStats
	{
		private string m_AgentId;
		private MediaType m_Media;

		private DataManager m_Manager;
		private RetrieveManager m_AgentsTransitionsRetrieveManager;
		private DBConnectionProperties m_DBConnectionProperties = null;

		/// <summary>
		/// One buffer per contact association; an entry is created on the first sample for that
		/// association and is never removed here.
		/// </summary>
		private SortedList<string, Transitions> m_Transitions = new SortedList<string, Transitions>();

		public AgentDialingStats(string agentId, MediaType media, DataManager agentStatsDataManager, DBConnectionProperties connection)
		{
            m_DBConnectionProperties = connection;
			m_AgentId = string.Intern(agentId);
			m_Media = media;
			m_Manager = agentStatsDataManager;
			m_AgentsTransitionsRetrieveManager = agentStatsDataManager.CreateRetrieveManager();
			// The filter reads as (AgentId = agent AND MediaCode = media), so only this agent's
			// rows on this media are loaded.
			m_AgentsTransitionsRetrieveManager.BeginGroup();
			m_AgentsTransitionsRetrieveManager.AddFilter("AgentId", m_AgentId);
			m_AgentsTransitionsRetrieveManager.AddBoolOperation(BoolOperation.And);
			m_AgentsTransitionsRetrieveManager.AddFilter("MediaCode", (int)m_Media);
			m_AgentsTransitionsRetrieveManager.EndGroup();
			object[] transitions = m_AgentsTransitionsRetrieveManager.Execute();
			if( transitions != null)
			{
				for(int i=0; i< transitions.Length;i++)
				{
					Transition trans = transitions[i] as Transition;
					if( trans != null)
					{
						// Marking the sample as loaded keeps Transitions.Add from queuing it for a
						// second insert on the next SyncDB.
						trans.IsComingFromDb = true;
						AddWrapupTransition(trans);
					}
				}
			}
			Trace.WriteLine(string.Format("Loading DB {0},{1} ({2} objects retrieved)", m_AgentId, m_Media, transitions==null? 0 : transitions.Length), "DialingStats");
		}

		private void AddWrapupTransition(Transition tr)
		{
			// Samples without a contact association have no buffer to go to and are dropped.
			if( tr == null || tr.ContactAssociation == null)
				return;
            
			Transitions transitions;

			// Only the lookup and creation are locked here; Transitions.Add runs under the
			// buffer's own lock, as do the lookups below.
			lock(m_Transitions)
			{
				m_Transitions.TryGetValue(tr.ContactAssociation, out transitions);
				if(transitions==null)
				{
                    transitions = new Transitions(m_DBConnectionProperties);
					m_Transitions.Add(tr.ContactAssociation, transitions);
				}
			}

			lock(transitions)
			{
				transitions.Add(tr);
			}
		}

		public void AddWrapupTransition( bool ready, int onlineDuration, int wrapupDuration, string contactAssociation)
		{
			// A GUID in "N" format is 32 hex digits, which fits the 32-character Id column.
			AddWrapupTransition(new Transition(Guid.NewGuid().ToString("N"), m_AgentId, m_Media, contactAssociation, ready , onlineDuration, wrapupDuration));
		}

        /// <summary>
        /// Returns 0 when the association is null or has no buffer yet, the same value the buffer
        /// gives when it holds too few samples.
        /// </summary>
        public float ReadyProbabilityFromWrapup(int duration, int predictTime, string contactAssociation)
        {
            if (contactAssociation == null)
                return 0.0f;

            Transitions transitions;
            lock (m_Transitions)
            {
                m_Transitions.TryGetValue(contactAssociation, out transitions);
            }

            if(transitions == null)
            {
                return 0.0f;
            }

            lock (transitions)
            {
                return transitions.ReadyProbabilityFromWrapup(duration, predictTime);
            }
        }

        public float ReadyProbabilityFromOnline(int duration, int predictTime, string contactAssociation)
        {
            if (contactAssociation == null)
                return 0.0f;

            Transitions transitions;
            lock (m_Transitions)
            {
                m_Transitions.TryGetValue(contactAssociation, out transitions);
            }

            if(transitions == null)
            {
                return 0.0f;
            }

            lock (transitions)
            {
                return transitions.ReadyProbabilityFromOnline(duration, predictTime);
            }
        }

        /// <summary>
        /// -1 means no estimate: a null association, no buffer, or no qualifying ready sample in
        /// the buffer.
        /// </summary>
        public int TimeBeforeReadyFromWrapup(int duration, string contactAssociation)
        {
            if (contactAssociation == null)
                return -1;

            Transitions transitions;
            lock (m_Transitions)
            {
                m_Transitions.TryGetValue(contactAssociation, out transitions);
            }

            if(transitions == null)
            {
                return -1;
            }

            lock (transitions)
            {
                return transitions.TimeBeforeReadyFromWrapup(duration);
            }
        }

        public int TimeBeforeReadyFromOnline(int duration, string contactAssociation)
        {
            if (contactAssociation == null)
                return -1;

            Transitions transitions;
            lock (m_Transitions)
            {
                m_Transitions.TryGetValue(contactAssociation, out transitions);
            }

            if(transitions == null)
            {
                return -1;
            }

            lock (transitions)
            {
                return transitions.TimeBeforeReadyFromOnline(duration);
            }
        }

		public void SyncDB()
		{
            List<Transitions> transitionList = null;

            // The values are copied under the lock so the per-buffer database work runs without
            // holding it, and samples can still be added meanwhile.
            lock (m_Transitions)
            {
                transitionList = new List<Transitions>(m_Transitions.Values);
            }

            foreach (Transitions tr in transitionList)
            {
                tr.SyncDB();
            }
		}
	}
}
