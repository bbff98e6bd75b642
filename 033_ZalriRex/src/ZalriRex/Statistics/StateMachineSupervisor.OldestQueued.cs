using System;
using System.Collections.Generic;
using ZalriRex.Data;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Dispatcher id of the supervision timer item, the one the supervision feed listens to.
        /// </summary>
        private const string NCS_STATS_TIMER = "033746BA3B754C63ABDF4E872BAED03C";

        /// <summary>
        /// Key prefixes of the peak values published beside the items' own keys.
        /// </summary>
        private const string AGENT_PEAK = "@@Peak";
        private const string QUEUE_PEAK = "@@Peak";
        private const string INBOUND_PEAK = "@@Peak";
        private const string OUTBOUND_PEAK = "@@Peak";
        private const string CAMPAIGN_PEAK = "@@Peak";

        /// <summary>
        /// Last message logged per key by LogDiffMsg.
        /// </summary>
        private Dictionary<string, string> logged = new Dictionary<string, string>();

        /// <summary>
        /// Number of peak items queued in the last round, which spreads the next round's items.
        /// </summary>
        private int m_LastPeakItemCount;

        /// <summary>
        /// Enqueue time (ticks) of the contact waiting longest in the queue; DateTime.MaxValue when
        /// none waits there.
        /// </summary>
        private long CalcOldestQueued(string queueId)
        {
            long oldest = DateTime.MaxValue.Ticks;
            foreach (ContactDescription contact in m_ContactList.Values)
            {
                ContactQueueInformation queued;
                if (contact.CurrentQueueList.TryGetValue(queueId, out queued) && queued.StartDateTime.Ticks < oldest)
                    oldest = queued.StartDateTime.Ticks;
            }
            return oldest;
        }

        /// <summary>
        /// Enqueue time (ticks) of the contact of the activity waiting longest in any queue;
        /// DateTime.MaxValue when none waits.
        /// </summary>
        private long CalcOldestQueuedForActivity(string activityId)
        {
            long oldest = DateTime.MaxValue.Ticks;
            foreach (ContactDescription contact in m_ContactList.Values)
            {
                if (contact.Parameters.ActivityId != activityId)
                    continue;
                foreach (ContactQueueInformation queued in contact.CurrentQueueList.Values)
                {
                    if (queued.StartDateTime.Ticks < oldest)
                        oldest = queued.StartDateTime.Ticks;
                }
            }
            return oldest;
        }
    }
}
