/*
 * Queues manual dial requests, dials them in batches and keeps a per-location count of lines held
 * by non-preview dials. RequestDial builds a contact record, runs it through the global workflow
 * when no contact list is given, and enqueues a ManualRequest. Distribute later dequeues the
 * requests present when it starts; for non-preview ones it raises the location count and registers
 * the dial in mRequests, then it calls the client's Dial. DialingProgress then either extends a
 * dial's entry in mRequests or, on disconnection, removes it and lowers the count through
 * DecrementCounter, which is also the callback given to mRequests. The queue and the counter are
 * each guarded by their own lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalriRex.DialingStats;
using ZalriRex.ContactsProvider;
using ZalriRex.Tools.Collections;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dialer
{
    public class ManualEngine
    {
        #region Class members

        /// <summary>
        /// The owning engine, used in this class only for the global workflow setting and for
        /// running a contact through that workflow.
        /// </summary>
        DialerEngine Provider = null;

        IMonitoring mMonitoring = null;

        public IMonitoring Monitoring
        {
            get
            {
                // When none was assigned, a NullMonitoring with normal, error and dialing levels
                // is created on first read, so the logging calls in this class need no null check.
                if (mMonitoring == null)
                {
                    mMonitoring = new NullMonitoring();
                    mMonitoring.LogLevel = MonitoringLevel.Normal | MonitoringLevel.Error | MonitoringLevel.Dialing;
                }

                return mMonitoring;
            }
            set { mMonitoring = value; }
        }

        /// <summary>
        /// Maps a location id to the number of non-preview dials counted against it. Distribute
        /// adds and raises entries and DecrementCounter lowers them, but nothing here removes one,
        /// so a location can remain listed with a count of 0.
        /// </summary>
        SortedList<string, int> mLineCounter = new SortedList<string, int>();

        #endregion

        #region ManualEngine

        public ManualEngine(DialerEngine engine)
        {
            Provider = engine;
        }

        #endregion

        #region Counters

        /// <summary>
        /// A null location, or one never dialed, yields 0 because TryGetValue leaves the out value
        /// at its default when the key is missing.
        /// </summary>
        public int LinesInUse(string location)
        {
            int c = 0;
            if (location != null) mLineCounter.TryGetValue(location, out c);
            return c;
        }

        #endregion

        #region DialingProvider methods

        #region RequestDial

        /// <summary>
        /// Only the destination, handler, description, customer, location, originator and carrier
        /// can be changed by the workflow; the queue id, activity id, contact list id and preview
        /// flag are enqueued exactly as passed in. The caller's dialId is kept as the request's id.
        /// </summary>
        public void RequestDial(string dialId, DialerEngine.DialerClient client, string destination, MediaType media, string targetQueueId, string targetWorkerId, string description, string activityId, string customerId, string contactListId, string location, bool preview, string originator)
        {
            ContactInformation ci = new ContactInformation();
            ci.ContactId = dialId;
            ci.AddDestination(new ContactDestination { Destination = destination, Media = media });
            ci.TargetHandler = targetWorkerId;
            ci.Description = description;
            ci.CustomerId = customerId;
            ci.LocationId = location;
            ci.Originator = originator;

            // The global workflow applies only to requests without a contact list, and any
            // exception it throws is swallowed. In that case ci stays as built above, so the
            // request is still queued unchanged.
            if (string.IsNullOrEmpty(contactListId))
            { // pass through global workflow
                try
                {
                    if (!string.IsNullOrEmpty(Provider.Admin.GlobalWorkflow))
                    {
                        ci = Provider.WorkflowContactInformation(ci, Provider.Admin.GlobalWorkflow);
                    }
                }
                catch { }
            }

            // A null result means the workflow rejected the request, which is logged and not
            // queued.
            if (ci == null)
            {
                Monitoring.Log(String.Format("RequestDial({0}): workflow dropped the manual request", dialId), "Diagnostics");
                return;
            }

            lock (mManualQueue)
            {
                // Only the first destination of the possibly rewritten contact is used.
                mManualQueue.Enqueue(new ManualRequest(dialId, client, ci.GetDestination(0).Destination, ci.GetDestination(0).Media, targetQueueId, ci.TargetHandler, ci.Description, activityId, ci.CustomerId, contactListId, ci.LocationId, preview, ci.Originator, ci.CarrierId));
            }
        }

        /// <summary>
        /// Follows the same flow as the overload above, but without a caller-supplied id, so the
        /// ManualRequest constructor assigns a new GUID. The destination is placed with
        /// SetDestination at index 0, and no originator is set before the workflow runs.
        /// </summary>
        public void RequestDial(DialerEngine.DialerClient client, string destination, MediaType media, string targetQueueId, string targetWorkerId, string description, string activityId, string customerId, string contactListId, string location, bool preview)
        {
            ContactInformation ci = new ContactInformation();
            ci.SetDestination(0, new ContactDestination { Destination = destination, Media = media });
            ci.TargetHandler = targetWorkerId;
            ci.Description = description;
            ci.CustomerId = customerId;
            ci.LocationId = location;

            if (string.IsNullOrEmpty(contactListId))
            { // pass through global workflow
                try
                {
                    if (!string.IsNullOrEmpty(Provider.Admin.GlobalWorkflow))
                    {
                        ci = Provider.WorkflowContactInformation(ci, Provider.Admin.GlobalWorkflow);
                    }
                }
                catch { }
            }

            if (ci == null)
            {
                Monitoring.Log(String.Format("RequestDial(nodialId): workflow dropped the manual request"), "Diagnostics");
                return;
            }

            lock (mManualQueue)
            {
                mManualQueue.Enqueue(new ManualRequest(client, ci.GetDestination(0).Destination, ci.GetDestination(0).Media, targetQueueId, ci.TargetHandler, ci.Description, activityId, ci.CustomerId, contactListId, ci.LocationId, preview, ci.Originator, ci.CarrierId));
            }
        }

        #endregion

        #region DialingProgress

        private object _oObjectCheck = new object();

        /// <summary>
        /// Calls are serialized by _oObjectCheck, so a removal and an extension for the same dial
        /// cannot interleave.
        /// </summary>
        public void DialingProgress(string dialId, DialerEngine.DialerClient client, DialingState state, DialDisconnectionReason reason, string relatedAgent)
        {
            try
            {
                lock (_oObjectCheck)
                {
                    if (state == DialingState.Disconnected)
                    {
                        object o = null;
                        try
                        {
                            // Remove returns the ManualRequest that Distribute registered under
                            // this id. If Remove throws, the exception is ignored and o stays
                            // null, so the count is left unchanged.
                            o = mRequests.Remove(dialId);
                        }
                        catch { }
                        if (o != null)
                            DecrementCounter(o);
                    }
                    else
                    { // after 2 hours it will be safe to assume that the dial was lost
                        // Any progress other than disconnection re-arms the dial's entry with
                        // 7200000 ms (two hours), far longer than the 60000 ms given when
                        // Distribute registered it.
                        mRequests.Set(dialId, 7200000);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString());
            }
        }

        #endregion

        #region AsyncExecutionTimer Requests

        AsyncExecutionTimer mRequests = new AsyncExecutionTimer();

        #endregion

        #region Request Queue

        Queue<ManualRequest> mManualQueue = new Queue<ManualRequest>();

        #endregion

        #region ContactQualificationGiven

        public void ContactQualificationGiven(string dialId, string qualificationId)
        {
        }

        #endregion

        #region ContactCallbackRequested

        public void ContactCallbackRequested(string dialId, string agentId, string targetAgentId, string targetDestination,
            DateTime startDate, DateTime endDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
        }

        #endregion

        #region ContactRetryAtRequested

        public void ContactRetryAtRequested(string dialId, ContactState state, string agentId, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
        }

        #endregion

        #region ContactRetryNotBeforeRequested

        public void ContactRetryNotBeforeRequested(string dialId, ContactState state, string agentId, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
        }

        #endregion

        #region ContactDoNotRetryRequested

        public void ContactDoNotRetryRequested(string dialId, ContactState state, string agentId, bool increaseDialed)
        {
        }

        #endregion

        #region ContactActivityChangeRequested

        public void ContactActivityChangeRequested(string dialId, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
        }

        #endregion

        #endregion

        #region DecerementCounter

        /// <summary>
        /// Takes object so it can serve as the mRequests callback, and ignores anything that is not
        /// a ManualRequest. For a known location a count of 3 becomes 2; a null or never-counted
        /// location is left alone rather than added with a negative value.
        /// </summary>
        public void DecrementCounter(Object state)
        {
            try
            {
                ManualRequest mr = state as ManualRequest;
                if (mr == null) return;

                lock (mLineCounter)
                {
                    int c = 0;
                    if (mr.Location != null && mLineCounter.TryGetValue(mr.Location, out c))
                    {
                        c--;
                        Monitoring.Log(String.Format("Location use counter updated: {0} on {1}", c, mr.Location), "Manual", MonitoringLevel.Debug);
                        mLineCounter[mr.Location] = c;
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "Diagnostics", MonitoringLevel.Debug);
            }
        }

        #endregion

        #region Distribute

        /// <summary>
        /// Only the requests present when the count is read are handled, so requests enqueued
        /// during the loop wait for the next call. The lock is taken per dequeue rather than for
        /// the whole loop, so RequestDial callers are not blocked while Dial runs. The return value
        /// is that snapshot count, which also includes requests skipped below.
        /// </summary>
        public int Distribute(StringBuilder sb)
        {
            int qcount = 0;

            lock(mManualQueue)
            {
                qcount = mManualQueue.Count;
            }

            for (int i = 0; i < qcount; i++)
            {
                ManualRequest mr;
                lock (mManualQueue)
                {
                    mr = mManualQueue.Dequeue();
                }

                if (mr != null)
                {
                    Monitoring.Log(mr, "Manual");
                    // Preview requests are dialed without a timer entry and without touching the
                    // location count.
                    if (!mr.Preview)
                    {
                        try
                        {
                            // The dial is registered before it is counted. If Add throws (the log
                            // assumes an existing timer with this DialId), the request is dropped
                            // without being counted or dialed. The 60000 ms span and the
                            // DecrementCounter callback share the release path that
                            // DialingProgress uses on disconnection.
                            mRequests.Add(mr.DialId, mr, 60000, DecrementCounter);
                        }
                        catch
                        {
                            Monitoring.Log(String.Format("Dialing timer ({0}) already exists in Manual Engine! Skipping to next...", mr.DialId), "Manual", MonitoringLevel.Debug);
                            continue;
                        }

                        lock (mLineCounter)
                        {
                            int c = 0;
                            // A location already in the list has its count raised and a new one is
                            // added with 1. A null location is not counted at all, so the log then
                            // shows 0.
                            if (mr.Location != null && mLineCounter.TryGetValue(mr.Location, out c))
                            {
                                c++;
                                mLineCounter[mr.Location] = c;
                            }
                            else if (mr.Location != null)
                            {
                                c++;
                                mLineCounter.Add(mr.Location, c);
                            }
                            Monitoring.Log(String.Format("Location use counter updated: {0} on {1}", c, mr.Location), "Manual", MonitoringLevel.Debug);
                        }
                    }

                    // Dial is called outside any try, so an exception from the client leaves the
                    // method with the remaining snapshot requests still queued and this request's
                    // count already raised.
                    mr.Dial();
                }
            }

            return qcount;
        }

        #endregion

        #region ManualRequest

        /// <summary>
        /// Carries one manual dial from RequestDial to Distribute and holds every value its Dial
        /// call needs. All fields are set once in a constructor and only read afterwards.
        /// </summary>
        public class ManualRequest
        {
            #region Members

            private DialerEngine.DialerClient mClient;
            private string mDestination;
            private MediaType mMedia;
            private string mTargetQueueId;
            private string mTargetWorkerId;
            private string mDescription;
            private string mDialId;
            private string mActivityId;
            private string mCustomerId;
            private string mContactListId;
            private string mLocation;
            private bool mPreview;
            private string mOriginator;
            private string mCarrierId;

            #endregion

            public ManualRequest(DialerEngine.DialerClient client, string destination, MediaType media, string targetQueueId, string targetWorkerId, string description, string activityId, string customerId, string contactListId, string location, bool preview, string originator, string carrierId)
            {
                // A fresh GUID formatted as 32 hex digits without hyphens serves as the id for
                // both the timer entry and the dial.
                mDialId = Guid.NewGuid().ToString("N");
                mClient = client;
                mDestination = destination;
                mMedia = media;
                mTargetQueueId = targetQueueId;
                mTargetWorkerId = targetWorkerId;
                mDescription = description;
                mActivityId = activityId;
                mCustomerId = customerId;
                mContactListId = contactListId;
                mLocation = location;
                mPreview = preview;
                mOriginator = originator;
                mCarrierId = carrierId;
            }

            public ManualRequest(string dialId, DialerEngine.DialerClient client, string destination, MediaType media, string targetQueueId, string targetWorkerId, string description, string activityId, string customerId, string contactListId, string location, bool preview, string originator, string carrierId)
            {
                mDialId = dialId;
                mClient = client;
                mDestination = destination;
                mMedia = media;
                mTargetQueueId = targetQueueId;
                mTargetWorkerId = targetWorkerId;
                mDescription = description;
                mActivityId = activityId;
                mCustomerId = customerId;
                mContactListId = contactListId;
                mLocation = location;
                mPreview = preview;
                mOriginator = originator;
                mCarrierId = carrierId;
            }

            public string DialId { get { return mDialId; } }

            public MediaType Media
            {
                get { return mMedia; }
            }

            public string Location
            {
                get { return mLocation; }
            }

            public bool Preview
            {
                get { return mPreview; }
            }

            /// <summary>
            /// Forwards the stored values to the client together with fixed values for the
            /// remaining parameters; the contact list id and location are passed through unchanged,
            /// even when null.
            /// </summary>
            public void Dial()
            {
                mClient.Dial(mDialId, mCustomerId, mContactListId, null, 
                    mActivityId, mDestination, mMedia, mTargetQueueId, mTargetWorkerId, 
                    mDescription, false, 0, null, 0, null, mOriginator, mCarrierId, 
                    mLocation, false, null, null, null, 1f);
            }

            /// <summary>
            /// Lists activity, contact list, destination, dial id, location and preview,
            /// comma-separated in that order; a null value leaves an empty slot between commas.
            /// </summary>
            public override string ToString()
            {
                return String.Format("{0}, {1}, {2}, {3}, {4}, {5}", mActivityId, mContactListId, mDestination, mDialId, mLocation, mPreview);
            }
        }

        #endregion
    }
}
