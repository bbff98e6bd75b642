using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ZalriRex;
using ZalriRex.Data;
using ZalriRex.Tools.Threading;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// The dialer's statistics: per activity and media (ActivityDialingStats, in memory) and per
    /// agent and media (AgentDialingStats, whose wrap-up transitions are kept in the AgentStats
    /// table of the dialer's database and written back every minute).
    /// </summary>
    public class DialingStats
    {
        private DataManager m_AgentStatsManager;
        private DBConnectionProperties m_Connection;
        private SortedList<string, ActivityDialingStats> m_Activities = new SortedList<string, ActivityDialingStats>();
        private SortedList<string, AgentDialingStats> m_Agents = new SortedList<string, AgentDialingStats>();
        private ControlledThread m_SyncWorker;

        public DialingStats(IDbManagementAddon dbManagementAddon, DBConnectionProperties connection)
        {
            m_Connection = connection;
            m_AgentStatsManager = new DataManager(DatabasePurpose.Statistics, dbManagementAddon, connection, typeof(Transition));
        }

        public void Start()
        {
            try
            {
                m_AgentStatsManager.VerifyAndUpdateStructure();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "DialingStats");
            }
            m_SyncWorker = new ControlledThread(new ControlledThreadStart(SyncLoop), "Dialing stats sync", ThreadPriority.BelowNormal).Start();
        }

        public void Stop()
        {
            if (m_SyncWorker != null)
                m_SyncWorker.Stop(30000);
            SyncDB();
        }

        private void SyncLoop(ControlledThread owner)
        {
            while (owner.Wait(60000))
                SyncDB();
        }

        private void SyncDB()
        {
            AgentDialingStats[] agents;
            lock (m_Agents)
            {
                agents = new AgentDialingStats[m_Agents.Count];
                m_Agents.Values.CopyTo(agents, 0);
            }
            foreach (AgentDialingStats agent in agents)
            {
                try
                {
                    agent.SyncDB();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString(), "DialingStats");
                }
            }
        }

        private ActivityDialingStats Act(string activityId, MediaType media)
        {
            string key = activityId + "/" + (int)media;
            lock (m_Activities)
            {
                ActivityDialingStats stats;
                if (!m_Activities.TryGetValue(key, out stats))
                {
                    stats = new ActivityDialingStats();
                    m_Activities.Add(key, stats);
                }
                return stats;
            }
        }

        private AgentDialingStats Agt(string agentId, MediaType media)
        {
            string key = agentId + "/" + (int)media;
            lock (m_Agents)
            {
                AgentDialingStats stats;
                if (!m_Agents.TryGetValue(key, out stats))
                {
                    stats = new AgentDialingStats(agentId, media, m_AgentStatsManager, m_Connection);
                    m_Agents.Add(key, stats);
                }
                return stats;
            }
        }

        #region Activities

        /// <summary>
        /// One dial ended its dialing phase after duration seconds: connected when the line rang.
        /// </summary>
        public void AddContactResult(string activityId, MediaType media, int listIndex, DateTime dialingStart, ContactDestinationType type, ContactDestinationRole role, int duration, bool connected)
        {
            Act(activityId, media).AddContactResult(listIndex, type, role, duration, connected);
        }

        public void AddContactFinalResult(string activityId, MediaType media, FinalCallResult result)
        {
            Act(activityId, media).AddContactFinalResult(result);
        }

        public long ActGetDialedCounter(string activityId, MediaType media) { return Act(activityId, media).DialedCounter; }
        public long ActGetAgentsCounter(string activityId, MediaType media) { return Act(activityId, media).AgentsCounter; }
        public long ActGetAbandonsCounter(string activityId, MediaType media) { return Act(activityId, media).AbandonsCounter; }
        public long ActGetAnsweringMachinesCounter(string activityId, MediaType media) { return Act(activityId, media).AnsweringMachinesCounter; }
        public int ActGetAvgDialingDuration(string activityId, MediaType media) { return Act(activityId, media).AvgDialingDuration; }
        public double ActGetCongestionsPercentageMovingAverage(string activityId, MediaType media) { return Act(activityId, media).CongestionsPercentageMovingAverage; }
        public void ResetCongestionsCounter(string activityId, MediaType media) { Act(activityId, media).ResetCongestionsCounter(); }
        public float ActGetConnectionProbability(string activityId, MediaType media) { return Act(activityId, media).ConnectionProbability; }
        public float ActGetAbandonRate(string activityId, MediaType media, AbandonRateMode mode) { return Act(activityId, media).GetAbandonRate(mode); }

        public int ActGetMaxDialsForAbandonRate(string activityId, MediaType media, AbandonRateMode mode, int maxAbandons)
        {
            return Act(activityId, media).GetMaxDialsForAbandonRate(mode, maxAbandons);
        }

        /// <summary>
        /// Chance that a dial in progress for dialingDuration seconds reaches the line; -1 when
        /// unknown.
        /// </summary>
        public float ActGetConnectionProbability(string activityId, MediaType media, int listIndex, DateTime dialingStart, ContactDestinationType type, ContactDestinationRole role, int dialingDuration)
        {
            return Act(activityId, media).GetConnectionProbability(listIndex, type, role, dialingDuration);
        }

        #endregion

        #region Agents

        public void AgtAddWrapupTransition(string agentId, MediaType media, bool ready, int onlineDuration, int wrapupDuration, string contactAssociation)
        {
            Agt(agentId, media).AddWrapupTransition(ready, onlineDuration, wrapupDuration, contactAssociation);
        }

        public float AgtGetReadyProbabilityFromWrapup(string agentId, MediaType media, int duration, int predictTime, string contactAssociation)
        {
            return Agt(agentId, media).ReadyProbabilityFromWrapup(duration, predictTime, contactAssociation);
        }

        public float AgtGetReadyProbabilityFromOnline(string agentId, MediaType media, int duration, int predictTime, string contactAssociation)
        {
            return Agt(agentId, media).ReadyProbabilityFromOnline(duration, predictTime, contactAssociation);
        }

        #endregion
    }
}
