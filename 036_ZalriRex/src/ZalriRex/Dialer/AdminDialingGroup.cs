/*
 * Builds a snapshot of a dialing group from admin objects: agents and outbound activities are kept
 * in lists sorted by id, active queue ids in a sorted list, and each agent and activity is copied
 * into a nested class. Queues must be added before activities, because the filtering AddActivity
 * overload only accepts an activity whose queue id is already listed. Two finished groups are then
 * compared position by position on their sorted keys, so IsEqual tells whether the set of
 * activities, agents and queues differs between two builds. The getters return new lists, so
 * callers can't change the stored collections through them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ZalriRex;
using ZalriRex.Admin;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Immutable list of queues and agents that can be used/handled
    /// separately from admin object hierarchy for better performance.
    /// </summary>
    public class AdminDialingGroup
    {

        #region Private members

        /// <summary>
        /// Keyed by agent Id. SortedList keeps the keys in order, and the position-by-position
        /// comparison in EqualsInTermOfAgents depends on that order.
        /// </summary>
        private SortedList<string, AdminDialingGroupAgent> agents;
        /// <summary>
        /// Keyed by activity Id and sorted. This key order drives both the Id property and
        /// EqualsInTermOfActivities.
        /// </summary>
        private SortedList<string, AdminDialingGroupActivity> activities;
        /// <summary>
        /// AddQueue's binary-search insert keeps this list sorted and free of duplicates, so
        /// EqualsInTermOfQueues can compare it index by index.
        /// </summary>
        private List<string> queueIds;

        #endregion


        #region Constructors

        public AdminDialingGroup()
        {
            this.agents = new SortedList<string, AdminDialingGroupAgent>();
            this.activities = new SortedList<string, AdminDialingGroupActivity>();
            this.queueIds = new List<string>();
        }

        #endregion


        #region Public accessors

        public string Id
        {
            get 
            {
                // Keys come out in sorted order and are joined with no separator. For example,
                // keys "a1" and "b2" give "a1b2", and an empty group gives an empty string.
                List<string> ids = new List<string>(this.activities.Keys);
                return string.Join(string.Empty, ids.ToArray());
            }
        }

        public List<AdminDialingGroupActivity> Activities
        {
            get
            {
                // Returns a fresh copy of the values in key order. Adding to it or removing from
                // it leaves the group unchanged, but the activity objects themselves are shared.
                return new List<AdminDialingGroupActivity>(this.activities.Values);
            }
        }

        public List<AdminDialingGroupAgent> Agents
        {
            get
            {
                return new List<AdminDialingGroupAgent>(this.agents.Values);
            }
        }

        public bool ContainsAgent(string agentId)
        {
            return this.agents.ContainsKey(agentId);
        }

        public bool ContainsActivity(string activityId)
        {
            return this.activities.ContainsKey(activityId);
        }

        #endregion


        #region Internal methods

        /// <summary>
        /// Goes through AddAgent, so an agent whose Id is already present is skipped.
        /// </summary>
        internal void AddAgents(List<ZalriRex.Admin.Agent> ags)
        {
            foreach (ZalriRex.Admin.Agent ag in ags)
            {
                AddAgent(ag);
            }
        }

        internal void AddAgents(List<AdminDialingGroupAgent> ags)
        {
            foreach (AdminDialingGroupAgent ag in ags)
            {
                // Unlike AddAgent, there is no presence check here. SortedList.Add throws
                // ArgumentException if the Id is already in the group, and throws on a null Id.
                this.agents.Add(ag.Id, ag);
            }
        }

        internal void AddAgent(ZalriRex.Admin.Agent adminDataAgent)
        {
            // The first copy wins: a later admin agent with the same Id does not replace the
            // stored one.
            if (!this.agents.ContainsKey(adminDataAgent.Id))
                this.agents.Add(adminDataAgent.Id, new AdminDialingGroupAgent(adminDataAgent));
        }

        internal void AddQueue(ZalriRex.Admin.Queue q)
        {
            // Inactive queues are ignored, so AddActivity will later reject activities that belong
            // to them.
            if (q.Active)
            {
                // When the id is missing, BinarySearch returns the bitwise complement of the
                // insertion point. For ["q1","q3"] and "q2" it returns ~1 (-2), so "q2" is
                // inserted at index 1 and the order is kept. An id that is already present is not
                // inserted again.
                int index = this.queueIds.BinarySearch(q.Id);
                if (index < 0) this.queueIds.Insert(~index, q.Id);
            }
        }

        internal void AddActivity(OutboundActivity act, AdminAccess adminData)
        {
            // Accepts only an active, unpaused activity whose queue was added through AddQueue
            // beforehand. Contains is a linear scan of the sorted list.
            if (act.Active && !act.Paused && act.QueueId != null && this.queueIds.Contains(act.QueueId))
            {
                // Get out paused by planning
                ClosedAction closing = adminData.CheckCachedPlanning(act.Id, DateTime.Now);
                // The planning check uses the current time, so the same activity can be included
                // or excluded depending on when the group is built. Only the Paused closing action
                // excludes it; other closing actions let it through.
                if (closing != null && closing.OutboundClosingActionValue == OutboundClosingAction.Paused)
                    return;

                // Duplicate ids are skipped, so the first copy is kept.
                if (!this.activities.ContainsKey(act.Id))
                    this.activities.Add(act.Id, new AdminDialingGroupActivity(act));
            }
        }

        internal void AddActivity(OutboundActivity act)
        {
            // This overload applies none of the active, paused, queue or planning filters.
            if (!this.activities.ContainsKey(act.Id))
                this.activities.Add(act.Id, new AdminDialingGroupActivity(act));
        }
 

        /// <summary>
        /// I'm equal to that one.
        /// </summary>
        internal bool EqualsInTermOfQueues(AdminDialingGroup that)
        {
            // Compare both group contexts.
            if (that != null 
                && that.queueIds.Count == this.queueIds.Count)
            {
                // The index-by-index comparison is valid only because AddQueue keeps both lists
                // sorted the same way. A null argument or a different count has already returned
                // false, and two empty lists count as equal.
                for (int i = 0; i < this.queueIds.Count; i++)
                {
                    // Group query context has changed.
                    if (!this.queueIds[i].Equals(that.queueIds[i]))
                        return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// I'm equal to that one.
        /// </summary>
        public bool EqualsInTermOfActivities(AdminDialingGroup dg)
        {
            // Compare both group contexts.
            if (dg != null
                && dg.activities.Count == this.activities.Count)
            {
                // Relies on SortedList.Keys being in order, so groups built from the same ids in
                // any insertion order compare equal. Only the ids are compared, not the activity
                // settings.
                for (int i = 0; i < this.activities.Count; i++)
                {
                    // Group query context has changed.
                    if (!this.activities.Keys[i].Equals(dg.activities.Keys[i]))
                        return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// I'm equal to that one.
        /// </summary>
        internal bool EqualsInTermOfAgents(AdminDialingGroup that)
        {
            // Compare both group contexts.
            if (that != null 
                && that.agents.Count == this.agents.Count)
            {
                // The same positional comparison on agent ids; differences in agent names or
                // accounts are not detected.
                for (int i = 0; i < this.agents.Count; i++)
                {
                    // Group query context has changed.
                    if (!this.agents.Keys[i].Equals(that.agents.Keys[i]))
                        return false;
                }

                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Same activities, agents and queues.
        /// </summary>
        internal bool IsEqual(AdminDialingGroup that)
        {
            // Short-circuits: agents are compared only if the activities match, and queues only if
            // both match. A null argument gives false.
            return EqualsInTermOfActivities(that) && EqualsInTermOfAgents(that) && EqualsInTermOfQueues(that);
        }

        #endregion

        #region Classe AdminDialingGroupAgent

        /// <summary>
        /// Holds a copy of the agent's Id, Account and names taken at construction; later changes
        /// to the admin agent are not seen. The setters are internal, so outside this assembly the
        /// copy is read-only.
        /// </summary>
        public class AdminDialingGroupAgent
        {
            public AdminDialingGroupAgent(ZalriRex.Admin.Agent agt)
            {
                this.Id = agt.Id;
                this.Account = agt.Account;
                this.FirstName = agt.FirstName;
                this.LastName = agt.LastName;
            }

            public string Id
            {
                get { return this._Id; }
                internal set { this._Id = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _Id;

            public string Account
            {
                get { return this._Account; }
                internal set { this._Account = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _Account;

            public string FirstName
            {
                get { return this._FirstName; }
                internal set { this._FirstName = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _FirstName;

            public string LastName
            {
                get { return this._LastName; }
                internal set { this._LastName = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _LastName;
        }

        #endregion

        #region Classe AdminDialingGroupActivity

        /// <summary>
        /// Holds the outbound activity's settings as they were at construction. Unlike
        /// DialerActivity, it does not consult the planning, so Mode and Paused are the stored
        /// admin values.
        /// </summary>
        public class AdminDialingGroupActivity
        {
            public AdminDialingGroupActivity(ZalriRex.Admin.OutboundActivity outact)
            {
                this.Id = outact.Id;
                this.CampaignId = outact.CampaignId;
                this.Mode = outact.Mode;
                this.QueueId = outact.QueueId;
                this.Description = outact.Description;
                this.Paused = outact.Paused;
                this.LocationId = outact.LocationId;
                this.Lines = outact.Lines;
                this.MaxDialPerAgent = outact.MaxDialPerAgent;
                this.DialPerAgent = outact.DialPerAgent;
                this.AbandonRateInterpretation = outact.AbandonRateInterpretation;
                this.MaxAbandons = outact.MaxAbandons;
                this.TargetAbandons = outact.TargetAbandons;
                this.Type = outact.Type;
            }

            public string Id
            {
                get { return this._Id; }
                internal set { this._Id = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _Id;

            public string CampaignId
            {
                get { return this._CampaignId; }
                internal set { this._CampaignId = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _CampaignId;

            public DialingMode Mode
            {
                get { return this._Mode; }
                internal set { this._Mode = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private DialingMode _Mode;

            public string QueueId
            {
                get { return this._QueueId; }
                internal set { this._QueueId = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _QueueId;

            public string Description
            {
                get { return this._Description; }
                internal set { this._Description = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _Description;

            public bool Paused
            {
                get { return this._Paused; }
                internal set { this._Paused = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private bool _Paused;

            public string LocationId
            {
                get { return this._LocationId; }
                internal set { this._LocationId = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private string _LocationId;

            public int Lines
            {
                get { return this._Lines; }
                internal set { this._Lines = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _Lines;

            public int MaxDialPerAgent
            {
                get { return this._MaxDialPerAgent; }
                internal set { this._MaxDialPerAgent = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _MaxDialPerAgent;

            public int DialPerAgent
            {
                get { return this._DialPerAgent; }
                internal set { this._DialPerAgent = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _DialPerAgent;

            public AbandonRateMode AbandonRateInterpretation
            {
                get { return this._AbandonRateInterpretation; }
                internal set { this._AbandonRateInterpretation = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private AbandonRateMode _AbandonRateInterpretation;

            public int MaxAbandons
            {
                get { return this._MaxAbandons; }
                internal set { this._MaxAbandons = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _MaxAbandons;

            public int TargetAbandons
            {
                get { return this._TargetAbandons; }
                internal set { this._TargetAbandons = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _TargetAbandons;

            public MediaType Type
            {
                get { return this._Type; }
                internal set { this._Type = value; }
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private MediaType _Type;
        }

        #endregion
    }
}
