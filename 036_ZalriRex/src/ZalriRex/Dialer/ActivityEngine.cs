/*
 * ActivityEngine runs the live dialing of one dialer activity. It takes contacts from its
 * ActContactsManager, dials them, and records each returned dial id in the dialing list under a
 * reader/writer lock. For progressive-style dials it also raises the lines-in-use count and the
 * performance counters. Progress events reach DialingProgress, which updates the contact's state
 * or hands it to DialingTerminated. That method moves the contact into previousDialing, releases
 * counters, may redial, stores the outcome through the contacts manager and unlocks the agent.
 * Later agent requests look up a dial id in dialing first and then in previousDialing, and Clean
 * does periodic upkeep, dropping previousDialing entries older than two hours.
 */
using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using ZalriRex.Tools.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Owns one activity's in-memory dialing state. Every member that touches dialing or
    /// previousDialing takes the matching lock, snapshots or changes the list, and does slow work
    /// such as dialing, statistics or database calls outside the lock where it can.
    /// </summary>
    public class ActivityEngine : IDisposable
    {
        /// <summary>
        /// Increased and decreased by SignalUnlockedDialingStarted and
        /// SignalUnlockedDialingFinished when the contact's lock id is null or empty;
        /// LockedDialingCounter is used when a lock id is present. Both paths skip a null counter
        /// and swallow counter errors.
        /// </summary>
        public PerformanceCounter UnlockedDialingCounter;
        public PerformanceCounter LockedDialingCounter;
        /// <summary>
        /// Written only by the LinesInUse setter. LinesInUseIncrement and LinesInUseDecrement
        /// change the field directly with Interlocked, so this counter is not refreshed on those
        /// paths.
        /// </summary>
        public PerformanceCounter LinesInUseCounter;

        int initialProfit;

        private DialerActivity act;
        private DialerRules rules;
        /// <summary>
        /// Lines this activity is holding. It is changed atomically by the increment and decrement
        /// methods and zeroed by LinesInUseReset. It can drop below zero, which CheckLinesInUseSign
        /// only logs.
        /// </summary>
        int m_LinesInUse;
        string alertMessage = string.Empty;
        /// <summary>
        /// Guards dialing. Every acquire in this class passes -1, which waits with no timeout.
        /// </summary>
        ReaderWriterLock dialingLock = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// Guards previousDialing, with the same unbounded wait as dialingLock.
        /// </summary>
        ReaderWriterLock previousDialingLock = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// Live attempts keyed by dial id. SortedList.Add throws on a duplicate key and callers
        /// swallow the error. A second Add under an existing id therefore leaves the first contact
        /// in place.
        /// </summary>
        internal SortedList<string, Contact> dialing = new SortedList<string, Contact>();
        /// <summary>
        /// Terminated attempts keyed by dial id. Late callback, retry, qualification and agent
        /// events can still find their contact here. An existing id is overwritten rather than
        /// added, and Clean drops entries whose DialingStart is two or more hours old.
        /// </summary>
        internal SortedList<string, Contact> previousDialing = new SortedList<string, Contact>();

        ActContactsManager m_contactsManager;
        internal DialerEngine m_engine;

        /// <summary>
        /// Both start at MinValue, so the first Clean call sends supervisor info and runs the
        /// five-minute callback check at once.
        /// </summary>
        DateTime LastSupInfo = DateTime.MinValue, LastActLocksClean = DateTime.MinValue;
        /// <summary>
        /// Time of the last DBAction that reached the contacts manager. MinValue lets the first
        /// call through.
        /// </summary>
        DateTime LastDBAction = DateTime.MinValue;
        /// <summary>
        /// The text of the last SetWarning with its time appended. It is null until the first
        /// warning, which is what Warning returns during the first minute after construction.
        /// </summary>
        string warning = null;
        int alertLevel = 0;
        /// <summary>
        /// Set at construction and on every SetWarning. Both the 60-second repeat filter in
        /// SetWarning and the expiry in Warning measure from it.
        /// </summary>
        DateTime warningswitchTime = DateTime.Now;
        string lastWarning = null;
        /// <summary>
        /// Backing field for Monitoring. The getter fills it with a NullMonitoring on first use.
        /// </summary>
        ZalriRex.ApplicationServer.Diagnostics.IMonitoring monitoring;

        /// <summary>
        /// The engine and act must be assigned before LinesInUseReset, because the reset logs
        /// through Id, and Id reads act.Id.
        /// </summary>
        public ActivityEngine(DialerActivity act, DBConnectionProperties connectionProperties, DialerEngine engine)
        {
            try
            {
                // A failure to bind the per-instance performance counters is logged, and
                // construction carries on without them.
                PerformanceCounters.DialerInstancesCounters.Bind(this, act.Id, true);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "ActivityEngine");
            }

            this.m_engine = engine;
            this.act = act;
            // Reading Monitoring here creates the NullMonitoring if none exists yet. The next
            // lines then hand that same instance to the contacts manager.
            this.LinesInUseReset();
            m_contactsManager = new ActContactsManager(this.act, connectionProperties, this);
            m_contactsManager.Monitoring = monitoring;
            // The rules object is built last, receiving this engine after the contacts manager is
            // ready.
            rules = new DialerRules(this);
        }

        /// <summary>
        /// Set from outside. Remarks reports a dialing-group problem when this is more than 60
        /// seconds old. Because it starts at MinValue, an unpaused activity reports that problem
        /// until the first check is recorded.
        /// </summary>
        public DateTime LastDialingGroupCheck
        {
            get
            {
                return m_lastDialingGroupCheckActions;
            }
            set
            {
                m_lastDialingGroupCheckActions = value;
            }
        }

        DateTime m_lastDialingGroupCheckActions = DateTime.MinValue;

        /// <summary>
        /// Stores the warning every time, but notifies the engine only for a new one. A warning is
        /// new when its text differs from the last, or when 60 or more seconds have passed since
        /// the previous call. For example, the same text repeated every 30 seconds is dispatched
        /// once, because each call moves warningswitchTime forward.
        /// </summary>
        public void SetWarning(string strWarning, bool notify)
        {
            bool newWarning = false;
            if (DateTime.Now.Subtract(warningswitchTime).TotalSeconds < 60)
            {
                newWarning = (strWarning != lastWarning);
            }
            else
            {
                newWarning = true;
            }
            warningswitchTime = DateTime.Now;
            lastWarning = strWarning;
            warning = string.Format("{0} ({1})", strWarning, warningswitchTime);
            if (newWarning && notify)
            {
                // Fractions are sent as integers scaled by 10,000,000, so a connection probability
                // of 0.25 goes out as 2,500,000.
                m_engine.DispatchActivityRemarks(
                        act.Id,
                        Remarks,
                        (int)(GetConnectionProbability() * 10000000),
                        (int)(GetCongestionsPercentageMovingAverage() * 10000000),
                        AlertLevel);
            }
        }

        public int AlertLevel 
        { 
            get 
            {
                return alertLevel;
            }
            set
            {
                alertLevel = value;
            }
        }

        /// <summary>
        /// The stored warning expires 60 seconds after the last SetWarning, after which a fixed
        /// text is returned.
        /// </summary>
        public string Warning
        {
            get
            {
                if (DateTime.Now.Subtract(warningswitchTime).TotalSeconds < 60) return warning;
                else return "No warnings received";
            }
        }

        /// <summary>
        /// Checks are taken in order: paused first, then a stale dialing-group check, then the
        /// current warning.
        /// </summary>
        public string Remarks
        {
            get
            {
                if (this.act.Paused) return "Activity paused";
                else if (DateTime.Now.Subtract(this.LastDialingGroupCheck).TotalSeconds > 60) return "Dialing group check problems detected";
                else return Warning;
            }
        }

        public double ConnectionProbability { get { return GetConnectionProbability(); } }
        public double CongestionRatio { get { return GetCongestionsPercentageMovingAverage(); } }

        /// <summary>
        /// The first read creates a NullMonitoring with the debug, warning and exception levels
        /// set. The setter passes the same instance to the contacts manager, so both log to one
        /// sink.
        /// </summary>
        public ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring { 
            get 
            {
                if (monitoring == null)
                {
                    monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
                    monitoring.LogLevel = ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Debug
                                        | ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning
                                        | ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Exceptions;
                }
                return monitoring;
            } 
            set
            {
                monitoring = value;
                this.m_contactsManager.Monitoring = value;
            }
        }


        /// <summary>
        /// Obtiene o asigna la cantidad de líneas que se están usando en este momento
        /// </summary>
        public int LinesInUse
        {
            get { return m_LinesInUse; }
            // Any error writing the performance counter, including a null counter, is ignored. The
            // field is still updated.
            set
            {
                m_LinesInUse = value;
                try
                {
                    this.LinesInUseCounter.RawValue = this.m_LinesInUse;
                }
                catch { }
            }
        }

        /// <summary>
        /// Interlocked keeps the count correct when dial and terminate paths run at once on
        /// different threads. The returned value is the one logged.
        /// </summary>
        public void LinesInUseIncrement(string dialId)
        {
            int lines = Interlocked.Increment(ref m_LinesInUse);
            Monitoring.Log(string.Format("Lines In Use Incremented to {0} in instance {1} to dial {2}", lines, this.Id, dialId), "Lines Counter");
        }

        public void LinesInUseDecrement(string dialId)
        {
            int lines = Interlocked.Decrement(ref m_LinesInUse);
            Monitoring.Log(string.Format("Lines In Use Decremented to {0} in instance {1} to dial {2}", lines, this.Id, dialId), "Lines Counter");
        }

        /// <summary>
        /// A plain assignment that does not update LinesInUseCounter. It runs from the constructor
        /// before any dialing starts.
        /// </summary>
        public void LinesInUseReset()
        {
            m_LinesInUse = 0;
            Monitoring.Log(string.Format("Lines In Use Reset in instance {0}", this.Id), "Lines Counter");
        }

        /// <summary>
        /// Only a user with full supervisor rights on this activity may reset congestions, and a
        /// null answer from the rights check counts as no. On success the engine's congestion
        /// statistics and the alert level are cleared and the new remarks are dispatched, and the
        /// method returns true.
        /// </summary>
        public bool CongestionsCounterReset(string userId)
        {
            if (m_engine.Admin.HasSupervisorFullRight(userId, m_engine.Admin.GetActivity(this.Id) as AdminObject) ?? false)
            {
                m_engine.DialerStats.ResetCongestionsCounter(act.Id, act.Media);
                this.AlertLevel = 0;
                m_engine.DispatchActivityRemarks(
                            this.act.Id,
                            this.Remarks,
                            (int)(this.GetConnectionProbability() * 10000000),
                            (int)(this.GetCongestionsPercentageMovingAverage() * 10000000),
                            this.AlertLevel);
                return true;
            }
            else return false;
        }

        public int InitialProfit 
        {
            get
            {
                return initialProfit;
            }

            set 
            {
                initialProfit = value;
            }
        }

       /// <summary>
       /// Id, Media, QueueId, LocationId and the Is* flags below read straight through to the
       /// wrapped activity object.
       /// </summary>
       public string Id
        {
            get 
            {
                return act.Id;
            }
        }

        public MediaType Media
        {
            get 
            {
                return act.Media;
            }
        }

        public string QueueId
        {
            get
            {
                return act.QueueId;
            }
        }

        public string LocationId
        {
            get
            {
                return act.LocationId;
            }
        }

       public bool ProgressiveDialingNeeded
        {
            get 
            {
                return m_contactsManager.ProgressiveDialingNeeded;
            }
        }

       public ActContactsManager ContactsManager 
       {
           get
           {
               return m_contactsManager;
           }
           set
           {
               m_contactsManager = value;
           }
       }

        /// <summary>
        /// Returns null when no engine was supplied. DialingProgress reads congestion limits from
        /// here.
        /// </summary>
        public IDialerSettings Settings
        {
            get 
            {
                if (m_engine != null) return m_engine.DialerSettings;
                else return null;
            }
        }

        public bool IsInbound
        {
            get 
            {
                return act.IsInbound;
            }
        }

        public bool IsActive
        {
            get
            {
                return act.Active;
            }
        }

        public bool IsPaused
        {
            get
            {
                return act.Paused;
            }
        }

        /// <summary>
        /// Resolved from the engine's admin layer on every read, and may be null for an unknown id.
        /// </summary>
        public ZalriRex.Admin.IActivity AdminActivity
        {
            get
            {
                return m_engine.Admin.GetActivity(this.Id);
            }
        }

        /// <summary>
        /// Returns null instead of failing when the admin activity cannot be found.
        /// </summary>
        public Campaign AdminCampaign
        {
            get
            {
                ZalriRex.Admin.IActivity adminActivity = this.AdminActivity;
                if (adminActivity == null) return null;
                return m_engine.Admin.GetCampaign(adminActivity.CampaignId);
            }
        }

        public string GlobalWorkflow
        {
            get
            {
                return this.m_engine.Admin.GlobalWorkflow;
            }
        }

        public bool ContactProviderVerifiesBlackList
        {
            get
            {
                return this.act.ContactProviderVerifiesBlackList;
            }
        }

        public ZalriRex.ApplicationServer.IBlackListProvider BlackListProvider
        {
            get
            {
                // A provider exists only for outbound activities that name one. It is resolved
                // through the domain's "BlackListProcessor" entry on every access.
                if (AdminActivity is OutboundActivity)
                {
                    OutboundActivity oa = (OutboundActivity)AdminActivity;
                    if (oa.BlackListProvider != null)
                    {
                        ZalriRex.ApplicationServer.IBlackListFactory bl = m_engine.DomainSettings.Domain["BlackListProcessor"] as ZalriRex.ApplicationServer.IBlackListFactory;
                        return bl.GetBlackListProvider(oa.BlackListProvider);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Builds the provider through BlackListProvider on every call, just to test it for null.
        /// </summary>
        public bool IsAbleToCheckBlackList
        {
            get
            {
                return BlackListProvider != null;
            }
        }

        /// <summary>
        /// When a provider exists, the destination is first converted to the global number format
        /// if the campaign's format engine supports that. An empty conversion result is logged and
        /// the raw number is kept. An exception during conversion is swallowed and the raw number
        /// is kept too. The provider's CheckNumber result is returned, with null as its optional
        /// int argument.
        /// </summary>
        public int CheckBlackList(string destination, FieldMeanings numberType, DialingMode dialMode, IList<Tuple<FieldMeanings, object>> meaningfulFields)
        {
            // Si no se puede verificar la lista negra se indica que la verificación no se realizó (-1).
            if (string.IsNullOrEmpty(destination)) return -1;
            else
            {
                if (IsAbleToCheckBlackList)
                {
                    try
                    {
                        var formatter = m_engine.Admin.GetNumberFormat(
                                    m_engine.Admin.GetCampaign(AdminActivity.CampaignId).NumberFormat
                                ).Engine;
                        if (formatter.CanConvertTo(GlobalFormatEngine.Engine))
                        {
                            string dest = formatter.ConvertTo(destination, GlobalFormatEngine.Engine);
                            if (!string.IsNullOrEmpty(dest)) destination = dest;
                            else
                            {
                                Monitoring.Log(string.Format("The destination {0} of format {1} could not be converted to format {2}. The number is being used unconverted", destination, formatter.Description, GlobalFormatEngine.Engine.Description), "BlackList");
                            }
                        }
                    }
                    catch { }

                    var b = BlackListProvider;
                    if (b != null) return BlackListProvider.CheckNumber(destination, numberType, default(int?), dialMode, meaningfulFields);
                }

                return -1;
            }
        }

        /// <summary>
        /// Returns null for an unknown dial id. A null dial id makes the SortedList lookup throw,
        /// the catch swallows that, and the result is also null.
        /// </summary>
        public Contact GetContact(string dialId)
        {
            Contact retVal = null;
            dialingLock.AcquireReaderLock(-1);
            try
            {
                this.dialing.TryGetValue(dialId, out retVal);
            }
            catch { }
            finally 
            {
                dialingLock.ReleaseReaderLock();
            }
            return retVal;
        }

        /// <summary>
        /// Same lookup as GetContact, but over terminated attempts kept in previousDialing.
        /// </summary>
        public Contact GetPreviousContact(string dialId)
        {
            Contact retVal = null;
            previousDialingLock.AcquireReaderLock(-1);
            try
            {
                this.previousDialing.TryGetValue(dialId, out retVal);
            }
            catch { }
            finally
            {
                previousDialingLock.ReleaseReaderLock();
            }
            return retVal;
        }

        public void AddDialedDestination(string destination)
        {
        }

        /// <summary>
        /// This and the counters below ask the engine's statistics by this activity's id and media
        /// on each read, so the values are live.
        /// </summary>
        public long StatAbandonsCounter
        {
            get 
            {
                return m_engine.DialerStats.ActGetAbandonsCounter(act.Id, act.Media);
            }
        }

        public long StatAgentsCounter
        {
            get 
            {
                return m_engine.DialerStats.ActGetAgentsCounter(act.Id, act.Media);
            }
        }

        public long StatAnsweringMachinesCounter
        {
            get 
            {
                return m_engine.DialerStats.ActGetAnsweringMachinesCounter(act.Id, act.Media);
            }
        }

        public long StatDialedCounter
        {
            get 
            {
                return m_engine.DialerStats.ActGetDialedCounter(act.Id, act.Media);
            }
        }

        public int GetAvgDialingDuration()
        {
            int i = this.act.ContactsDataSources.Length;
            return m_engine.DialerStats.ActGetAvgDialingDuration(act.Id, act.Media);
        }

        public float GetAbandonRate(AbandonRateMode mode)
        {
            return m_engine.DialerStats.ActGetAbandonRate(act.Id, act.Media, mode);
        }

        /// <summary>
        /// Returned as a fraction. Callers that dispatch remarks scale it by 10,000,000.
        /// </summary>
        public double GetCongestionsPercentageMovingAverage()
        {
            return m_engine.DialerStats.ActGetCongestionsPercentageMovingAverage(act.Id, act.Media);
        }

        public float GetConnectionProbability()
        {
            return m_engine.DialerStats.ActGetConnectionProbability(act.Id, act.Media);
        }

        #region Conexion Predictiva
        /// <summary>
        /// Copies the dialing values under the reader lock and filters outside it, so the lock is
        /// held only for the copy. A contact is returned when it has a lock id, belongs to
        /// dialGroup and is Connected, Ringing or Progressing. An error on one entry skips that
        /// entry only.
        /// </summary>
        public List<Contact> LockedConnectedOrProgressingDetails(string dialGroup)
        {
            List<Contact> det = new List<Contact>();
            try
            {
                IList<Contact> details = null;
                dialingLock.AcquireReaderLock(-1);
                try
                {
                    details = new List<Contact>(dialing.Values); // Creo que por el lock el método Values crea 
                }                                                 //una nueva lista, pero me cubro por las dudas.
                catch{}
                finally { dialingLock.ReleaseReaderLock(); }
                
                if (details != null)
                {
                    for (int x = 0; x < details.Count; x++)
                    {
                        try
                        {
                            if (details[x].DialGroup != null && details[x].DialGroup == dialGroup && details[x].LockId != null)
                            {
                                if (details[x].State == DialingState.Connected || details[x].State == DialingState.Ringing || details[x].State == DialingState.Progressing) det.Add(details[x]);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch {}
            return det;
        }

       /// <summary>
       /// Counts with the same test as LockedConnectedOrProgressingDetails. For example, two locked
       /// Ringing contacts in the group plus one unlocked Connected contact give 2.
       /// </summary>
       public int LockedConnectedOrProgressing(string dialGroup)
       {
           int count = 0;
           try
           {
               IList<Contact> details = null;
               dialingLock.AcquireReaderLock(-1);
               try
               {
                   details = new List<Contact>(dialing.Values); // Creo que por el lock el método Values crea 
               }                                                 //una nueva lista, pero me cubro por las dudas.
               catch{}
               finally { dialingLock.ReleaseReaderLock(); }
               
               if (details != null)
               {
                   for (int x = 0; x < details.Count; x++)
                   {
                       try
                       {
                           if (details[x].DialGroup != null && details[x].DialGroup == dialGroup && details[x].LockId != null)
                           {
                               if (details[x].State == DialingState.Connected || details[x].State == DialingState.Ringing || details[x].State == DialingState.Progressing) count++;
                           }
                       }
                       catch { }
                   }
               }
           }
           catch { }
           return count;
       }

        //Añadido para predictive handling
        public float PredictedConnected(string dialGroup, int predictTime)
        {
            float connected = 0;
            float probConnect = 0;
            IList<Contact> details = null;
            dialingLock.AcquireReaderLock(-1);
            try
            {
                details = new List<Contact>(dialing.Values); // Creo que por el lock el método Values crea 
            }                                                 //una nueva lista, pero me cubro por las dudas.
            catch
            {}
            finally { dialingLock.ReleaseReaderLock(); }
            if (details == null) return 0;
            int k = 0;
            while (k < details.Count)
            {
                try
                {
                    if (details[k].DialGroup != null && details[k].DialGroup == dialGroup && details[k].LockId == null)
                    {
                        if (details[k].State == DialingState.Connected) connected++;
                        else if (details[k].State == DialingState.Ringing || details[k].State == DialingState.Progressing)
                        {
                            if (predictTime >= 0)
                            {
                                try
                                {
                                    // If this call throws, probConnect keeps its earlier value,
                                    // which is 0 for the first contact or the previous contact's
                                    // value after that.
                                    probConnect = m_engine.DialerStats.ActGetConnectionProbability(details[k].ActivityId,
                                                                                details[k].Media,
                                                                                this.act.GetContactDatasourceIndex(
                                                                                    details[k].ContactListId
                                                                                ),
                                                                                details[k].DialingStart,
                                                                                details[k].Type,
                                                                                details[k].Role,
                                                                                details[k].DialingDuration);
                                }
                                catch { }
                                if (probConnect >= 0) connected += probConnect;
                                else connected++;
                            }
                            else connected++;
                        }
                    }
                }
                catch { }
                k++;
            }
            return connected;
        }



        /// <summary>
        /// Cancels up to count dials of dialGroup, walking the sorted snapshot from its last
        /// element backwards. Sorting uses Contact's own comparison.
        /// </summary>
        public void CancelDial(string dialGroup, int count)
        {
            Contact[] arrayDetails = null;
            dialingLock.AcquireReaderLock(-1);
            try
            {
                arrayDetails = new Contact[dialing.Count];
                dialing.Values.CopyTo(arrayDetails, 0);
            }
            catch { }
            finally { dialingLock.ReleaseReaderLock(); }
            Array.Sort(arrayDetails);
            for (int x = arrayDetails.Length - 1; x >= 0 && count > 0; x--)
            {
                if (arrayDetails[x] != null)
                {
                    // The walk stops entirely at the first contact that is not Progressing or
                    // Ringing, or that has been dialing for less than MinimumDurationBeforeCancel.
                    // A contact from another group is skipped and the walk continues.
                    if (!(arrayDetails[x].State == DialingState.Progressing || arrayDetails[x].State == DialingState.Ringing) || (arrayDetails[x].DialingDuration < m_engine.DialerSettings.MinimumDurationBeforeCancel)) return; 
                    if (arrayDetails[x].DialGroup == dialGroup)
                    {
                        arrayDetails[x].Cancel();
                        count--;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Records a search-mode contact under its existing DialId without dialing it or counting a
        /// line.
        /// </summary>
        public void DialSearchMode(Contact ct)
        {
            dialingLock.AcquireWriterLock(-1);
            try
            {
                this.dialing.Add(ct.DialId, ct);
            }
            catch { }
            finally { dialingLock.ReleaseWriterLock(); }
        }

        /// <summary>
        /// Despite its name, this also serves locked dials: a null or empty lockId selects the
        /// unlocked counter, and any other value selects the locked one.
        /// </summary>
        internal void SignalUnlockedDialingStarted(string lockId)
        {
            try
            {
                if (string.IsNullOrEmpty(lockId)) 
                {
                    if (UnlockedDialingCounter != null) UnlockedDialingCounter.Increment();
                }
                else
                {
                    if (LockedDialingCounter != null) LockedDialingCounter.Increment();
                }
            }
            catch { }
        }

        /// <summary>
        /// Mirror of SignalUnlockedDialingStarted. It must receive the same lock id for the
        /// matching counter to come back down.
        /// </summary>
        internal void SignalUnlockedDialingFinished(string lockId)
        {
            try
            {
                if (string.IsNullOrEmpty(lockId))
                {
                    if (UnlockedDialingCounter != null) UnlockedDialingCounter.Decrement();
                }
                else
                {
                    if (LockedDialingCounter != null) LockedDialingCounter.Decrement();
                }
            }
            catch { }

        }

        /// <summary>
        /// The dial is flagged predictive when the activity is predictive, the contact is in search
        /// mode, or the contact overrides to predictive. If Dial returns null, nothing is recorded
        /// and false is returned. Otherwise the attempt is registered and true is returned, even if
        /// the Add was swallowed as a duplicate.
        /// </summary>
        public bool DialLocked(Contact ctct, string lockId, string currentDialId)
        {
            bool specialDial = false;
            if (ctct.ContactInformation != null && ctct.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive)
                specialDial = true;
            string dialId = ctct.Dial(
                        (this.act.Mode == DialingMode.Predictive || ctct.SearchMode) || specialDial,
                        lockId,
                        currentDialId);
            if (dialId == null) return false;
            dialingLock.AcquireWriterLock(-1);
            try
            {
                this.dialing.Add(dialId, ctct);
                // SetDialingStarted takes a reader lock on dialingLock while this thread holds the
                // writer lock. ReaderWriterLock allows this, treating it as another writer
                // acquisition.
                this.SetDialingStarted(dialId);
                // Predictive, search-mode and override dials are not counted here. For outbound
                // predictive or search-mode contacts the line is counted when DialingProgress sees
                // Ringing.
                if (act.Mode != DialingMode.Predictive && !ctct.SearchMode && !specialDial) // Siempre es progressive, porque es locked
                {
                    this.LinesInUseIncrement(dialId);
                    SignalUnlockedDialingStarted(ctct.LockId);
                }
            }
            catch { }
            finally 
            {
                dialingLock.ReleaseWriterLock();
            }
            return true;
        }

        /// <summary>
        /// Each lock id is used by at most one successful dial, and the lock ids left unused are
        /// returned. A failed Dial does not use up its lock id, so the next contact tries the same
        /// one. For example, three ids where one progressive contact and one ordinary contact dial,
        /// and a second ordinary contact fails, return one id.
        /// </summary>
        public string[] DialLocked(string dialGroup, string[] lockedIds)
        {
            Contact[] contacts;

            List<string> ids = new List<string>(lockedIds);
            // Predictable mode dials only non-targeted callbacks. The predictive flag comes solely
            // from a contact's own override, and only those override dials skip line counting.
            if (this.act.Mode == DialingMode.Predictable)
            {
                contacts = this.m_contactsManager.GetNonTargetedCallbacks(ids.Count);
                for (int i = 0; i < contacts.Length && ids.Count > 0; i++)
                {
                    Contact ctct = contacts[i];
                    ctct.DialGroup = dialGroup;
                    if (ctct.DialerClient == null) ctct.DialerClient = m_engine.Client;
                    string lockId = ids[0];

                    bool specialDial = false;
                    if (ctct.ContactInformation != null && ctct.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive)
                        specialDial = true;

                    string dialId = ctct.Dial(specialDial, lockId, null);
                    if (dialId != null)
                    {
                        ids.RemoveAt(0);
                        dialingLock.AcquireWriterLock(-1);
                        try
                        {
                            this.dialing.Add(dialId, ctct);
                            this.SetDialingStarted(dialId);
                            if (!specialDial)
                            {
                                this.LinesInUseIncrement(dialId);
                                SignalUnlockedDialingStarted(ctct.LockId);
                            }
                        }
                        catch { }
                        finally
                        {
                            dialingLock.ReleaseWriterLock();
                        }
                    }
                }

                return ids.ToArray();
            }
            else if (this.act.Mode == DialingMode.Progressive || this.act.Mode == DialingMode.Predictive || this.act.Mode == DialingMode.NonStop)
            {
                // Progressive, Predictive and NonStop modes take progressive contacts first, then
                // fill the remaining ids with ordinary next contacts. Lines are counted only in
                // Progressive mode, for contacts without a predictive override.
                contacts = this.m_contactsManager.GetNextProgressiveContacts(ids.Count);
                for (int i = 0; i < contacts.Length && ids.Count > 0; i++)
                {
                    Contact ctct = contacts[i];
                    ctct.DialGroup = dialGroup;
                    if (ctct.DialerClient == null) ctct.DialerClient = m_engine.Client;
                    string lockId = ids[0];

                    bool specialDial = false;
                    if (ctct.ContactInformation != null && ctct.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive)
                        specialDial = true;

                    string dialId = ctct.Dial(
                                (this.act.Mode == DialingMode.Predictive || this.act.Mode == DialingMode.NonStop) || specialDial,
                                lockId,
                                null);
                    if (dialId != null)
                    {
                        ids.RemoveAt(0);
                        dialingLock.AcquireWriterLock(-1);
                        try
                        {
                            this.dialing.Add(dialId, ctct);
                            this.SetDialingStarted(dialId);
                            if (this.act.Mode != DialingMode.Predictive && this.act.Mode != DialingMode.NonStop  && !specialDial) // Siempre es progressive, porque es locked
                            {
                                this.LinesInUseIncrement(dialId);
                                SignalUnlockedDialingStarted(ctct.LockId);
                            }
                        }
                        catch { }
                        finally
                        {
                            dialingLock.ReleaseWriterLock();
                        }
                    }
                }
                
                // Asks for exactly as many contacts as there are ids still unused after the
                // progressive pass. If that count is zero, this loop does nothing.
                contacts = this.m_contactsManager.GetNextContacts(ids.Count);
                for (int i = 0; i < contacts.Length && ids.Count > 0; i++)
                {
                    Contact ctct = contacts[i];
                    ctct.DialGroup = dialGroup;
                    if (ctct.DialerClient == null) ctct.DialerClient = m_engine.Client;
                    string lockId = ids[0];

                    bool specialDial = false;
                    if (ctct.ContactInformation != null && ctct.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive)
                        specialDial = true;

                    string dialId = ctct.Dial(
                                (this.act.Mode == DialingMode.Predictive || this.act.Mode == DialingMode.NonStop) || specialDial,
                                lockId,
                                null);
                    if (dialId != null)
                    {
                        ids.RemoveAt(0);
                        dialingLock.AcquireWriterLock(-1);
                        try
                        {
                            this.dialing.Add(dialId, ctct);
                            this.SetDialingStarted(dialId);
                            if (this.act.Mode != DialingMode.Predictive && this.act.Mode != DialingMode.NonStop && !specialDial) // Siempre es progressive, porque es locked
                            {
                                this.LinesInUseIncrement(dialId);
                                SignalUnlockedDialingStarted(lockId);
                            }
                        }
                        catch { }
                        finally
                        {
                            dialingLock.ReleaseWriterLock();
                        }
                    }
                }

                return ids.ToArray();
            }
            else
            {
                // Any other mode uses progressive contacts only. With no NonStop or Predictive
                // mode here, only a contact's override can make a dial predictive.
                contacts = this.m_contactsManager.GetNextProgressiveContacts(ids.Count);
                for (int i = 0; i < contacts.Length && ids.Count > 0; i++)
                {
                    Contact ctct = contacts[i];
                    ctct.DialGroup = dialGroup;
                    if (ctct.DialerClient == null) ctct.DialerClient = m_engine.Client;
                    string lockId = ids[0];

                    bool specialDial = false;
                    if (ctct.ContactInformation != null && ctct.ContactInformation.DialingModeOverride == (int)DialingMode.Predictive)
                        specialDial = true;

                    string dialId = ctct.Dial(
                                (this.act.Mode == DialingMode.Predictive || this.act.Mode == DialingMode.NonStop) || specialDial,
                                lockId,
                                null);
                    if (dialId != null)
                    {
                        ids.RemoveAt(0);
                        dialingLock.AcquireWriterLock(-1);
                        try
                        {
                            this.dialing.Add(dialId, ctct);
                            this.SetDialingStarted(dialId);
                            if (this.act.Mode != DialingMode.Predictive && this.act.Mode != DialingMode.NonStop && !specialDial) // Siempre es progressive, porque es locked
                            {
                                this.LinesInUseIncrement(dialId);
                                SignalUnlockedDialingStarted(lockId);
                            }
                        }
                        catch { }
                        finally
                        {
                            dialingLock.ReleaseWriterLock();
                        }
                    }
                }

                return ids.ToArray();
            }
        }

        /// <summary>
        /// Dials up to toDial contacts without a lock id and returns how many could not be started
        /// because the contacts manager supplied too few. Each attempt reduces toDial whatever Dial
        /// returns. For example, toDial 5 with 3 contacts returned gives 2.
        /// </summary>
        public int DialUnlocked(string dialGroup, int toDial, float abandonProximity)
        {
            Contact[] contacts = this.m_contactsManager.GetNextContacts(toDial);
            Contact ctct;
            for (int i = 0; i < contacts.Length && toDial > 0; i++)
            {
                ctct = contacts[i];

                ctct.AbandonProximity = abandonProximity;
                ctct.DialGroup = dialGroup;
                if (ctct.DialerClient == null) ctct.DialerClient = m_engine.Client;

                toDial--;
                // Unlike the locked paths, this does not call SetDialingStarted. Lines are counted
                // only outside the Predictive and NonStop modes.
                string dialId = ctct.Dial(this.act.Mode == DialingMode.Predictive || this.act.Mode == DialingMode.NonStop);
                dialingLock.AcquireWriterLock(-1);
                try
                {
                    this.dialing.Add(dialId, ctct);
                    if (this.act.Mode != DialingMode.Predictive && this.act.Mode != DialingMode.NonStop) // Siempre es progressive, porque es locked
                    {
                        this.LinesInUseIncrement(dialId);
                        SignalUnlockedDialingStarted(ctct.LockId);
                    }
                }
                catch { }
                finally 
                {
                    dialingLock.ReleaseWriterLock();
                }
            }            
            return toDial;
        }

        /// <summary>
        /// DB side actions
        /// </summary>
        public IDictionary<string, int> DBAction()
        {
            DateTime now = DateTime.Now;
            if (now.Subtract(this.LastDBAction).TotalSeconds >= m_engine.DialerSettings.DBActionDelay)
            {
                this.LastDBAction = now;
                return this.ContactsManager.DBAction();
            }
            else return null;
        }

        /// <summary>
        /// DB side maintenance tasks for the activity
        /// </summary>
        public void Clean()
        {
            m_contactsManager.MemoryCleanup();

            DateTime time;
            time = DateTime.Now;

            try
            {
                m_engine.DispatchActivityRemarks(
                        act.Id,
                        Remarks,
                        (int)(ConnectionProbability * 10000000),
                        (int)(CongestionRatio * 10000000),
                        AlertLevel);
            }
            catch { }

            try
            {
                // Supervisor info is sent every SupInfoDelay seconds, or ten times less often
                // while paused. For example, a delay of 15 becomes 150 seconds.
                if (time.Subtract(this.LastSupInfo).TotalSeconds >= m_engine.DialerSettings.SupInfoDelay * (act.Paused ? 10 : 1))
                {
                    LastSupInfo = time;

                    SystemDataInformation info = m_contactsManager.GetSystemDataInformation();
                    info.ActivityId = act.Id;
                    info.CampaignId = act.CampaignId;

                    m_engine.DispatchSupInfo(info);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "DispatchSupInfo", MonitoringLevel.Exceptions);
            }

            // Every five minutes, outbound activities check up to 50 callbacks whose date range
            // has passed, but only when the engine says the campaign needs it.
            if (time.Subtract(this.LastActLocksClean).TotalMinutes >= 5)
            {
                LastActLocksClean = time;
                if (!act.IsInbound && m_engine.DateRangeExitedCallbackcheckNeeded(this.act.CampaignId))
                    m_contactsManager.CheckDateRangeExitedCallbacks(50);
            }


            // Pruning holds the writer lock for at most about 500 ms per call. Entries not reached
            // in that time are checked on a later Clean.
            previousDialingLock.AcquireWriterLock(-1);
            try
            {
                time = DateTime.Now;
                for(int j = 0;j<previousDialing.Count && DateTime.Now.Subtract(time).TotalMilliseconds < 500;j++)
                {
                    if (time.Subtract(previousDialing.Values[j].DialingStart).TotalHours >= 2)
                    {
                        previousDialing.RemoveAt(j);
                        j--; // Hay que volver a chequear esta posición, porque estamos iterando por la colección y se la 
                             // estamos modificando.
                    }
                }
            }
            finally
            {
                previousDialingLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Callback for the congestion delay timer. The state is the { contact, reason } array
        /// queued by DialingProgress. The reason there is always Congestion, so this reaches the
        /// redial branch of DialingTerminated with no related agent.
        /// </summary>
        private void Timer_DialingTerminated(object parameters)
        {
            object[] param = parameters as object[];
            DialingTerminated(param[0] as Contact, (DialDisconnectionReason)param[1], null);
        }

        /// <summary>
        /// Only logs a negative count. It does not correct it.
        /// </summary>
        private void CheckLinesInUseSign(string dialId)
        {
            if (this.LinesInUse < 0)
            {
                Monitoring.Log(string.Format("Lines In Use was negative! This leads to progressive dialing problems. SetContactState handling dialId {0}", dialId), "ProgressiveProblems");
            }
        }

        /// <summary>
        /// Every branch first removes the dial id from dialing and copies the contact into
        /// previousDialing when it was present. A dial id that was not live is logged as a warning.
        /// In most branches the work then stops, but the Congestion branch still resets and may
        /// redial. Branches differ in when they release the line and dialing counters, whether they
        /// redial, and how the outcome is stored and the agent unlocked.
        /// </summary>
        public void DialingTerminated(Contact contact, DialDisconnectionReason reason, string relatedAgent)
        {
            Monitoring.Log(string.Format("DialingTerminated handling dialId {0} with reason {1}", contact.ContactId, reason), "ProgressiveProblems");
            // The contact records the result before any lists change, so its own state reflects
            // the reason even if the dial id is no longer live.
            contact.DialResult(reason);
            bool needUnlock = false;
            switch (reason)
            {
                // Reached after a delayed congestion retry. The line is released when progress had
                // started, or when the dial was counted at dial time, meaning a non-predictive,
                // non-search dial. The dialing counter is released only when progress had started.
                case DialDisconnectionReason.Congestion:
                    dialingLock.AcquireWriterLock(-1);
                    try
                    {
                        needUnlock = dialing.Remove(contact.DialId);
                        if (needUnlock)
                        {
                            if (contact.ProgressStart != DateTime.MaxValue || (act.Mode != DialingMode.Predictive && !contact.SearchMode))
                                this.LinesInUseDecrement(contact.DialId);
                            try
                            {
                                CheckLinesInUseSign(string.Format("AM - (!Ringing && Progressive && !Search) in this instance with dialId {0}.", contact.DialId));
                            }
                            catch { }
                            if (contact.ProgressStart != DateTime.MaxValue)
                                SignalUnlockedDialingFinished(contact.LockId);
                        }
                    }
                    catch { }
                    finally
                    {
                        dialingLock.ReleaseWriterLock();
                    }

                    if (!needUnlock) Monitoring.Log(string.Format("Did not found an item to terminate at DialingTerminated (AM destination) of dialId {0} ", contact.DialId), this.Id, MonitoringLevel.Warning);
                    else
                    {
                        previousDialingLock.AcquireWriterLock(-1);
                        try
                        {
                            if (previousDialing.ContainsKey(contact.DialId)) previousDialing[contact.DialId] = contact;
                            else previousDialing.Add(contact.DialId, contact);
                        }
                        catch { }
                        finally
                        {
                            previousDialingLock.ReleaseWriterLock();
                        }
                    }

                    // The last destination is cleared and, if the contact still has a destination,
                    // it is redialed on the same lock id. This branch stores no outcome and does
                    // not unlock the agent.
                    contact.ResetLastDestination();
                    if (needUnlock && contact.HasDestination)
                    {
                        if (contact.DialerClient == null) contact.DialerClient = m_engine.Client;
                        string dialId = contact.Dial(false, contact.LockId, null);
                        if (dialId != null)
                        {
                            this.dialingLock.AcquireWriterLock(-1);
                            try
                            {
                                this.dialing.Add(dialId, contact);
                                this.SetDialingStarted(dialId);
                                if (this.act.Mode != DialingMode.Predictive && !contact.SearchMode) // Siempre es progressive, porque es locked
                                {
                                    this.LinesInUseIncrement(dialId);
                                    SignalUnlockedDialingStarted(contact.LockId);
                                }
                            }
                            catch { }
                            finally 
                            {
                                this.dialingLock.ReleaseWriterLock(); 
                            }
                        }
                    }
                    break;
                case DialDisconnectionReason.NoAnswer:
                case DialDisconnectionReason.LineBusy:
                    dialingLock.AcquireWriterLock(-1);
                    try
                    {
                        needUnlock = dialing.Remove(contact.DialId);
                        // For LineBusy the line and dialing counters are released only when they
                        // were counted, under the same condition as the Congestion branch.
                        if (needUnlock && (reason != DialDisconnectionReason.LineBusy || contact.ProgressStart != DateTime.MaxValue || (act.Mode != DialingMode.Predictive && !contact.SearchMode)))
                        {
                            LinesInUseDecrement(contact.DialId);
                            try
                            {
                                CheckLinesInUseSign(string.Format("NA/LB - In this instance with dialId {0}.", contact.DialId));
                            }
                            catch { }
                            SignalUnlockedDialingFinished(contact.LockId);
                        }
                    }
                    catch { }
                    finally 
                    { 
                        dialingLock.ReleaseWriterLock(); 
                    }

                    if (!needUnlock) Monitoring.Log(string.Format("Did not found an item to terminate at DialingTerminated (NA/LB destination) of dialId {0}", contact.DialId), this.Id, MonitoringLevel.Warning);
                    else
                    {
                        previousDialingLock.AcquireWriterLock(-1);
                        try
                        {
                            if (previousDialing.ContainsKey(contact.DialId)) previousDialing[contact.DialId] = contact;
                            else previousDialing.Add(contact.DialId, contact);
                        }
                        catch { }
                        finally
                        {
                            previousDialingLock.ReleaseWriterLock();
                        }
                    }
                    if (!needUnlock) break;

                    // The rules choose the final reason and destination for the not-reached
                    // contact. The agent is unlocked before the outcome is stored with a final
                    // argument of 0.
                    DialerRules.DialDisconnectionDestinationPair notReachedResult = rules.ContactNotReached(contact);
                    reason = notReachedResult.DisconectReason;
                    m_engine.UnlockAgent(contact.LockId, true);

                    string origin = null;
                    if (contact.ContactInformation != null) origin = contact.ContactInformation.Originator;

                    m_contactsManager.SetContactDialingStatus(contact.ContactListId, contact.ContactId, contact.ActivityId, contact.DialId, reason, notReachedResult.Destination, origin, 0);
                    break;
                // DoNotRetry comes from a SearchMode progress event. Its line stays counted here
                // and is released later by HandleLinesInUseAfterAgent. The dialing counter is
                // released for all three reasons.
                case DialDisconnectionReason.NotToCall:
                case DialDisconnectionReason.DoNotRetry:
                case DialDisconnectionReason.Complete:
                    dialingLock.AcquireWriterLock(-1);
                    try
                    {
                        needUnlock = dialing.Remove(contact.DialId);
                        if (needUnlock && reason != DialDisconnectionReason.DoNotRetry)
                        {
                            LinesInUseDecrement(contact.DialId);
                            try
                            {
                                CheckLinesInUseSign(string.Format("Other not reach ({0}) - In this instance with dialId {1}.", reason, contact.DialId));
                            }
                            catch { }
                        }
                        if (needUnlock) SignalUnlockedDialingFinished(contact.LockId);
                    }
                    catch { }
                    finally                     
                    { 
                        dialingLock.ReleaseWriterLock(); 
                    }

                    if (!needUnlock) Monitoring.Log(string.Format("Did not found an item to terminate at DialingTerminated (NC,NR,CC) of dialId {0}", contact.DialId), this.Id, MonitoringLevel.Warning);
                    else
                    {
                        previousDialingLock.AcquireWriterLock(-1);
                        try
                        {
                            if (previousDialing.ContainsKey(contact.DialId)) previousDialing[contact.DialId] = contact;
                            else previousDialing.Add(contact.DialId, contact);
                        }
                        catch { }
                        finally
                        {
                            previousDialingLock.ReleaseWriterLock();
                        }
                    }
                    if (!needUnlock) break;

                    // For Complete, ContactNotReached runs for its effect on the contact and its
                    // result is not used. The other two reasons record a do-not-retry with the
                    // matching contact state.
                    if (reason == DialDisconnectionReason.Complete)
                    {
                        rules.ContactNotReached(contact);
                    }
                    else if (reason == DialDisconnectionReason.DoNotRetry)
                    {
                        SuggestDoNotRetry(contact.ContactListId,
                                                           contact.ContactId,
                                                           contact.DialId,
                                                           ContactState.DoNotRetry,
                                                           relatedAgent,
                                                           true);
                    }
                    else if (reason == DialDisconnectionReason.NotToCall)
                    {
                        SuggestDoNotRetry(contact.ContactListId,
                                                           contact.ContactId,
                                                           contact.DialId,
                                                           ContactState.NotToCall,
                                                           null,
                                                           true);
                    }

                    // The agent unlock passes true only for Complete.
                    m_engine.UnlockAgent(
                            contact.LockId,
                            reason == DialDisconnectionReason.Complete
                        );

                    // The outcome is stored against the last destination dialed, or the contact's
                    // Destination when none was dialed. The final argument is 1 only for
                    // DoNotRetry.
                    string[] dialed = contact.DestinationsDialed;
                    string lastDialedDest = null;
                    try
                    {
                        if (dialed.Length != 0) lastDialedDest = dialed[dialed.Length - 1];
                    }
                    catch { }

                    string org = null;
                    if (contact.ContactInformation != null) org = contact.ContactInformation.Originator;


                    m_contactsManager.SetContactDialingStatus(
                                            contact.ContactListId,
                                            contact.ContactId,
                                            contact.ActivityId,
                                            contact.DialId,
                                            reason,
                                            (lastDialedDest == null) ? contact.Destination : lastDialedDest,
                                            org,
                                            reason == DialDisconnectionReason.DoNotRetry ? 1 : 0
                                     );

                    break;
                // Busy, Invalid, Disconnected, NotInService, TimedOut and any unlisted reason
                // release counters the same way as the Congestion branch.
                case DialDisconnectionReason.Invalid:
                case DialDisconnectionReason.Busy:
                case DialDisconnectionReason.Disconnected:
                case DialDisconnectionReason.NotInService:
                case DialDisconnectionReason.TimedOut:
                default:
                    dialingLock.AcquireWriterLock(-1);
                    try
                    {
                        needUnlock = dialing.Remove(contact.DialId);
                        if (needUnlock)
                        {
                            if (contact.ProgressStart != DateTime.MaxValue || (act.Mode != DialingMode.Predictive && !contact.SearchMode))
                                LinesInUseDecrement(contact.DialId);
                            try
                            {
                                CheckLinesInUseSign(string.Format("Not reach ({0}) in this instance with dialId {1}.", reason, contact.DialId));
                            }
                            catch { }
                            if (contact.ProgressStart != DateTime.MaxValue)
                                SignalUnlockedDialingFinished(contact.LockId);
                        }
                    }
                    catch { }
                    finally 
                    { 
                        dialingLock.ReleaseWriterLock();
                    }

                    if (!needUnlock) Monitoring.Log(string.Format("Did not found an item to terminate at DialingTerminated (rest destination) of dialId {0} ", contact.DialId), this.Id, MonitoringLevel.Warning);
                    else
                    {
                        previousDialingLock.AcquireWriterLock(-1);
                        try
                        {
                            if (previousDialing.ContainsKey(contact.DialId)) previousDialing[contact.DialId] = contact;
                            else previousDialing.Add(contact.DialId, contact);
                        }
                        catch { }
                        finally
                        {
                            previousDialingLock.ReleaseWriterLock();
                        }
                    }
                    if (!needUnlock) break;

                    // A contact that is not a callback and not cancelled is redialed when it has
                    // another destination and is neither in search mode nor predictive. A
                    // successful redial leaves the switch early, so no outcome is stored and the
                    // agent stays locked to the contact. If Dial returns null, the code falls
                    // through to the not-reached handling below.
                    if (!contact.ContactReasonIsCallback && !contact.Cancelled)
                    {
                        contact.ContactInformation.TargetDestination = null;
                        if (contact.HasDestination && !contact.SearchMode      && act.Mode != DialingMode.Predictive)
                        {
                            contact.State = DialingState.Unlocked;
                            if (contact.DialerClient == null) contact.DialerClient = m_engine.Client;
                            string dialId = contact.Dial(false, contact.LockId, null); // siempre false porque contacto relamado.
                            if (dialId != null)
                            {
                                this.dialingLock.AcquireWriterLock(-1);
                                try
                                {
                                    this.dialing.Add(dialId, contact);
                                    this.SetDialingStarted(dialId);
                                    if (this.act.Mode != DialingMode.Predictive && !contact.SearchMode) // Siempre es progressive, porque es locked
                                    {
                                        this.LinesInUseIncrement(dialId);
                                        SignalUnlockedDialingStarted(contact.LockId);
                                    }
                                }
                                catch { }
                                finally
                                {
                                    dialingLock.ReleaseWriterLock();
                                }

                                break;
                            }
                        }
                    }

                    // The rules choose the final reason and destination. Here the outcome is
                    // stored before the agent is unlocked.
                    DialerRules.DialDisconnectionDestinationPair notReachedResultFinal;
                    notReachedResultFinal = rules.ContactNotReached(contact);
                    reason = notReachedResultFinal.DisconectReason;

                    string originator = null;
                    if (contact.ContactInformation != null ) originator = contact.ContactInformation.Originator;

                    m_contactsManager.SetContactDialingStatus(
                                            contact.ContactListId,
                                            contact.ContactId,
                                            contact.ActivityId,
                                            contact.DialId,
                                            reason,
                                            notReachedResultFinal.Destination,
                                            originator,
                                            0
                                        );
                    m_engine.UnlockAgent(contact.LockId, true);
                    break;
            }
        }

        /// <summary>
        /// Applies a progress event to a live dial. An unknown dial id is logged as critical and
        /// ignored. The client reporting the event becomes the contact's DialerClient.
        /// </summary>
        public void DialingProgress(string dialId, DialerEngine.DialerClient client, DialingState state, DialDisconnectionReason reason, string relatedAgent)
        {
            Contact contact = null;
            dialingLock.AcquireReaderLock(-1);
            try
            {
                this.dialing.TryGetValue(dialId, out contact);
            }
            catch{}
            finally 
            {
                dialingLock.ReleaseReaderLock();
            }
            if (contact != null)
            {
                contact.DialerClient = client;
                switch (state)
                {
                    case DialingState.Unlocked:
                        // An Unlocked event for a Connected contact, without the Progress reason,
                        // is treated as NoAnswer. Search-mode contacts are left alone. Any other
                        // reason except Congestion terminates the dial at once.
                        if (contact.State == DialingState.Connected && reason != DialDisconnectionReason.Progress)  // Something unexpected is happening
                            DialingTerminated(contact, DialDisconnectionReason.NoAnswer, null);
                        else if (contact.State == DialingState.SearchMode)             // Dialing search mode contacts should not be handled
                            break;                                                      // by the dialer. So we just exit
                        else if (reason != DialDisconnectionReason.Congestion)
                            DialingTerminated(contact, reason, null);
                        else
                        {
                            // Congestions are counted per contact. Reaching
                            // MaxConsecutiveCongestions ends the dial as Busy. Below that,
                            // termination is retried after a delay, which runs the Congestion
                            // redial branch.
                            contact.CongestionCount++;
                            if (contact.CongestionCount >= Settings.MaxConsecutiveCongestions)
                            {
                                DialingTerminated(contact, DialDisconnectionReason.Busy, null); //Considero al cliente como si estuviera Ocupado.
                            }
                            else
                            {
                                Monitoring.Log(string.Format("CongestionDelay! DialId:{0} ya posee {1} congestiones anteriores.",contact.DialId, contact.CongestionCount),"ProgressiveAM", MonitoringLevel.Debug);
                                if (Settings.CongestionDelayDeviation <= 0) AsyncExecutionTimer.Global.Add(null, new object[] { contact, reason }, Settings.CongestionDelay, Timer_DialingTerminated);
                                else
                                {
                                    Random rnd = new Random();
                                    // With a delay of 5000 and a deviation of 2000, the pick falls
                                    // between 3000 and 6999, since the upper bound of Random.Next
                                    // is excluded.
                                    int delay = rnd.Next((Settings.CongestionDelay - Settings.CongestionDelayDeviation), (Settings.CongestionDelay + Settings.CongestionDelayDeviation));
                                    if (delay < 0) delay = 0; //No puede dar negativo, sino tira exception desde la librería.
                                    AsyncExecutionTimer.Global.Add(null, new object[] { contact, reason }, delay, Timer_DialingTerminated);
                                }
                            }
                        }
                        break;
                    case DialingState.Ringing:
                        contact.State = DialingState.Ringing;
                        // Outbound predictive and search-mode dials were not counted when dialed,
                        // so their line is counted on the first Ringing event.
                        if (!IsInbound && ((AdminActivity as OutboundActivity).Mode == DialingMode.Predictive || contact.SearchMode))
                        {
                            LinesInUseIncrement(contact.DialId);
                            SignalUnlockedDialingStarted(contact.LockId);
                        }
                        break;
                    case DialingState.Progressing:
                        contact.State = DialingState.Progressing;
                        break;
                    case DialingState.Connected:
                        contact.State = DialingState.Connected;
                        break;
                    // The state is set to SearchMode before termination.
                    // HandleLinesInUseAfterAgent relies on it later to release this contact's
                    // line.
                    case DialingState.SearchMode:
                        contact.State = DialingState.SearchMode;
                        DialingTerminated(contact, DialDisconnectionReason.DoNotRetry, relatedAgent);
                        break;
                }
            }
            else
            {
                Monitoring.Log(string.Format("Destination state progression chanded for previously terminated dial attempt (DialId = {0})", dialId), "ProgressiveAM", MonitoringLevel.Critical);
            }
        }


        /// <summary>
        /// Works only on dial ids already in previousDialing. An unknown one is logged as critical.
        /// It releases the line still held by a search-mode contact when its Unlocked event
        /// arrives. Setting the state to Unlocked makes any later call for the same dial id do
        /// nothing.
        /// </summary>
        public void HandleLinesInUseAfterAgent(string dialId, DialerEngine.DialerClient client, DialingState state, DialDisconnectionReason reason, string relatedAgent)
        {
            Contact contact = null;
            previousDialingLock.AcquireReaderLock(-1);
            try
            {
                previousDialing.TryGetValue(dialId, out contact);
            }
            catch { }
            finally
            {
                previousDialingLock.ReleaseReaderLock();
            }
            if (contact != null)
            {
                if (state == DialingState.Unlocked && contact.State == DialingState.SearchMode)
                {
                    // The decrement runs under the dialing writer lock, as the other counter
                    // changes in the terminate paths do.
                    dialingLock.AcquireWriterLock(-1);
                    try
                    {
                        LinesInUseDecrement(contact.DialId);
                        try
                        {
                            CheckLinesInUseSign(string.Format("Found agent connected when AM destination, DialId {0}.", contact.DialId));
                        }
                        catch { }
                        contact.State = DialingState.Unlocked;
                    }
                    catch { }
                    finally
                    {
                        dialingLock.ReleaseWriterLock();
                    }
                }
            }
            else
            {
                Monitoring.Log(string.Format("Found an agent counted with a DialId that was expected to be solved: DialId = {0}", dialId), "ProgressiveAM", MonitoringLevel.Critical);
            }
        }

        /// <summary>
        /// Gives way to contact qualification update from the agent application
        /// </summary>
        /// <param name="dialId">Dial ID of the contact to qualify</param>
        /// <param name="qualifiactionId">Qualification Id</param>
        public void ContactQualificationGiven(string dialId, string qualifiactionId, bool argued, int positive, bool exportable)
        {
            Contact contact = null;
            dialingLock.AcquireReaderLock(-1);
            try
            {
                this.dialing.TryGetValue(dialId, out contact);
            }
            catch { }
            finally
            {
                dialingLock.ReleaseReaderLock();
            }

            if (contact == null)
            {
                previousDialingLock.AcquireReaderLock(-1);
                try
                {
                    previousDialing.TryGetValue(dialId, out contact);
                }
                catch { }
                finally
                {
                    previousDialingLock.ReleaseReaderLock();
                }
            }
            if (contact != null)
            {
                contact.Qualification = qualifiactionId;
                m_contactsManager.SetContactQualification(contact.ContactListId, contact.ContactId, qualifiactionId, argued, positive, exportable);
            }
        }

        /// <summary>
        /// Returns false for an unknown dial id, and also for a null one, because the lookup's
        /// exception is swallowed.
        /// </summary>
        public bool Handles(string dialId)
        {
            this.dialingLock.AcquireReaderLock(-1);
            try
            {
                return this.dialing.ContainsKey(dialId);
            }
            catch { }
            finally { this.dialingLock.ReleaseReaderLock(); }
            return false;
        }
        /// <summary>
        /// Same test as Handles, over terminated attempts.
        /// </summary>
        public bool WasHandling(string dialId)
        {
            this.previousDialingLock.AcquireReaderLock(-1);
            try
            {
                return this.previousDialing.ContainsKey(dialId);
            }
            catch { }
            finally { this.previousDialingLock.ReleaseReaderLock(); }
            return false;
        }
        /// <summary>
        /// Passes this activity's datasource index for the list, with its id and media, to the
        /// engine's dial data.
        /// </summary>
        public void AddDialData(string dialId, string contactId, string contactListId, ContactDestinationRole role, ContactDestinationType type)
        {
            m_engine.AddDialData(dialId, contactId, act.GetContactDatasourceIndex(contactListId), contactListId, this.Id, role, type, this.Media);
        }       

        /// <summary>
        /// The activity is updated first, so the contacts manager receives the already-updated
        /// object.
        /// </summary>
        public void Update(ZalriRex.Admin.IActivity act)
        {
            this.act.Update(act);
            m_contactsManager.Update(this.act);
        }

        /// <summary>
        /// Falls back to this activity's own id when the admin lookup throws, for example when
        /// AdminActivity is null.
        /// </summary>
        public string BestCallbackActivity
        {
            get
            {
                try
                {
                    return this.AdminActivity.BestCallbackActivity;
                }
                catch { }
                return this.Id;
            }
        }

        /// <summary>
        /// Requires an inbound activity with a callback activity id that is not blank. A value made
        /// only of spaces counts as absent.
        /// </summary>
        public bool HasCallbackActivityIdForced
        {
            get
            {
                return this.act.IsInbound && !string.IsNullOrEmpty(this.act.CallbackActivityId) && this.act.CallbackActivityId.Trim().Length > 0;
            }
        }

        /// <summary>
        /// Inbound calls have no in-memory contact, so the callback is keyed by internalId. With no
        /// activityChange and a forced callback activity, that activity is both the target and the
        /// previous activity. Otherwise activityChange is the target and this activity the previous
        /// one.
        /// </summary>
        public void ContactCallbackRequested(string dialId, string internalId, bool ignoreMaxDialAttempts, string agentId, string targetAgentId, string targetDestination, DateTime startDate,
               DateTime endDate, int dialingModeOverride, string activityChange, bool increaseDialed, string locationId
                , string voicemail, string voicemailResource, string uui)
        {
            Contact contact = null;
            if (this.act.IsInbound)
            {
                if (string.IsNullOrEmpty(activityChange) && HasCallbackActivityIdForced)
                    m_contactsManager.SuggestCallback(null, internalId, dialId, agentId, targetAgentId, this.act.CallbackActivityId, this.act.CallbackActivityId, targetDestination, startDate, endDate, dialingModeOverride, increaseDialed, voicemail, voicemailResource, uui);
                else m_contactsManager.SuggestCallback(null, internalId, dialId, agentId, targetAgentId, activityChange, this.act.Id, targetDestination, startDate, endDate, dialingModeOverride, increaseDialed, voicemail, voicemailResource, uui);
            }
            else
            {
                dialingLock.AcquireReaderLock(-1);
                try
                {
                    this.dialing.TryGetValue(dialId, out contact);
                }
                catch { }
                finally
                {
                    dialingLock.ReleaseReaderLock();
                }

                if (contact == null)
                {
                    previousDialingLock.AcquireReaderLock(-1);
                    try
                    {
                       this. previousDialing.TryGetValue(dialId, out contact);
                    }
                    catch { }
                    finally
                    {
                        previousDialingLock.ReleaseReaderLock();
                    }
                }
                // An outbound dial id found in neither list is ignored. With MaxDialAttempts 3, a
                // contact that has dialed twice (2 + 1 ≥ 3) is marked MaxAttemptsReached instead
                // of getting a callback. After one dial it gets the callback, with a null previous
                // activity.
                if (contact != null)
                {
                    OutboundActivity act = AdminActivity as OutboundActivity;
                    if (!ignoreMaxDialAttempts && act != null && act.CallbackRule != null && act.CallbackRule.MaxDialAttempts > 0 && contact.ContactInformation.TotalDialed + 1 >= act.CallbackRule.MaxDialAttempts)
                        m_contactsManager.SuggestDoNotRetry(contact.ContactListId, contact.ContactId, dialId, ContactState.MaxAttemptsReached, agentId, increaseDialed);
                    else
                           m_contactsManager.SuggestCallback(contact.ContactListId, contact.ContactId, dialId, agentId, targetAgentId, activityChange, null,
                           targetDestination, startDate, endDate, dialingModeOverride, increaseDialed, voicemail, voicemailResource, uui);
                }
            }
        }

        /// <summary>
        /// Follows the same path as ContactCallbackRequested: a direct suggestion for inbound, and
        /// a lookup plus the max-attempts check for outbound.
        /// </summary>
        public void ContactRetryAtRequested(string dialId, string internalId, bool ignoreMaxDialAttempts,
            ContactState state, string agentId, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Contact contact = null;
            if (this.act.IsInbound)
            {
                m_contactsManager.SuggestRetryAt(null, internalId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
            }
            else
            {
                dialingLock.AcquireReaderLock(-1);
                try
                {
                    this.dialing.TryGetValue(dialId, out contact);
                }
                catch { }
                finally
                {
                    dialingLock.ReleaseReaderLock();
                }

                if (contact == null)
                {
                    previousDialingLock.AcquireReaderLock(-1);
                    try
                    {
                        this.previousDialing.TryGetValue(dialId, out contact);
                    }
                    catch { }
                    finally
                    {
                        previousDialingLock.ReleaseReaderLock();
                    }
                }
                if (contact != null)
                {
                    OutboundActivity act = AdminActivity as OutboundActivity;
                    if (!ignoreMaxDialAttempts && act != null && act.CallbackRule != null && act.CallbackRule.MaxDialAttempts > 0 && contact.ContactInformation.TotalDialed + 1 >= act.CallbackRule.MaxDialAttempts)
                        m_contactsManager.SuggestDoNotRetry(contact.ContactListId, contact.ContactId, dialId, ContactState.MaxAttemptsReached, agentId, increaseDialed);
                    else
                        m_contactsManager.SuggestRetryAt(contact.ContactListId, contact.ContactId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
                }
            }
        }

        /// <summary>
        /// Identical to ContactRetryAtRequested, except the suggestion is retry-not-before.
        /// </summary>
        public void ContactRetryNotBeforeRequested(string dialId, string internalId, bool ignoreMaxDialAttempts,
            ContactState state, string agentId, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Contact contact = null;
            if (this.act.IsInbound)
            {
                m_contactsManager.SuggestRetryNotBefore(null, internalId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
            }
            else
            {
                dialingLock.AcquireReaderLock(-1);
                try
                {
                    this.dialing.TryGetValue(dialId, out contact);
                }
                catch { }
                finally
                {
                    dialingLock.ReleaseReaderLock();
                }

                if (contact == null)
                {
                    previousDialingLock.AcquireReaderLock(-1);
                    try
                    {
                        this.previousDialing.TryGetValue(dialId, out contact);
                    }
                    catch { }
                    finally
                    {
                        previousDialingLock.ReleaseReaderLock();
                    }
                }
                if (contact != null)
                {
                    OutboundActivity act = AdminActivity as OutboundActivity;
                    if (!ignoreMaxDialAttempts && act != null && act.CallbackRule != null && act.CallbackRule.MaxDialAttempts > 0 && contact.ContactInformation.TotalDialed + 1 >= act.CallbackRule.MaxDialAttempts)
                        m_contactsManager.SuggestDoNotRetry(contact.ContactListId, contact.ContactId, dialId, ContactState.MaxAttemptsReached, agentId, increaseDialed);
                    else
                        m_contactsManager.SuggestRetryNotBefore(contact.ContactListId, contact.ContactId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
                }
            }
        }

        /// <summary>
        /// No max-attempts check applies here. The requested state is stored as given, for either
        /// inbound or a found outbound contact.
        /// </summary>
        public void ContactDoNotRetryRequested(string dialId, string internalId, ContactState state, string agentId, bool increaseDialed)
        {
            Contact contact = null;
            if (this.act.IsInbound)
            {
                m_contactsManager.SuggestDoNotRetry(null, internalId, dialId, state, agentId, increaseDialed);
            }
            else
            {
                dialingLock.AcquireReaderLock(-1);
                try
                {
                    this.dialing.TryGetValue(dialId, out contact);
                }
                catch { }
                finally
                {
                    dialingLock.ReleaseReaderLock();
                }

                if (contact == null)
                {
                    previousDialingLock.AcquireReaderLock(-1);
                    try
                    {
                        this.previousDialing.TryGetValue(dialId, out contact);
                    }
                    catch { }
                    finally
                    {
                        previousDialingLock.ReleaseReaderLock();
                    }
                }
                if (contact != null)
                {
                    m_contactsManager.SuggestDoNotRetry(contact.ContactListId, contact.ContactId, dialId, state, agentId, increaseDialed);
                }
            }
        }

        /// <summary>
        /// When the attempt limit is reached, handler is recorded as the agent, and increaseDialed
        /// is passed as false.
        /// </summary>
        public void ContactActivityChangeRequested(string dialId, string internalId, bool ignoreMaxDialAttempts,
            string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            Contact contact = null;
            if (this.act.IsInbound)
            {
                m_contactsManager.ActivityChange(null, internalId, dialId, newActivityId, state, handlerActivity, handler);
            }
            else
            {
                dialingLock.AcquireReaderLock(-1);
                try
                {
                    this.dialing.TryGetValue(dialId, out contact);
                }
                catch { }
                finally
                {
                    dialingLock.ReleaseReaderLock();
                }

                if (contact == null)
                {
                    previousDialingLock.AcquireReaderLock(-1);
                    try
                    {
                        this.previousDialing.TryGetValue(dialId, out contact);
                    }
                    catch { }
                    finally
                    {
                        previousDialingLock.ReleaseReaderLock();
                    }
                }
                if (contact != null)
                {
                    OutboundActivity act = AdminActivity as OutboundActivity;
                    if (!ignoreMaxDialAttempts && act != null && act.CallbackRule != null && act.CallbackRule.MaxDialAttempts > 0 && contact.ContactInformation.TotalDialed + 1 >= act.CallbackRule.MaxDialAttempts)
                        m_contactsManager.SuggestDoNotRetry(contact.ContactListId, contact.ContactId, dialId, ContactState.MaxAttemptsReached, handler, false);
                    else
                        m_contactsManager.ActivityChange(contact.ContactListId, contact.ContactId, dialId, newActivityId, state, handlerActivity, handler);
                }
            }
        }

        /// <summary>
        /// Forwards to the contacts manager, adding the UUI that the engine holds for this dial id.
        /// </summary>
        public void SuggestCallback(string contactListId, string internalId, string dialId, string agentId, string targetAgentId, string targetActivityId, string previousActivityId, string targetDestination,
            DateTime startDate, DateTime endDate, int dialingModeOverride, string activityChange, bool increaseDialed, string voicemail, string voicemailResource)
        {
            Monitoring.Log (string.Format("Callback por unitary prepare para contactId {0} con targetAgentId {1}, dialId {2}", internalId, targetAgentId, dialId), "MCSEngine");
            m_contactsManager.SuggestCallback(contactListId, internalId, dialId, agentId, targetAgentId, targetActivityId, previousActivityId, targetDestination, startDate, endDate, dialingModeOverride, increaseDialed, voicemail, voicemailResource, m_engine.GetUUI(dialId));
        }

        public void SuggestRetryAt(string contactListId, string internalId, string dialId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Callback por unitary prepare para contactId {0} con dialId {1}", internalId, dialId), "MCSEngine");
            m_contactsManager.SuggestRetryAt(contactListId, internalId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
        }

        public void SuggestRetryNotBefore(string contactListId, string internalId, string dialId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Callback por unitary prepare para contactId {0} con dialId {1}", internalId, dialId), "MCSEngine");
            m_contactsManager.SuggestRetryNotBefore(contactListId, internalId, dialId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
        }

        /// <summary>
        /// DialingTerminated calls this for the DoNotRetry and NotToCall outcomes.
        /// </summary>
        public void SuggestDoNotRetry(string contactListId, string internalId, string dialId, ContactState state, string agentId, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Callback por unitary prepare para contactId {0} con dialId {1}", internalId, dialId), "MCSEngine");
            m_contactsManager.SuggestDoNotRetry(contactListId, internalId, dialId, state, agentId, increaseDialed);
        }

        public void UnlockContact(string contactListId, string internalId)
        {
            m_contactsManager.UnlockContact(contactListId, internalId);
        }

        /// <summary>
        /// Usually called by the dial paths right after the Add, while the writer lock is still
        /// held. It looks in previousDialing when the id is not live, and does nothing for an
        /// unknown one.
        /// </summary>
        public void SetDialingStarted(string dialId)
        {
            Contact contact = null;
            dialingLock.AcquireReaderLock(-1);
            try
            {
                this.dialing.TryGetValue(dialId, out contact);
            }
            catch { }
            finally
            {
                dialingLock.ReleaseReaderLock();
            }

            if (contact == null)
            {
                previousDialingLock.AcquireReaderLock(-1);
                try
                {
                    this.previousDialing.TryGetValue(dialId, out contact);
                }
                catch { }
                finally
                {
                    previousDialingLock.ReleaseReaderLock();
                }
            }
            if (contact != null)
            {
                m_contactsManager.SetDialingStarted(contact.ContactListId, contact.ContactId);
            }
        }

        public void SetContactTerminated(string dialId, string agentId)
        {
            // The dispatcher's data for a contact item is an object array whose first element is a
            // tag. With at least two elements, a recognised tag sends the remaining elements to
            // the matching engine handler, and any other tag is ignored.
            object[] obj = m_engine.m_MainDispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, "Data") as object[];
            if (obj != null && obj.Count() > 1)
            {
                string evType = obj[0] as string;
                switch (evType)
                {
                    case "CR_BL":
                        m_engine.OnContactBlackListRequested(DispatcherItemTypes.Contact, dialId, evType, obj.Skip(1).ToArray());
                        break;
                    case "CR_NR":
                        m_engine.OnContactDoNotRetryRequested(DispatcherItemTypes.Contact, dialId, evType, obj.Skip(1).ToArray());
                        break;
                    case "CR_RA":
                        m_engine.OnContactRetryAtRequested(DispatcherItemTypes.Contact, dialId, evType, obj.Skip(1).ToArray());
                        break;
                    case "CR_RNB":
                        m_engine.OnContactRetryNotBeforeRequested(DispatcherItemTypes.Contact, dialId, evType, obj.Skip(1).ToArray());
                        break;
                    case "CR_CB":
                        m_engine.OnContactCallbackRequested(DispatcherItemTypes.Contact, dialId, evType, obj.Skip(1).ToArray());
                        break;
                }
            }
            Contact contact = null;
            dialingLock.AcquireReaderLock(-1);
            try
            {
                this.dialing.TryGetValue(dialId, out contact);
            }
            catch { }
            finally
            {
                dialingLock.ReleaseReaderLock();
            }

            if (contact == null)
            {
                previousDialingLock.AcquireReaderLock(-1);
                try
                {
                    this.previousDialing.TryGetValue(dialId, out contact);
                }
                catch { }
                finally
                {
                    previousDialingLock.ReleaseReaderLock();
                }
            }
            // Whether or not a tagged request was found, a known contact is then marked terminated
            // by the agent through the contacts manager.
            if (contact != null)
            {
                m_contactsManager.SetContactTerminated(contact.ContactListId, contact.ContactId, agentId);
            }
        }

        /// <summary>
        /// Disposes only the wrapped activity, and ignores any error from it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.act.Dispose();
            }
            catch { }
        }
    }
}
