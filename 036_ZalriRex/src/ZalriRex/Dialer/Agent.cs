/*
 * Tracks one agent's runtime state for the dialer: its current and previous state with the time
 * spent in them, the outbound queues and location it serves, and a lock that reserves the agent.
 * SetLocked and SetUnlocked run under a private lock object and report each change to the engine.
 * Locking is refused until LockingAllowed is set or SetUnlocked has run once. Handles asks the
 * engine for a location cost before matching queues, and a per-media list records pending
 * callbacks.
 */
using System;
using System.Collections.Generic;

namespace ZalriRex.Dialer
{
    public class Agent
    {
        #region Private Members

        private string _id;
        private string[] _queues  = new string[0];
        private string[] _touchpointsQueues = new string[0];
        private MediaType _medias;
        private string _location;
        private AgentState _state;
        private DateTime _lastStateTime;
        private string _association;
        private string _locked;
        private AgentState _lastSt;    //last state
        private int _lastOnlineDuration;
        private int _lastWrapupDuration;
        private string[] _teams;
        /// <summary>
        /// Holds each media at most once. SetCallbackToDo adds and removes entries, and
        /// GetCallbackToDo tests membership.
        /// </summary>
        private List<MediaType> _pendingCallback = new List<MediaType>();
        /// <summary>
        /// False by default, so every SetLocked call fails until this is set to true or SetUnlocked
        /// runs.
        /// </summary>
        private bool _lockingAllowed;
        private object _lockObject = new object();
        /// <summary>
        /// MinValue means no lock request has been refused yet.
        /// </summary>
        private DateTime _lastRefusedLockDate = DateTime.MinValue;
        private DialerEngine _engine;
        /// <summary>
        /// Set by a successful SetLocked and cleared by SetUnlocked, so Ready is dispatched at most
        /// once per lock.
        /// </summary>
        private bool _unlockTriggerReady = false;
        #endregion

        #region Constructor

        public Agent(string id, DialerEngine engine)
        {
            this._id = id;
            this._medias = MediaType.Default;
            this._state = AgentState.LoggedOff;
            this._lastStateTime = DateTime.Now;
            this._engine = engine;
        }

        #endregion

        #region Public Access Methods

        public bool SetLocked(DialerEngine engine, string str, bool unlockTriggersReady)
        {
            lock (this._lockObject)
            {
                // Only one holder at a time: a request while a lock is held is refused without
                // asking the engine.
                if (this._lockingAllowed && this._locked == null)
                {
                    // The engine can veto the lock. Local state changes only after it accepts, and
                    // both refusal paths record the refusal time.
                    if (engine.DispatchLockAgent(this._id, str))
                    {
                        this._locked = str;
                        this._unlockTriggerReady = unlockTriggersReady;
                        return true;
                    }
                    else
                    {
                        this._lastRefusedLockDate = DateTime.Now;
                        return false;
                    }
                }
                else
                {
                    this._lastRefusedLockDate = DateTime.Now;
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs under _lockObject. It always re-enables locking and clears the lock, whether or
        /// not a lock was held.
        /// </summary>
        public void SetUnlocked(DialerEngine engine, bool triggerReady)
        {
            lock (this._lockObject)
            {
                // The engine is told about the unlock before local state changes, still inside the
                // lock.
                engine.DispatchUnlockAgent(this._id);

                this._lockingAllowed = true;
                this._locked = null;

                // Ready is dispatched only if the lock was taken with unlockTriggersReady and this
                // caller also passes triggerReady.
                if (this._unlockTriggerReady && triggerReady)
                {
                    this._unlockTriggerReady = false;
                    engine.DispatchReadyVoice(this._id);
                }
            }
        }

        #endregion

        #region Public Accessors

        public string Id
        {
            get { return this._id; }
        }

        public DateTime LastRefusedLockRequest
        {
            get { return this._lastRefusedLockDate; }
        }

        public AgentState State
        {
            get { return this._state; }
            set
            {
                // Setting the current state again keeps the timer running, so
                // DurationInCurrentState is not reset.
                if (value != this._state)
                {
                    if (this._state == AgentState.Online)
                    {
                        // Whole seconds, truncated: online from 10:00:00 to 10:02:30.7 gives 150.
                        // A duration is recorded only when leaving Online or Wrapup.
                        this._lastOnlineDuration = (int)DateTime.Now.Subtract(this._lastStateTime).TotalSeconds;
                    }
                    else if (this._state == AgentState.Wrapup)
                    {
                        this._lastWrapupDuration = (int)DateTime.Now.Subtract(this._lastStateTime).TotalSeconds;
                    }

                    this._lastSt = this._state;
                    this._lastStateTime = DateTime.Now;
                }
                this._state = value;
            }
        }

        public MediaType AllowedMedias
        {
            get { return this._medias; }
            set { this._medias = value; }
         }

        public string ContactAssociation
        {
            get { return this._association; }
            set { this._association = value; }
        }

        public bool Handles(string queueId, string location)
        {
            // A negative cost from the engine means the two locations can't be paired, so the
            // agent is rejected before any queue is checked.
            if (this._engine.ComputeLocationCost(location, this._location) < 0)
            {
                System.Diagnostics.Trace.WriteLine(string.Format(Resources.String026, this._id, this._location, location));
                return false;
            }

            // Ordinal string equality against each queue id the agent serves.
            for (int i = 0; i < this._queues.Length; i++)
            {
                if (this._queues[i].Equals(queueId))
                    return true;
            }

            return false;
        }

        public string[] ActiveOutboundQueues
        {
            get { return this._queues; }
            set { this._queues = value; }
        }

        public string Location
        {
            get { return this._location; }
            set { this._location = value; }
        }

        public int LastOnlineDuration
        {
            get { return this._lastOnlineDuration; }
        }

        public int LastWrapupDuration
        {
            get { return this._lastWrapupDuration; }
        }

        public AgentState LastState
        {
            get { return this._lastSt; }
        }

        public int DurationInCurrentState
        {
            // Seconds since the last real state change, or since construction if there has been
            // none.
            get { return (int)DateTime.Now.Subtract(this._lastStateTime).TotalSeconds; }
        }

        public string Locked
        {
            get { return this._locked; }
        }

        public bool LockingAllowed
        {
            get { return this._lockingAllowed; }
            set { this._lockingAllowed = value; }
        }

        public bool GetCallbackToDo(MediaType media)
        {
            if (this._pendingCallback.Contains(media))
                return true;
            return false;
        }

        public void SetCallbackToDo(MediaType media, bool callback, string id)
        {
            if (callback)
            {
                if (!this._pendingCallback.Contains(media))
                {
                    // Logged only when the list actually changes.
                    DialerEngine.Monitoring.Log(string.Format(Resources.String027, this._id, callback, id), Resources.String028);
                    this._pendingCallback.Add(media);
                }
            }
            else
            {
                if (this._pendingCallback.Contains(media))
                {
                    DialerEngine.Monitoring.Log(string.Format(Resources.String027, this._id, callback, id), Resources.String028);
                    this._pendingCallback.Remove(media);
                }
            }
        }

        public void SetNoCallbackToDo()
        {
            // Empties the list without logging, unlike SetCallbackToDo.
            while (_pendingCallback.Count > 0)
                this._pendingCallback.RemoveAt(0);
        }

        public string[] Teams
        {
            get { return this._teams; }
            set { this._teams = value; }
        }

        #endregion
    }
}
