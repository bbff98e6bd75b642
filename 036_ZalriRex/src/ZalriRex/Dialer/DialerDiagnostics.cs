/*
 * Collects one snapshot per measured interval of a dialing group's agent counts, mode flags and
 * limit flags, and writes the finished snapshots to a semicolon-separated file. A caller creates
 * an instance, which records its start time, then fills in the properties and calls Stop. Stop
 * fixes the duration and puts the instance on the static queue shared by all instances. The static
 * Dump later drains that queue into a file: one header line, then one line per queued snapshot, in
 * the order Stop was called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.Contracts;

namespace ZalriRex.Dialer
{
    public class DialerDiagnostics
    {
        #region Static Members

        /// <summary>
        /// Shared by all instances. Stop and Dump lock the queue while they use it, so they can
        /// run at the same time on different threads.
        /// </summary>
        static Queue<DialerDiagnostics> _dqDialerDiagnostics = new Queue<DialerDiagnostics>();

        #endregion

        #region Members
        /// <summary>
        /// The backing fields are hidden from debugger variable windows, so only the public
        /// properties below show each value while inspecting an instance.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        string _sDialingGroup;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        string _sCurrentActivity;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        DateTime _dtStartTime;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        TimeSpan _tsDuration;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _iAgentsTotal;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _iAgentsTargeted;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _iAgentsReady;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _iAgentsWrapup;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _iAgentsLocked;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _iLockedConnectedOrProgressingCalls;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bIsProgressive;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bIsNeedingProgressive;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bIsNonMixedModePredictive;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bIsMixedModePredictive;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _iNewAgentsLocks;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bWaitingForAgent;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _iDialPrediction;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bLimitedByLinesRestriction;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bLimitedByAmountOfDialableRecords;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bLimitedByAbandonRate;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        bool _bLimitedByMaxDialPerAgent;
        #endregion

        /// <summary>
        /// The start time is taken in UTC at construction, so Duration spans from this constructor
        /// to the matching Stop call unless StartTime is reassigned in between.
        /// </summary>
        public DialerDiagnostics(string dialingGroup)
        {
            this.DialingGroup = dialingGroup;
            this.StartTime = DateTime.UtcNow;
        }
        #region Properties

        public string DialingGroup { get => _sDialingGroup; set => _sDialingGroup = value; }

        public string CurrentActivity { get => _sCurrentActivity; set => _sCurrentActivity = value; }

        public DateTime StartTime { get => _dtStartTime; set => _dtStartTime = value; }

        public TimeSpan Duration { get => _tsDuration; set => _tsDuration = value; }

        public int AgentsTotal { get => _iAgentsTotal; set => _iAgentsTotal = value; }

        public int AgentsTargeted { get => _iAgentsTargeted; set => _iAgentsTargeted = value; }

        public int AgentsReady { get => _iAgentsReady; set => _iAgentsReady = value; }

        public int AgentsWrapup { get => _iAgentsWrapup; set => _iAgentsWrapup = value; }

        public int AgentsLocked { get => _iAgentsLocked; set => _iAgentsLocked = value; }

        public int LockedConnectedOrProgressingCalls { get => _iLockedConnectedOrProgressingCalls; set => _iLockedConnectedOrProgressingCalls = value; }

        public bool IsProgressive { get => _bIsProgressive; set => _bIsProgressive = value; }

        public bool IsNeedingProgressive { get => _bIsNeedingProgressive; set => _bIsNeedingProgressive = value; }

        public bool IsNonMixedModePredictive { get => _bIsNonMixedModePredictive; set => _bIsNonMixedModePredictive = value; }

        public bool IsMixedModePredictive { get => _bIsMixedModePredictive; set => _bIsMixedModePredictive = value; }

        public int NewAgentsLocks { get => _iNewAgentsLocks; set => _iNewAgentsLocks = value; }

        public bool WaitingForAgent { get => _bWaitingForAgent; set => _bWaitingForAgent = value; }

        public int DialPrediction { get => _iDialPrediction; set => _iDialPrediction = value; }

        public bool LimitedByLinesRestriction { get => _bLimitedByLinesRestriction; set => _bLimitedByLinesRestriction = value; }

        public bool LimitedByAmountOfDialableRecords { get => _bLimitedByAmountOfDialableRecords; set => _bLimitedByAmountOfDialableRecords = value; }

        public bool LimitedByAbandonRate { get => _bLimitedByAbandonRate; set => _bLimitedByAbandonRate = value; }

        public bool LimitedByMaxDialPerAgent { get => _bLimitedByMaxDialPerAgent; set => _bLimitedByMaxDialPerAgent = value; }
        #endregion

        /// <summary>
        /// Stop does not remove or guard the instance, so calling it twice enqueues the same object
        /// twice and Dump writes it twice, both times with the last computed Duration.
        /// </summary>
        public void Stop()
        {
            DateTime current = DateTime.UtcNow;

            // Duration is measured against StartTime; for example, a start at 10:00:00.000 and a
            // stop at 10:00:01.250 gives 1250 ms.
            this.Duration = current.Subtract(this.StartTime);

            lock (_dqDialerDiagnostics)
            {
                _dqDialerDiagnostics.Enqueue(this);
            }
        }

        /// <summary>
        /// File.CreateText creates or overwrites the file, and the queue lock is held for the whole
        /// write, so Stop calls on other threads wait until the file is closed. If the file cannot
        /// be created, the exception leaves the method with the queue untouched and the later Clear
        /// not reached, so the snapshots stay queued for the next Dump.
        /// </summary>
        public static void Dump(string fileName)
        {
            lock (_dqDialerDiagnostics)
            using (StreamWriter sw = File.CreateText(fileName))
            {
                // The column order here differs from the property declaration order, and the
                // values written per row below follow this header order exactly, so a new column
                // must be added at the same position in both arrays.
                sw.WriteLine(String.Join(";", new string[] {"DialingGroup", "CurrentActivity", "StartTime"
                ,  "TotalDuration(ms)", "AgentsTotal", "AgentsTargeted", "AgentsReady", "AgentsWrapup"
                , "AgentsLocked", "LockedConnectedOrProgressingCalls", "IsProgressive", "IsNeedingProgressive"
                , "IsMixedModePredictive", "IsNonMixedModePredictive", "NewAgentsLocks", "WaitingForAgent"
                , "DialPrediction", "LimitedByAbandonRate", "LimitedByAmountOfDialableRecords", "LimitedByLinesRestriction"
                , "LimitedByMaxDialPerAgent" }));

                // Dequeue empties the queue as it writes, so each queued entry is written at most
                // once by a completed Dump.
                while (_dqDialerDiagnostics.Count > 0)
                {
                    DialerDiagnostics dd = _dqDialerDiagnostics.Dequeue();

                    if (dd != null)
                    {
                        // StartTime is written with microsecond digits, and Duration is cast to
                        // int, which truncates, so 1250.9 ms is written as 1250; each boolean is
                        // written as YES or NO.
                        sw.WriteLine(String.Join(";"
                            , new object[] { dd.DialingGroup, dd.CurrentActivity, dd.StartTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"), (int)dd.Duration.TotalMilliseconds
                                , dd.AgentsTotal, dd.AgentsTargeted, dd.AgentsReady, dd.AgentsWrapup
                                , dd.AgentsLocked, dd.LockedConnectedOrProgressingCalls, (dd.IsProgressive) ? "YES" : "NO", (dd.IsNeedingProgressive) ? "YES" : "NO"
                                , (dd.IsMixedModePredictive) ? "YES" : "NO", (dd.IsNonMixedModePredictive) ? "YES" : "NO", dd.NewAgentsLocks, (dd.WaitingForAgent) ? "YES" : "NO"
                                , dd.DialPrediction, (dd.LimitedByAbandonRate) ? "YES" : "NO", (dd.LimitedByAmountOfDialableRecords) ? "YES" : "NO", (dd.LimitedByLinesRestriction) ? "YES" : "NO"
                                , (dd.LimitedByMaxDialPerAgent)?"YES": "NO" }));
                    }
                }
            }
            // This second lock is taken only after the writer is closed, so any snapshot that Stop
            // enqueues between the two locks is discarded here without being written.
            lock (_dqDialerDiagnostics)
            {
                _dqDialerDiagnostics.Clear();
            }
        }
    }
}
