/*
 * Turns dispatcher callbacks into typed event objects and passes each one to the matching
 * EventShipping method. Most handlers follow one shape: filter on the source type, read values
 * from the parameters object or from DispatcherClient item data, fill in times, ids and payload,
 * then ship. Most also wrap this in a try/catch that routes failures to DebugLog. The handlers
 * share the DispatcherClient and EventShipping given to the constructor, and DispatcherClient also
 * keeps a per-contact placementCount that the queue events read and rewrite to compute Adjustment.
 * Monitoring is created on first use, and DebugActive decides how much DebugLog writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlTypes;

using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;
using ZalriRex.Data;
using ZalriRex.ApplicationServer;

namespace ZalriRex.Data
{
    /// <summary>
    /// Keeps no per-event state of its own. The only counters it uses, placementCount and
    /// queueMirror, are stored as contact item data in DispatcherClient, so they persist between
    /// callbacks and are seen by anything else that reads that item data.
    /// </summary>
    public class EventsDispatcher
    {
        /// <summary>
        /// The monitor is resolved lazily. An IMonitoring stored in the AppDomain under
        /// "Monitoring" is used when present. Otherwise a TraceSourceMonitoring is created by
        /// reflection and set to log variable, warning, information and exception levels.
        /// </summary>
        public IMonitoring Monitoring
        {
            get
            {
                // The AppDomain lookup runs only while no monitor is cached, so a monitor found
                // earlier or set through the setter is reused on every later read.
                if (monitoring == null)
                {
                    monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
                }

                if (monitoring == null)
                {
                    // Type.GetType is given a name with no assembly part, so it resolves only
                    // against the calling assembly and mscorlib. The instance is cached in the
                    // field, so the log level below is set once and is not reapplied on later
                    // reads.
                    monitoring = Activator.CreateInstance(Type.GetType("ZalriRex.ApplicationServer.Diagnostics.TraceSourceMonitoring")) as IMonitoring;
                    monitoring.LogLevel = MonitoringLevel.Variable | MonitoringLevel.Warning | MonitoringLevel.Information | MonitoringLevel.Exception;
                }

                return monitoring;
            }
            // Setting a monitor replaces the cached one. Setting null makes the next read repeat
            // the AppDomain lookup and, failing that, create the fallback again.
            set { monitoring = value; }
        }
        private IMonitoring monitoring;

        /// <summary>
        /// Used by the agent, contact and queue handlers to fetch item data such as team ids, user
        /// roles, extension and placementCount, and to write placementCount and queueMirror back.
        /// </summary>
        public DispatcherClient DispatcherClient { get { return dispatcherClient; } set { dispatcherClient = value; } }
        private DispatcherClient dispatcherClient;

        /// <summary>
        /// Every handler that ships anything calls into this object. The handlers read the field
        /// directly, so replacing it through the property affects all later callbacks.
        /// </summary>
        public EventShipping EventShipping { get { return eventShipping; } set { eventShipping = value; } }
        private EventShipping eventShipping;

        public bool DebugActive { get { return debugActive; } set { debugActive = value; } }
        /// <summary>
        /// Starts true, so by default every DebugLog call is written, including the Variable-level
        /// trace at the top of most handlers.
        /// </summary>
        private bool debugActive = true;

        /// <summary>
        /// Stores both dependencies as given, without checks. A null one shows up only when a
        /// handler first uses it: inside that handler's own catch, or, for handlers without a try
        /// block, as an exception to the caller.
        /// </summary>
        public EventsDispatcher(DispatcherClient dispatcherClient, EventShipping eventShipping)
        {
            this.dispatcherClient = dispatcherClient;
            this.eventShipping = eventShipping;
        }

        /// <summary>
        /// With DebugActive on, each message goes to the monitor under the source name
        /// EventsDispatcher at its own level. With it off, only Error and Exception messages are
        /// written, under GenericEvents, so Variable traces and Warning messages are dropped.
        /// Example: the Warning in OnAgentTeamsChanged appears only while DebugActive is true.
        /// </summary>
        private void DebugLog(string msg, MonitoringLevel lvl)
        {
            if (DebugActive)
                Monitoring.Log(msg, "EventsDispatcher", lvl);
            else
            {
                if (lvl == MonitoringLevel.Error || lvl == MonitoringLevel.Exception)
                    Monitoring.Log(msg, "GenericEvents", lvl);
            }
        }

        /// <summary>
        /// Copies the network statistics into an AgentSoftphoneNetworkInfo event for the source
        /// agent and ships it. There is no try block here, so a failure while reading eventInfo or
        /// while shipping reaches the caller instead of DebugLog.
        /// </summary>
        public void OnAgentSoftphoneNetworkInfo(DispatcherEventInfo eventInfo, string contactId, string phoneSessionId, int qualityLevel, int avgInputBitRate,
            int avgOutputBitRate, int avgJitter, int maxJitter, int avgLoss, int maxLoss, bool intermediate)
        {
            AgentSoftphoneNetworkInfo soft = new AgentSoftphoneNetworkInfo();
            soft.EventId = 0;

            soft.UTCDateTime = eventInfo.EventUtcTime;
            // EventUtcOffset is read as minutes: 120 gives a +2:00 offset and -300 gives -5:00.
            // Every handler that timestamps from eventInfo uses the same conversion.
            soft.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
            soft.SiteId = "";
            soft.ServerId = "";
            soft.AgentId = eventInfo.SourceId;

            soft.ContactId = contactId;
            soft.SoftphoneSessionId = phoneSessionId;
            soft.SoftphoneQualityLevel = qualityLevel;
            soft.SoftphoneAvgInputBitRate = avgInputBitRate;
            soft.SoftphoneAvgOutputBitRate = avgOutputBitRate;
            soft.SoftphoneAvgJitter = avgJitter;
            soft.SoftphoneMaxJitter = maxJitter;
            soft.SoftphoneAvgLoss = avgLoss;
            soft.SoftphoneMaxLoss = maxLoss;
            soft.SoftphoneIntermediate = intermediate;

            eventShipping.AgentSoftphoneNetworkInfo(soft);
        }

        /// <summary>
        /// Splits one availability report into up to two events. The media of all available entries
        /// are OR-ed into an AgentReady, and the media of all unavailable entries into an
        /// AgentNotReady. Example: entries for media A and B (available) and C (unavailable) ship
        /// AgentReady with A|B, then AgentNotReady with C. A side whose combined flags stay None
        /// ships nothing, so an empty list ships no event. There is no try block, so failures
        /// propagate to the caller.
        /// </summary>
        public void OnAgentAvailable(DispatcherEventInfo eventInfo, IEnumerable<AgentMediaAvailability> availabilities)
        {
            var media = MediaType.None;

            // The query runs again for the second pass, so availabilities is enumerated twice. A
            // null sequence throws here, before anything is shipped.
            foreach (var item in from a in availabilities where a.Available select a)
                media |= item.MediaType;

            if (media != MediaType.None)
            {
                // Team data is read only when a ready event will actually be shipped. The as casts
                // turn a missing value, or one of another type, into null instead of throwing.
                string team = DispatcherClient.GetItemData(DispatcherItemTypes.Agent, eventInfo.SourceId, "team-id") as string;
                string[] teams = DispatcherClient.GetItemData(DispatcherItemTypes.Agent, eventInfo.SourceId, "team-ids") as string[];

                DateTime now = DateTime.Now;
                AgentReady ready = new AgentReady();
                ready.EventId = 0;
                ready.UTCDateTime = eventInfo.EventUtcTime;
                ready.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                ready.SiteId = "";
                ready.ServerId = "";
                ready.AgentId = eventInfo.SourceId;
                ready.Media = media;
                // A team-ids array takes precedence over the single team-id: {"t1","t2"} gives
                // "t1,t2". With only team-id set, that value is used. With neither set, TeamId is
                // empty.
                if (teams == null && team == null)
                    ready.TeamId = "";
                else if (teams == null)
                    ready.TeamId = team;
                else
                    ready.TeamId = String.Join(",", teams);

                eventShipping.AgentReady(ready);
            }

            // Reset before the second pass so that ready media do not carry over into the
            // not-ready flags.
            media = MediaType.None;

            foreach (var item in from a in availabilities where !a.Available select a)
                media |= item.MediaType;

            // Unlike AgentReady, the not-ready event gets no team lookup and carries no TeamId.
            if (media != MediaType.None)
            {
                DateTime now = DateTime.Now;
                AgentNotReady notready = new AgentNotReady();
                notready.EventId = 0;
                notready.UTCDateTime = eventInfo.EventUtcTime;
                notready.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                notready.SiteId = "";
                notready.ServerId = "";
                notready.AgentId = eventInfo.SourceId;
                notready.Media = media;

                eventShipping.AgentNotReady(notready);
            }
        }

        /// <summary>
        /// Ships an AgentSetPauseCodeId only when the changed item is an agent; other item types
        /// are traced and ignored. The time comes from the local clock at handling time, because
        /// this callback carries no DispatcherEventInfo. A non-string dataValue gives a null
        /// PauseReasonId.
        /// </summary>
        public void OnSetPauseCodeId(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                DebugLog(String.Format("OnSetPauseCodeId: {0}; {1}; {2}", sourceItem.ToString(), sourceId, dataKey), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Agent)
                {
                    DateTime now = DateTime.Now;

                    AgentSetPauseCodeId newEvent = new AgentSetPauseCodeId();
                    newEvent.EventId = 0;
                    // UTC time and offset are both derived from the same now value, so they
                    // describe one instant even across a daylight-saving change.
                    newEvent.UTCDateTime = now.ToUniversalTime();
                    // TimeZone.CurrentTimeZone gives the offset of this server's local zone at
                    // that instant, not the offset of the dispatcher that raised the change.
                    newEvent.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    newEvent.SiteId = "";
                    newEvent.ServerId = "";
                    newEvent.AgentId = sourceId;
                    newEvent.PauseReasonId = dataValue as string;
                    eventShipping.AgentSetPauseCodeId(newEvent);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnSetPauseCodeId", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Same shape as OnSetPauseCodeId, filling ReasonId of an AgentSetWaitingCodeId from a
        /// string dataValue. Any other type gives null, and non-agent items are only traced.
        /// </summary>
        public void OnSetWaitingCodeId(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                DebugLog(String.Format("OnSetWaitingCodeId: {0}; {1}; {2}", sourceItem.ToString(), sourceId, dataKey), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Agent)
                {
                    DateTime now = DateTime.Now;

                    AgentSetWaitingCodeId newEvent = new AgentSetWaitingCodeId();
                    newEvent.EventId = 0;
                    newEvent.UTCDateTime = now.ToUniversalTime();
                    newEvent.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    newEvent.SiteId = "";
                    newEvent.ServerId = "";
                    newEvent.AgentId = sourceId;
                    newEvent.ReasonId = dataValue as string;
                    eventShipping.AgentSetWaitingCodeId(newEvent);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnSetWaitingCodeId", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Maps an agent's session state to a login or a logout. Only the exact string AUTHORIZED
        /// gives an AgentLogin; any other value, including null or a non-string, gives an
        /// AgentLogout. Non-agent sources produce only the trace line. A null parameters fails in
        /// the trace's ToString call, so nothing is shipped and the exception is logged.
        /// </summary>
        public void OnSessionState(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnSessionState: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    string state = parameters as string;
                    // String equality here is ordinal and case-sensitive, so a lower-case
                    // authorized is handled as a logout.
                    if (state == "AUTHORIZED")
                    {
                        DebugLog("SessionState ... Detected AUTHORIZED", MonitoringLevel.Variable);

                        // Each of the three lookups has its own catch, so one missing value does
                        // not block the login. Roles default to AllRoles: if the stored item is
                        // null or not a boxed UserRoles, the unboxing cast throws and the default
                        // is kept.
                        UserRoles roles = UserRoles.AllRoles;
                        try
                        {
                            roles = (UserRoles)DispatcherClient.GetItemData(DispatcherItemTypes.Agent, eventInfo.SourceId, "user-roles");
                        }
                        catch (Exception) { }

                        string extension = "";
                        try
                        {
                            // A (string) cast of a null result does not throw, so a missing
                            // extension becomes null rather than the empty default. Only a value
                            // of another type throws and keeps the empty string. The ipaddress
                            // lookup below behaves the same way.
                            extension = (string)DispatcherClient.GetItemData(DispatcherItemTypes.Agent, eventInfo.SourceId, "extension");
                        }
                        catch (Exception) { }

                        string ipAddress = "";
                        try
                        {
                            ipAddress = (string)DispatcherClient.GetItemData(DispatcherItemTypes.Agent, eventInfo.SourceId, "ipaddress");
                        }
                        catch (Exception) { }

                        DateTime now = DateTime.Now;

                        AgentLogin login = new AgentLogin();
                        login.AgentId = eventInfo.SourceId;
                        login.EventId = 0;
                        login.SiteId = "";
                        login.ServerId = "";
                        // Login and logout here are stamped with the dispatcher's event time,
                        // while OnItemAdded and OnItemRemoved stamp theirs from the local clock.
                        login.UTCDateTime = eventInfo.EventUtcTime;
                        login.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                        login.UserRoles = roles;
                        login.Extension = extension;
                        login.IpAddress = ipAddress;

                        eventShipping.AgentLogin(login);
                    }
                    else
                    {
                        DebugLog("SessionState ... Detected UNAUTHORIZED", MonitoringLevel.Variable);

                        DateTime now = DateTime.Now;

                        AgentLogout logout = new AgentLogout();
                        logout.AgentId = eventInfo.SourceId;
                        logout.EventId = 0;
                        logout.SiteId = "";
                        logout.ServerId = "";
                        logout.UTCDateTime = eventInfo.EventUtcTime;
                        logout.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);

                        eventShipping.AgentLogout(logout);
                    }
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnSessionState", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Trigger-driven overload. For contact sources it ships SetCustomerId with the
        /// dispatcher's event time, taking parameters as a string for the customer id; any other
        /// type gives null. Agent and other sources are only traced.
        /// </summary>
        public void OnCustomerId(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnCustomerId: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                    DateTime now = DateTime.Now;
                    SetCustomerId customer = new SetCustomerId();
                    customer.EventId = 0;
                    customer.UTCDateTime = eventInfo.EventUtcTime;
                    customer.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    customer.SiteId = "";
                    customer.ServerId = "";
                    customer.ContactId = eventInfo.SourceId;
                    customer.CustomerId = parameters as string;
                    eventShipping.SetCustomerId(customer);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnCustomerId", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Item-data overload with the same output as the trigger version. It is stamped from the
        /// local clock, because no DispatcherEventInfo is passed.
        /// </summary>
        public void OnCustomerId(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                DebugLog(String.Format("OnCustomerId: {0}; {1}; {2}", sourceItem.ToString(), sourceId, dataKey), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Contact)
                {
                    DateTime now = DateTime.Now;
                    SetCustomerId customer = new SetCustomerId();
                    customer.EventId = 0;
                    customer.UTCDateTime = now.ToUniversalTime();
                    customer.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    customer.SiteId = "";
                    customer.ServerId = "";
                    customer.ContactId = sourceId;
                    customer.CustomerId = dataValue as string;
                    eventShipping.SetCustomerId(customer);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnCustomerId", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Logs through Monitoring directly rather than through DebugLog, so this trace is written
        /// whatever DebugActive is, and it includes dataValue. The value must be a boxed int: null
        /// or any other boxed type fails the unboxing cast, and the exception is logged with
        /// nothing shipped.
        /// </summary>
        public void OnClientRoles(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                Monitoring.Log(String.Format("OnClientRoles: {0}; {1}; {2}; {3}", sourceItem.ToString(), sourceId, dataKey, dataValue), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Agent)
                {
                    DateTime now = DateTime.Now;
                    AgentClientRoles roles = new AgentClientRoles();
                    roles.EventId = 0;
                    roles.UTCDateTime = now.ToUniversalTime();
                    roles.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    roles.SiteId = "";
                    roles.ServerId = "";
                    roles.AgentId = sourceId;
                    roles.ClientRoles = (int)dataValue;
                    eventShipping.AgentClientRoles(roles);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnClientRoles", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Also logs directly, so this trace ignores DebugActive. For agents, dataValue as a string
        /// becomes the active contact id; a non-string value ships the event with a null ContactId.
        /// </summary>
        public void OnActiveContact(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                Monitoring.Log(String.Format("OnActiveContact: {0}; {1}; {2}; {3}", sourceItem.ToString(), sourceId, dataKey, dataValue), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Agent)
                {
                    DateTime now = DateTime.Now;
                    AgentActiveContact ctct = new AgentActiveContact();
                    ctct.EventId = 0;
                    ctct.UTCDateTime = now.ToUniversalTime();
                    ctct.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    ctct.SiteId = "";
                    ctct.ServerId = "";
                    ctct.AgentId = sourceId;
                    ctct.ContactId = dataValue as string;
                    eventShipping.AgentActiveContact(ctct);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnActiveContact", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Only an agent source with a string parameter produces a ContactTerminated. A null or
        /// non-string parameter is dropped with no message beyond the trace.
        /// </summary>
        public void OnContactTerminated(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnContactTerminated: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    string contactId = parameters as string;

                    if (contactId != null)
                    {
                        DateTime now = DateTime.Now;
                        ContactTerminated termination = new ContactTerminated();
                        termination.AgentId = eventInfo.SourceId;
                        termination.ContactId = contactId;
                        termination.EventId = 0;
                        termination.SiteId = "";
                        termination.ServerId = "";
                        termination.UTCDateTime = eventInfo.EventUtcTime;
                        termination.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);

                        eventShipping.ContactTerminated(termination);
                    }
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnContactTerminated", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Traces the callback and does nothing else: the contact branch is empty, so no event is
        /// shipped for any source type. ContactRelationship events are shipped only through
        /// OnStateEvent.
        /// </summary>
        public void OnContactRelationship(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnContactRelationship: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnContactRelationship", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// For agent sources this builds a VoiceDisconnected event, with parameters as a string
        /// giving the contact id, and ships it through the VoiceDisconnected method.
        /// </summary>
        public void OnChatDisconnected(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnChatDisconnected: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    DateTime now = DateTime.Now;
                    VoiceDisconnected disc = new VoiceDisconnected();
                    disc.EventId = 0;
                    disc.UTCDateTime = eventInfo.EventUtcTime;
                    disc.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    disc.SiteId = "";
                    disc.ServerId = "";
                    disc.AgentId = eventInfo.SourceId;
                    disc.ContactId = parameters as string;
                    eventShipping.VoiceDisconnected(disc);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnChatDisconnected", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Acts only on callbacks from the local server item. parameters must be an object array
        /// with at least four slots: contact id, a ContactExternalTypes value, key, and a value
        /// passed on unchanged. Example: {"c1", type, "k", 42} ships contact c1, key k and value
        /// 42, with empty site and server. There is no try block, so a null or short array, or a
        /// wrong type in slot 1, throws to the caller.
        /// </summary>
        public void OnContactExtraData(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            if (eventInfo.SourceType == DispatcherItemTypes.Server && eventInfo.SourceId == DispatcherItemIds.Local)
            {
                object[] array = parameters as object[];
                string contactId = array[0] as string;
                ContactExternalTypes type = (ContactExternalTypes)array[1];
                string key = array[2] as string;

                eventShipping.ContactExtraData("", "", contactId, type, key, array[3]);
            }
        }

        /// <summary>
        /// Routes typed state events by source type; contact, agent and None sources each have
        /// their own switch. In each branch the parameters object is taken as a BaseEvent and
        /// stamped with the dispatcher time and offset. Its runtime class name is then parsed into
        /// EventClassNames to pick the EventShipping method. Callers must pass a concrete event
        /// object whose class name matches an enum member. Events from other source types are only
        /// traced.
        /// </summary>
        public void OnStateEvent(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnStateEvent: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                    DebugLog(String.Format("OnStateEvent: Detect a BaseEvent"), MonitoringLevel.Variable);

                    // A null source id ends the call before the event is touched, so nothing is
                    // shipped and no warning is written.
                    if (eventInfo.SourceId == null)
                        return;

                    // If parameters is not a BaseEvent, item is null and the casts that follow
                    // throw; the outer catch logs the exception.
                    object item = parameters as BaseEvent;

                    EventClassNames eventClass;

                    object[] activity;
                    object param;
                    int val = 0;

                    ((Events)item).UTCDateTime = eventInfo.EventUtcTime;
                    ((Events)item).TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    ((ContactEvents)item).ContactId = eventInfo.SourceId;

                    // Before this line, the event's time and offset are overwritten from eventInfo
                    // and ContactId is set to the source id. The enum is parsed from the class
                    // name: an object of class Enqueue yields EventClassNames.Enqueue. A class
                    // name with no matching member makes Enum.Parse throw, which the outer catch
                    // logs. The default case is therefore reached only for names that exist in the
                    // enum but have no case in this switch.
                    eventClass = (EventClassNames)Enum.Parse(typeof(EventClassNames), item.GetType().Name);
                    switch (eventClass)
                    {
                        case EventClassNames.PhoneContactOffered:
                            // The offered event is shipped first, so any follow-up events below
                            // always come after it.
                            eventShipping.PhoneContactOffered(item as PhoneContactOffered);

                            // SCAN FOR POSSIBLE SET CALLUSERDATA INFORMATION

                            try
                            {
                                // One call fetches three contact values. Each non-empty string
                                // becomes its own event, built by the private helpers from the
                                // offered event's time, site, server and contact. They are shipped
                                // in the order list id, UUI, customer id. Failures here are
                                // swallowed, so the offered event that was already shipped still
                                // stands.
                                activity = DispatcherClient.GetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId,
                                    new string[] { "contactListId", "uui", "customerId" });

                                // The length check guards the three indexed reads. A null or
                                // shorter result ships no follow-up event.
                                if (activity != null && activity.Length > 2)
                                {
                                    if (!string.IsNullOrEmpty(activity[0] as string)) eventShipping.SetContactListId(SetContactListId(activity[0] as string, item as ContactEvents, eventInfo));
                                    if (!string.IsNullOrEmpty(activity[1] as string)) eventShipping.SetUui(SetUui(activity[1] as string, item as ContactEvents, eventInfo));
                                    if (!string.IsNullOrEmpty(activity[2] as string)) eventShipping.SetCustomerId(SetCustomerId(activity[2] as string, item as ContactEvents, eventInfo));
                                }
                            }
                            catch (Exception) { }

                            break;

                        case EventClassNames.PhoneContactAccepted:
                            eventShipping.PhoneContactAccepted(item as PhoneContactAccepted);
                            break;

                        case EventClassNames.PhoneContactRinging:
                            eventShipping.PhoneContactRinging(item as PhoneContactRinging);
                            break;

                        case EventClassNames.PhoneContactDialing:
                            eventShipping.PhoneContactDialing(item as PhoneContactDialing);
                            break;

                        case EventClassNames.PhoneContactConnected:
                            eventShipping.PhoneContactConnected(item as PhoneContactConnected);
                            break;

                        case EventClassNames.ContactDisconnected:
                            eventShipping.ContactDisconnected(item as ContactDisconnected);
                            break;

                        case EventClassNames.ContactHeld:
                            eventShipping.ContactHeld(item as ContactHeld);
                            break;

                        case EventClassNames.StartIVR:
                            eventShipping.StartIVR(item as StartIVR);
                            break;

                        case EventClassNames.IVRInfo:
                            eventShipping.IVRInfo(item as IVRInfo);
                            break;

                        case EventClassNames.EndIVR:
                            eventShipping.EndIVR(item as EndIVR);
                            break;

                        case EventClassNames.SetLanguage:
                            eventShipping.SetLanguage(item as SetLanguage);
                            break;

                        case EventClassNames.Enqueue:
                            {
                                // Enqueue is the only case that may also write placementCount on a
                                // second, mirror contact.
                                Enqueue enqueueItem = (Enqueue)item;

                                // When an override time is set, meaning it differs from
                                // SqlDateTime.MinValue, it replaces the dispatcher time stamped
                                // above.
                                if (SqlDateTime.MinValue != enqueueItem.UTCDateTimeOverride)
                                    enqueueItem.UTCDateTime = enqueueItem.UTCDateTimeOverride;

                                // Both values are read at once. If queueMirror names another
                                // contact, that contact's placementCount becomes the baseline and
                                // this contact's queueMirror is cleared, so the mirror applies to
                                // one enqueue only. Otherwise this contact's own placementCount is
                                // the baseline.
                                object[] mirror = DispatcherClient.GetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId,
                                    new string[] { "queueMirror", "placementCount" });

                                val = 0;

                                if (!String.IsNullOrEmpty(mirror[0] as string))
                                {
                                    param = DispatcherClient.GetItemData(DispatcherItemTypes.Contact, (string)mirror[0], "placementCount");

                                    bool resetLastFromMirror = DispatcherClient.SetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId, "queueMirror", null);
                                }
                                else
                                    param = mirror[1];

                        // A missing count is treated as 0. A stored value that is not a boxed int
                        // throws here, and the event is not shipped.
                        if (param != null)
                            val = (int)param;

                                // Adjustment is the change from the stored count. Example:
                                // RepresentativeCount 3 with a stored 1 gives 2; the first enqueue
                                // of a contact, with nothing stored, gives 3. The new count is
                                // then stored, so the contact's next queue event is measured from
                                // 3.
                                enqueueItem.Adjustment = enqueueItem.RepresentativeCount - val;
                                bool resetLast = DispatcherClient.SetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId, "placementCount", enqueueItem.RepresentativeCount);

                                // The mirror contact gets the same new count, so both contacts
                                // share the same baseline after a mirrored enqueue.
                                if (!String.IsNullOrEmpty(mirror[0] as string))
                                {
                                    bool resetLastMirror = DispatcherClient.SetItemData(DispatcherItemTypes.Contact, (string)mirror[0], "placementCount", enqueueItem.RepresentativeCount);
                                }

                                eventShipping.Enqueue(enqueueItem);
                            }
                            break;

                        case EventClassNames.Dequeue:
                            {
                                Dequeue dequeueItem = (Dequeue)item;

                                // Reads the three values in one call; the slots hold placement
                                // count, direction and activity id.
                                object[] dequeueData = DispatcherClient.GetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId,
                                    new string[] { "placementCount", "dequeueDirection", "dequeueActivityId" });

                                val = 0;
                                // As with Enqueue, a missing count is treated as 0, so Adjustment
                                // equals RepresentativeCount. Example: a stored 3 with
                                // RepresentativeCount 2 gives -1.
                                if (dequeueData[0] != null)
                                {
                                    val = (int)dequeueData[0];
                                }

                                dequeueItem.Adjustment = dequeueItem.RepresentativeCount - val;

                        // Direction can arrive as the enum's name or as a boxed ContactDirection.
                        // A string that matches neither Inbound nor Outbound leaves Direction
                        // unchanged. A failed cast is swallowed, so a bad direction never stops
                        // the dequeue from shipping.
                        try
                            {
                                if (dequeueData[1] is string)
                                {
                                    if ((string)dequeueData[1] == ContactDirection.Inbound.ToString())
                                        dequeueItem.Direction = ContactDirection.Inbound;
                                    else if ((string)dequeueData[1] == ContactDirection.Outbound.ToString())
                                        dequeueItem.Direction = ContactDirection.Outbound;
                                }
                                else
                                    dequeueItem.Direction = (ContactDirection)dequeueData[1];
                            }
                    catch { }

                    // A missing or non-string activity id leaves ActivityId null.
                    dequeueItem.ActivityId = dequeueData[2] as string;

                    // The count is written back only when it changed; an Adjustment of 0 means the
                    // stored value already matches.
                    if (dequeueItem.Adjustment != 0)
                            {
                                bool resetLast = DispatcherClient.SetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId, "placementCount", dequeueItem.RepresentativeCount);
                            }

                            eventShipping.Dequeue(dequeueItem);
                        }
                        break;

                        case EventClassNames.QueuePositionChanged:
                            {
                                QueuePositionChanged qpcItem = (QueuePositionChanged)item;

                                // Same baseline rule as Dequeue, but only the count is fetched.
                                // Example: a stored 4 with RepresentativeCount 4 gives Adjustment
                                // 0 and no write; RepresentativeCount 6 gives 2 and stores 6.
                                param = DispatcherClient.GetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId, "placementCount");

                                val = 0;
                                if (param != null)
                                {
                                    val = (int)param;
                                }

                                qpcItem.Adjustment = qpcItem.RepresentativeCount - val;

                                if (qpcItem.Adjustment != 0)
                                    DispatcherClient.SetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId, "placementCount", qpcItem.RepresentativeCount);

                                eventShipping.QueuePositionChanged(item as QueuePositionChanged);
                            }
                            break;

                        case EventClassNames.AgentProcessing:
                            eventShipping.AgentProcessing(item as AgentProcessing);
                            break;

                        case EventClassNames.VoiceDisconnected:
                            eventShipping.VoiceDisconnected(item as VoiceDisconnected);
                            break;

                        case EventClassNames.AnswerMachineInfo:
                            eventShipping.AnswerMachineInfo(item as AnswerMachineInfo);
                            break;

                        case EventClassNames.AnswerMachineDetectionStart:
                            eventShipping.AnswerMachineDetectionStart(item as AnswerMachineDetectionStart);
                            break;

                        case EventClassNames.SetCustomerId:
                            eventShipping.SetCustomerId(item as SetCustomerId);
                            break;

                        case EventClassNames.SetContactListId:
                            eventShipping.SetContactListId(item as SetContactListId);
                            break;

                        case EventClassNames.ContactQualification:
                            eventShipping.ContactQualification(item as ContactQualification);
                            break;

                        case EventClassNames.ActivityIsClosed:
                            eventShipping.ActivityIsClosed(item as ActivityIsClosed);
                            break;

                        case EventClassNames.EMailContactOffered:
                            // Same follow-up scan as PhoneContactOffered. List id, UUI and
                            // customer id are read and shipped after the e-mail offer, and
                            // failures are swallowed.
                            eventShipping.EMailContactOffered(item as EMailContactOffered);

                            // SCAN FOR POSSIBLE SET CALLUSERDATA INFORMATION

                            try
                            {
                                activity = DispatcherClient.GetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId,
                                    new string[] { "contactListId", "uui", "customerId" });

                                if (activity != null && activity.Length > 2)
                                {
                                    if (!string.IsNullOrEmpty(activity[0] as string)) eventShipping.SetContactListId(SetContactListId(activity[0] as string, item as ContactEvents, eventInfo));
                                    if (!string.IsNullOrEmpty(activity[1] as string)) eventShipping.SetUui(SetUui(activity[1] as string, item as ContactEvents, eventInfo));
                                    if (!string.IsNullOrEmpty(activity[2] as string)) eventShipping.SetCustomerId(SetCustomerId(activity[2] as string, item as ContactEvents, eventInfo));
                                }
                            }
                            catch (Exception) { }

                            break;

                        case EventClassNames.ChatContactOffered:
                            // Chat offers get the same follow-up scan as phone and e-mail offers,
                            // in the same order.
                            eventShipping.ChatContactOffered(item as ChatContactOffered);

                            // SCAN FOR POSSIBLE SET CALLUSERDATA INFORMATION

                            try
                            {
                                activity = DispatcherClient.GetItemData(DispatcherItemTypes.Contact, eventInfo.SourceId,
                                    new string[] { "contactListId", "uui", "customerId" });

                                if (activity != null && activity.Length > 2)
                                {
                                    if (!string.IsNullOrEmpty(activity[0] as string)) eventShipping.SetContactListId(SetContactListId(activity[0] as string, item as ContactEvents, eventInfo));
                                    if (!string.IsNullOrEmpty(activity[1] as string)) eventShipping.SetUui(SetUui(activity[1] as string, item as ContactEvents, eventInfo));
                                    if (!string.IsNullOrEmpty(activity[2] as string)) eventShipping.SetCustomerId(SetCustomerId(activity[2] as string, item as ContactEvents, eventInfo));
                                }
                            }
                            catch (Exception) { }

                            break;

                        case EventClassNames.Overflow:
                            eventShipping.Overflow(item as Overflow);
                            break;

                        case EventClassNames.ContactRelationship:
                            eventShipping.ContactRelationship(item as ContactRelationship);
                            break;

                        case EventClassNames.tempConsultNew:
                            eventShipping.tempConsultNew(item as tempConsultNew);
                            break;

                        case EventClassNames.tempConsultProgress:
                            eventShipping.tempConsultProgress(item as tempConsultProgress);
                            break;

                        case EventClassNames.tempConsultEnd:
                            eventShipping.tempConsultEnd(item as tempConsultEnd);
                            break;

                        case EventClassNames.tempForwardRequest:
                            eventShipping.tempForwardRequest(item as tempForwardRequest);
                            break;

                        case EventClassNames.tempForwardResult:
                            eventShipping.tempForwardResult(item as tempForwardResult);
                            break;

                        // Reached for enum members that have no case in this switch. The message
                        // is logged as a Warning, which DebugLog drops while DebugActive is false.
                        default:
                            DebugLog(String.Format("OnStateEvent: Source={0}; Trigger={1}; Parameters={2}; SourceType={3}; Message={4}",
                                eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString(), item.ToString()), MonitoringLevel.Warning);
                            break;
                    }
                }
                else if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    DebugLog(String.Format("OnStateEvent: Detect a BaseEvent"), MonitoringLevel.Variable);

                    if (eventInfo.SourceId == null)
                        return;

                    object item = parameters as BaseEvent;
                    ((Events)item).UTCDateTime = eventInfo.EventUtcTime;
                    ((Events)item).TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);

                    // In the agent branch, time and offset come from eventInfo. AgentId is set
                    // only for the two agent event classes below. ContactQualification is shipped
                    // with whatever ids the object already carries, since this branch sets no
                    // ContactId.
                    EventClassNames eventClass = (EventClassNames)Enum.Parse(typeof(EventClassNames), item.GetType().Name);
                    switch (eventClass)
                    {
                        case EventClassNames.AgentDialing:
                            ((AgentEvents)item).AgentId = eventInfo.SourceId;
                            eventShipping.AgentDialing(item as AgentDialing);
                            break;

                        case EventClassNames.AgentUnreachable:
                            ((AgentEvents)item).AgentId = eventInfo.SourceId;
                            eventShipping.AgentUnreachable(item as AgentUnreachable);
                            break;

                        case EventClassNames.ContactQualification:
                            eventShipping.ContactQualification(item as ContactQualification);
                            break;

                        default:
                            DebugLog(String.Format("OnStateEvent: Source={0}; Trigger={1}; Parameters={2}; SourceType={3}; Message={4}",
                                eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString(), item.ToString()), MonitoringLevel.Warning);
                            break;
                    }
                }
                else if (eventInfo.SourceType == DispatcherItemTypes.None)
                {
                    DebugLog(String.Format("OnStateEvent: Detect a BaseEvent"), MonitoringLevel.Variable);

                    if (eventInfo.SourceId == null)
                        return;

                    object item = parameters as BaseEvent;
                    ((Events)item).UTCDateTime = eventInfo.EventUtcTime;
                    ((Events)item).TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);

                    // Handles events whose source type is None. Only StateMachineReset is
                    // recognised; every other class is logged as a warning. A null SourceId still
                    // ends the call before this point.
                    EventClassNames eventClass = (EventClassNames)Enum.Parse(typeof(EventClassNames), item.GetType().Name);
                    switch (eventClass)
                    {
                        case EventClassNames.StateMachineReset:
                            eventShipping.StateMachineReset(item as StateMachineReset);
                            break;

                        default:
                            DebugLog(String.Format("OnStateEvent: Source={0}; Trigger={1}; Parameters={2}; SourceType={3}; Message={4}",
                                eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString(), item.ToString()), MonitoringLevel.Warning);
                            break;
                    }
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnStateEvent", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// For agent sources, parameters is an object array with the contact id in slot 0 and the
        /// script id in slot 1. The (string) casts throw on non-string values, and a null array
        /// throws on indexing; either way the exception is logged and nothing ships. A null contact
        /// id is skipped without a message.
        /// </summary>
        public void OnContactInitiated(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnContactInitiated: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType != DispatcherItemTypes.Agent)
                    return;

                if (eventInfo.SourceId == null)
                    return;

                object[] array = parameters as object[];
                string contactId = (string)array[0];

                if (contactId != null)
                {
                    DateTime now = DateTime.Now;
                    ContactInitiated init = new ContactInitiated();
                    init.AgentId = eventInfo.SourceId;
                    init.ContactId = contactId;
                    init.EventId = 0;
                    init.SiteId = "";
                    init.ServerId = "";
                    init.UTCDateTime = eventInfo.EventUtcTime;
                    init.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    init.ScriptId = (string)array[1];

                    eventShipping.ContactInitiated(init);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnContactInitiated", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Slot 0 holds the contact id, as in OnContactInitiated. Slot 1 must be a boxed bool for
        /// ConferenceStarted. Slot 2 is optional and sets Transferred only when present. Example:
        /// {"c1", true} ships a started conference with Transferred left at its default; {"c1",
        /// false, true} also sets Transferred.
        /// </summary>
        public void OnVoiceConference(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnVoiceConference: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType != DispatcherItemTypes.Agent)
                    return;

                if (eventInfo.SourceId == null)
                {
                    return;
                }

                object[] array = parameters as object[];
                string contactId = (string)array[0];

                if (contactId != null)
                {
                    DateTime now = DateTime.Now;
                    VoiceConference vconf = new VoiceConference();
                    vconf.AgentId = eventInfo.SourceId;
                    vconf.ContactId = contactId;
                    vconf.EventId = 0;
                    vconf.SiteId = "";
                    vconf.ServerId = "";
                    vconf.UTCDateTime = eventInfo.EventUtcTime;
                    vconf.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    vconf.ConferenceStarted = (bool)array[1];
                    if (array.Length > 2)
                        vconf.Transferred = (bool)array[2];

                    eventShipping.VoiceConference(vconf);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnVoiceConference", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Treats an agent item appearing in the dispatcher as a login. It gathers the same three
        /// values as OnSessionState, with the same defaults and null behaviour. Other item types
        /// are ignored without a trace.
        /// </summary>
        public void OnItemAdded(DispatcherItemTypes sourceItem, string sourceId)
        {
            try
            {
                if (sourceItem == DispatcherItemTypes.Agent)
                {
                    DebugLog(String.Format("OnItemAdded: {0}; {1}", sourceId, sourceItem.ToString()), MonitoringLevel.Variable);

                    UserRoles roles = UserRoles.AllRoles;
                    try
                    {
                        roles = (UserRoles)DispatcherClient.GetItemData(DispatcherItemTypes.Agent, sourceId, "user-roles");
                    }
                    catch (Exception) { }

                    string extension = "";
                    try
                    {
                        extension = (string)DispatcherClient.GetItemData(DispatcherItemTypes.Agent, sourceId, "extension");
                    }
                    catch (Exception) { }

                    string ipAddress = "";
                    try
                    {
                        ipAddress = (string)DispatcherClient.GetItemData(DispatcherItemTypes.Agent, sourceId, "ipaddress");
                    }
                    catch (Exception) { }

                    DateTime now = DateTime.Now;
                    AgentLogin login = new AgentLogin();
                    login.EventId = 0;
                    // Casting through SqlDateTime rounds the UTC time to SQL Server datetime
                    // precision, about 3.33 ms, and throws for times outside that type's range.
                    // The offset comes from this server's local zone.
                    login.UTCDateTime = ((SqlDateTime)now.ToUniversalTime()).Value;
                    login.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    login.SiteId = "";
                    login.ServerId = "";
                    login.AgentId = sourceId;
                    login.UserRoles = roles;
                    login.Extension = extension;
                    login.IpAddress = ipAddress;
                    eventShipping.AgentLogin(login);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnItemAdded", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Treats an agent item leaving the dispatcher as a logout. The time comes from the local
        /// clock and is rounded the same way as in OnItemAdded.
        /// </summary>
        public void OnItemRemoved(DispatcherItemTypes sourceItem, string sourceId)
        {
            try
            {
                if (sourceItem == DispatcherItemTypes.Agent)
                {
                    DebugLog(String.Format("OnItemRemoved: {0}; {1}", sourceId, sourceItem.ToString()), MonitoringLevel.Variable);

                    DateTime now = DateTime.Now;
                    AgentLogout logout = new AgentLogout();
                    logout.EventId = 0;
                    logout.UTCDateTime = ((SqlDateTime)now.ToUniversalTime()).Value;
                    logout.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    logout.SiteId = "";
                    logout.ServerId = "";
                    logout.AgentId = sourceId;
                    eventShipping.AgentLogout(logout);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnItemRemoved", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Builds an AgentTeamChange from a string array of team ids joined by commas: {"t1","t2"}
        /// gives "t1,t2". A null or non-array value gives an empty TeamId. There is no fallback to
        /// a single team-id as in OnAgentAvailable.
        /// </summary>
        public void OnAgentTeamsChanged(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                if (sourceItem == DispatcherItemTypes.Agent)
                {
                    DebugLog(String.Format("OnAgentTeamsChanged: {0}; {1}; {2}; {3}", sourceItem.ToString(), sourceId, dataKey, dataValue as string), MonitoringLevel.Variable);

                    string[] teams = null;

                    try
                    {
                        teams = dataValue as string[];
                    }
                    catch (Exception ee)
                    {
                        DebugLog("Unexpected exception casting the object to string[]", MonitoringLevel.Warning);
                        DebugLog(ee.ToString(), MonitoringLevel.Warning);
                    }

                    DateTime now = DateTime.Now;
                    AgentTeamChange tc = new AgentTeamChange();
                    tc.EventId = 0;
                    tc.UTCDateTime = ((SqlDateTime)now.ToUniversalTime()).Value;
                    tc.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    tc.SiteId = "";
                    tc.ServerId = "";
                    tc.AgentId = sourceId;
                    if (teams == null)
                        tc.TeamId = "";
                    else
                        tc.TeamId = String.Join(",", teams);
                    eventShipping.AgentTeamChange(tc);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnAgentTeamsChanged", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Contact list id changes become SetContactListId events stamped from the local clock. A
        /// non-string value ships with a null ContactListId.
        /// </summary>
        public void OnContactListId(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                DebugLog(String.Format("OnContactListId: {0}; {1}; {2}", sourceItem.ToString(), sourceId, dataKey), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Contact)
                {
                    DateTime now = DateTime.Now;
                    SetContactListId listId = new SetContactListId();
                    listId.EventId = 0;
                    listId.UTCDateTime = now.ToUniversalTime();
                    listId.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    listId.SiteId = "";
                    listId.ServerId = "";
                    listId.ContactId = sourceId;
                    listId.ContactListId = dataValue as string;
                    eventShipping.SetContactListId(listId);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnContactListId", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Ships the recording resource id of a contact. As in the other item-data handlers, agents
        /// and other item types are only traced.
        /// </summary>
        public void OnResourceId(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                DebugLog(String.Format("OnResourceId: {0}; {1}; {2}", sourceItem.ToString(), sourceId, dataKey), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Contact)
                {
                    DateTime now = DateTime.Now;
                    SetRecordingResourceId id = new SetRecordingResourceId();
                    id.EventId = 0;
                    id.UTCDateTime = now.ToUniversalTime();
                    id.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    id.SiteId = "";
                    id.ServerId = "";
                    id.ContactId = sourceId;
                    id.ResourceId = dataValue as string;
                    eventShipping.SetRecordingResourceId(id);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnResourceId", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// RecordingForbidden starts false and stays false for null or unrecognised value types. A
        /// RecordingAuthorizationMode, or its name as a string, counts as forbidden unless it
        /// equals Enabled; an int counts as forbidden unless it is 0. Examples: "Enabled" gives
        /// false, 0 gives false, 3 gives true. A string that names no enum member makes Enum.Parse
        /// throw, so nothing ships and the exception is logged.
        /// </summary>
        public void OnRecordingForbidden(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                DebugLog(String.Format("OnRecordingForbidden: {0}; {1}; {2}", sourceItem.ToString(), sourceId, dataKey), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Contact)
                {
                    DateTime now = DateTime.Now;
                    SetRecordingForbidden recSetting = new SetRecordingForbidden();
                    recSetting.EventId = 0;
                    recSetting.UTCDateTime = now.ToUniversalTime();
                    recSetting.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    recSetting.SiteId = "";
                    recSetting.ServerId = "";
                    recSetting.ContactId = sourceId;
                    recSetting.RecordingForbidden = false;
                    if (dataValue != null)
                    {
                        if (dataValue is RecordingAuthorizationMode)
                        {
                            recSetting.RecordingForbidden = (RecordingAuthorizationMode)dataValue != RecordingAuthorizationMode.Enabled;
                        }
                        else if (dataValue is int)
                        {
                            recSetting.RecordingForbidden = ((int)dataValue) != 0;
                        }
                        else if (dataValue is string)
                        {
                            recSetting.RecordingForbidden = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)dataValue) != RecordingAuthorizationMode.Enabled;
                        }
                    }
                    eventShipping.SetRecordingForbidden(recSetting);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnRecordingForbidden", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Ships the contact's UUI as a SetUui event. It is the item-data counterpart of the UUI
        /// follow-up that OnStateEvent builds after offered events.
        /// </summary>
        public void OnUui(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            try
            {
                DebugLog(String.Format("OnUui: {0}; {1}; {2}", sourceItem.ToString(), sourceId, dataKey), MonitoringLevel.Variable);

                if (sourceItem == DispatcherItemTypes.Contact)
                {
                    DateTime now = DateTime.Now;
                    SetUui uui = new SetUui();
                    uui.EventId = 0;
                    uui.UTCDateTime = now.ToUniversalTime();
                    uui.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                    uui.SiteId = "";
                    uui.ServerId = "";
                    uui.ContactId = sourceId;
                    uui.UUI = dataValue as string;
                    eventShipping.SetUui(uui);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnUui", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// For agents, parameters as a string is the previewed contact id; the event time comes
        /// from the dispatcher.
        /// </summary>
        public void OnPreview(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnPreview: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    ContactPreview preview = new ContactPreview();
                    preview.EventId = 0;
                    preview.UTCDateTime = eventInfo.EventUtcTime;
                    preview.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    preview.SiteId = "";
                    preview.ServerId = "";
                    preview.AgentId = eventInfo.SourceId;
                    preview.ContactId = parameters as string;
                    eventShipping.ContactPreview(preview);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnPreview", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Ships a start or stop marker for the event server. There is no source filter, the time
        /// comes from the local clock, and site and server ids are left empty.
        /// </summary>
        public void OnEventserverStateChange(bool isStarted)
        {
            try
            {
                DebugLog(String.Format("OnEventserverStateChange: {0}", isStarted), MonitoringLevel.Variable);

                DateTime now = DateTime.Now;
                EventserverStateChange change = new EventserverStateChange();
                change.EventId = 0;
                change.UTCDateTime = now.ToUniversalTime();
                change.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
                change.SiteId = "";
                change.ServerId = "";
                change.IsStarted = isStarted;
                eventShipping.EventserverStateChange(change);
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnEventserverStateChange", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// For contact sources, parameters must be a string array in the order message type,
        /// originator, destination, flags, text. Fewer than five slots logs an error but still
        /// ships, using 0 or empty for the missing ones. Example: {"1","a","b","4","hi"} gives
        /// MessageType 1 and Flags 4. A non-numeric type or flags slot makes int.Parse throw, so
        /// nothing is shipped; a null array fails on Length.
        /// </summary>
        public void OnChatMessage(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnChatMessage: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                    string[] array = parameters as string[];
                    if (array.Length < 5)
                    {
                        DebugLog(String.Format("ERROR in OnChatMessage: expecting 5 data variables - received {0}", array.Length), MonitoringLevel.Exception);
                    }
                    ChatMessage chat = new ChatMessage();
                    chat.EventId = 0;
                    chat.UTCDateTime = eventInfo.EventUtcTime;
                    chat.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    chat.SiteId = "";
                    chat.ServerId = "";
                    chat.MessageType = (MessageEventType)(array.Length > 0 ? int.Parse(array[0]) : 0);
                    chat.Originator = array.Length > 1 ? array[1] : "";
                    chat.Destination = array.Length > 2 ? array[2] : "";
                    chat.Flags = array.Length > 3 ? int.Parse(array[3]) : 0;
                    chat.Message = array.Length > 4 ? array[4] : "";
                    chat.ContactId = eventInfo.SourceId;
                    eventShipping.ChatMessage(chat);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnChatMessage", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// The slots hold the action (boxed int), the time (boxed DateTime) and the activity change
        /// (string). Missing slots become -1, DateTime.MinValue and empty; a short array logs an
        /// error first but still ships. Example: {5, t, "x"} ships Action 5, Time t and
        /// ActivityChange x. A wrong type in any slot throws and is logged.
        /// </summary>
        public void OnDialerAction_SystemActionTimeBased(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnDialerAction_SystemActionTimeBased: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                    object[] array = parameters as object[];
                    if (array.Length < 3)
                        DebugLog(String.Format("ERROR in OnDialerAction_SystemActionTimeBased: expecting 3 data variables - received {0}", array.Length), MonitoringLevel.Exception);
                    DialerAction da = new DialerAction();
                    da.EventId = 0;
                    da.UTCDateTime = eventInfo.EventUtcTime;
                    da.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    da.SiteId = "";
                    da.ServerId = "";
                    // TriggerName is what tells the two dialer handlers' events apart, since both
                    // ship the same DialerAction type.
                    da.TriggerName = "SystemActionTimeBased";
                    da.Action = array.Length > 0 ? (int)array[0] : -1;
                    da.Time = array.Length > 1 ? (DateTime)array[1] : DateTime.MinValue;
                    da.ActivityChange = array.Length > 2 ? (string)array[2] : "";
                    da.ContactId = eventInfo.SourceId;
                    eventShipping.DialerAction(da);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnDialerAction_SystemActionTimeBased", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Variant without a time: slot 0 is the action and slot 1 the activity change, and Time is
        /// always DateTime.MinValue.
        /// </summary>
        public void OnDialerAction_SystemActionNoTime(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnDialerAction_SystemActionNoTime: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                    object[] array = parameters as object[];
                    if (array.Length < 2)
                        DebugLog(String.Format("ERROR in OnDialerAction_SystemActionNoTime: expecting 2 data variables - received {0}", array.Length), MonitoringLevel.Exception);
                    DialerAction da = new DialerAction();
                    da.EventId = 0;
                    da.UTCDateTime = eventInfo.EventUtcTime;
                    da.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    da.SiteId = "";
                    da.ServerId = "";
                    da.TriggerName = "SystemActionNoTime";
                    da.Action = array.Length > 0 ? (int)array[0] : -1;
                    da.Time = DateTime.MinValue;
                    da.ActivityChange = array.Length > 1 ? (string)array[1] : "";
                    da.ContactId = eventInfo.SourceId;
                    eventShipping.DialerAction(da);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnDialerAction_SystemActionNoTime", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Slot 0 is the device description, read with as, so a non-string gives null. Slot 1 is
        /// the role and must be a boxed int. Missing slots give empty and -1.
        /// </summary>
        public void OnVoiceReconnect(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnVoiceReconnect: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                    object[] array = parameters as object[];
                    if (array.Length < 2)
                        DebugLog(String.Format("ERROR in OnVoiceReconnect: expecting 2 data variables - received {0}", array.Length), MonitoringLevel.Exception);
                    PhoneContactReconnect vre = new PhoneContactReconnect();
                    vre.EventId = 0;
                    vre.UTCDateTime = eventInfo.EventUtcTime;
                    vre.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    vre.SiteId = "";
                    vre.ServerId = "";
                    vre.ContactId = eventInfo.SourceId;
                    vre.DeviceDescription = array.Length > 0 ? array[0] as string : string.Empty;
                    vre.Role = array.Length > 1 ? (int)array[1] : -1;
                    eventShipping.PhoneContactReconnect(vre);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnVoiceReconnect", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Both slots are read with as, so a non-string filename or counter gives null instead of
        /// throwing. Only missing slots give the empty string.
        /// </summary>
        public void OnRecordingStart(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnRecordingStart: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                    object[] array = parameters as object[];
                    if (array.Length < 2)
                        DebugLog(String.Format("ERROR in OnRecordingStart: expecting 2 data variables - received {0}", array.Length), MonitoringLevel.Exception);
                    RecordingStart rs = new RecordingStart();
                    rs.EventId = 0;
                    rs.UTCDateTime = eventInfo.EventUtcTime;
                    rs.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    rs.SiteId = "";
                    rs.ServerId = "";
                    rs.ContactId = eventInfo.SourceId;
                    rs.Filename = array.Length > 0 ? array[0] as string : string.Empty;
                    rs.Counter = array.Length > 1 ? array[1] as string : string.Empty;
                    eventShipping.RecordingStart(rs);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnRecordingStart", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// The trace leaves out parameters, so this handler also works with null parameters. Only
        /// the contact id and time are shipped.
        /// </summary>
        public void OnRecordingStop(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnRecordingStop: {0}; {1}; {2}", eventInfo.SourceId, triggerId, eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Contact)
                {
                    RecordingStop rs = new RecordingStop();
                    rs.EventId = 0;
                    rs.UTCDateTime = eventInfo.EventUtcTime;
                    rs.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    rs.SiteId = "";
                    rs.ServerId = "";
                    rs.ContactId = eventInfo.SourceId;
                    eventShipping.RecordingStop(rs);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnRecordingStop", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Writes no trace line, only the shipped event. parameters as a string becomes
        /// RequestorSup; any other type gives null.
        /// </summary>
        public void OnAddRecordingRequest(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    string sup = parameters as string;

                    AddRecordingRequest arr = new AddRecordingRequest();
                    arr.EventId = 0;
                    arr.UTCDateTime = eventInfo.EventUtcTime;
                    arr.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    arr.SiteId = "";
                    arr.ServerId = "";
                    arr.AgentId = eventInfo.SourceId;
                    arr.RequestorSup = sup;
                    eventShipping.AddRecordingRequest(arr);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in AddRecordingRequest", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Counterpart of OnAddRecordingRequest with the same shape and null handling, shipping a
        /// RemoveRecordingRequest.
        /// </summary>
        public void OnRemoveRecordingRequest(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    string sup = parameters as string;

                    RemoveRecordingRequest arr = new RemoveRecordingRequest();
                    arr.EventId = 0;
                    arr.UTCDateTime = eventInfo.EventUtcTime;
                    arr.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    arr.SiteId = "";
                    arr.ServerId = "";
                    arr.AgentId = eventInfo.SourceId;
                    arr.RequestorSup = sup;
                    eventShipping.RemoveRecordingRequest(arr);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in RemoveRecordingRequest", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Slot 0 of the object array is the contact id. An empty array logs an error and still
        /// ships, with an empty ContactId.
        /// </summary>
        public void OnMonitorWarn(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnMonitorWarn: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    object[] array = parameters as object[];
                    if (array.Length < 1)
                        DebugLog(String.Format("ERROR in OnMonitorWarn: expecting 1 data variable - received {0}", array.Length), MonitoringLevel.Exception);
                    MonitorWarning mw = new MonitorWarning();
                    mw.EventId = 0;
                    mw.UTCDateTime = eventInfo.EventUtcTime;
                    mw.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    mw.SiteId = "";
                    mw.ServerId = "";
                    mw.AgentId = eventInfo.SourceId;
                    mw.ContactId = array.Length > 0 ? array[0] as string : string.Empty;
                    eventShipping.MonitorWarning(mw);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnMonitorWarn", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Slot 0 is the contact id and slot 1 the SpiedAgentId. Each missing slot becomes empty,
        /// and the error line is written only for a fully empty array.
        /// </summary>
        public void OnMonitorStart(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnMonitorStart: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    object[] array = parameters as object[];
                    if (array.Length < 1)
                        DebugLog(String.Format("ERROR in OnMonitorStart: expecting 1 data variable - received {0}", array.Length), MonitoringLevel.Exception);
                    MonitorStart ms = new MonitorStart();
                    ms.EventId = 0;
                    ms.UTCDateTime = eventInfo.EventUtcTime;
                    ms.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    ms.SiteId = "";
                    ms.ServerId = "";
                    ms.AgentId = eventInfo.SourceId;
                    ms.ContactId = array.Length > 0 ? array[0] as string : string.Empty;
                    ms.SpiedAgentId = array.Length > 1 ? array[1] as string : string.Empty;
                    eventShipping.MonitorStart(ms);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnMonitorStart", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// The trace passes null in place of parameters, so a null parameters does not fail here.
        /// The event carries only the agent id and time.
        /// </summary>
        public void OnMonitorEnd(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnMonitorEnd: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, null, eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    object[] array = parameters as object[];
                    MonitorEnd me = new MonitorEnd();
                    me.EventId = 0;
                    me.UTCDateTime = eventInfo.EventUtcTime;
                    me.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    me.SiteId = "";
                    me.ServerId = "";
                    me.AgentId = eventInfo.SourceId;
                    eventShipping.MonitorEnd(me);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnMonitorEnet", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// parameters as a string becomes SpiedAgentId. Unlike the stop handler, the trace calls
        /// parameters.ToString, so a null parameters is logged as an exception and nothing ships.
        /// </summary>
        public void OnVoiceListeningStart(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnVoiceListeningStart: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    VoiceListeningStart vls = new VoiceListeningStart();
                    vls.EventId = 0;
                    vls.UTCDateTime = eventInfo.EventUtcTime;
                    vls.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    vls.SiteId = "";
                    vls.ServerId = "";
                    vls.AgentId = eventInfo.SourceId;
                    vls.SpiedAgentId = parameters as string;
                    eventShipping.VoiceListeningStart(vls);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnVoiceListeningStart", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Like OnMonitorEnd, the trace leaves out parameters, and only the agent id and time are
        /// shipped.
        /// </summary>
        public void OnVoiceListeningStop(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnVoiceListeningStop: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, null, eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    object[] array = parameters as object[];
                    VoiceListeningStop vls = new VoiceListeningStop();
                    vls.EventId = 0;
                    vls.UTCDateTime = eventInfo.EventUtcTime;
                    vls.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    vls.SiteId = "";
                    vls.ServerId = "";
                    vls.AgentId = eventInfo.SourceId;
                    eventShipping.VoiceListeningStop(vls);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnVoiceListeningStop", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Same shape as OnVoiceListeningStart, shipping a ViewScreenStart with parameters as a
        /// string for SpiedAgentId.
        /// </summary>
        public void OnViewScreenStart(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnViewScreenStart: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, parameters.ToString(), eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    string spiedAgentId = parameters as string;

                    ViewScreenStart vss = new ViewScreenStart();
                    vss.EventId = 0;
                    vss.UTCDateTime = eventInfo.EventUtcTime;
                    vss.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    vss.SiteId = "";
                    vss.ServerId = "";
                    vss.AgentId = eventInfo.SourceId;
                    vss.SpiedAgentId = spiedAgentId;
                    eventShipping.ViewScreenStart(vss);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnViewScreenStart", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Ships only the agent id and time; the trace passes null in place of parameters.
        /// </summary>
        public void OnViewScreenStop(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            try
            {
                DebugLog(String.Format("OnViewScreenStop: {0}; {1}; {2}; {3}", eventInfo.SourceId, triggerId, null, eventInfo.SourceType.ToString()), MonitoringLevel.Variable);

                if (eventInfo.SourceType == DispatcherItemTypes.Agent)
                {
                    ViewScreenStop vss = new ViewScreenStop();
                    vss.EventId = 0;
                    vss.UTCDateTime = eventInfo.EventUtcTime;
                    vss.TimezoneOffset = new TimeSpan(0, eventInfo.EventUtcOffset, 0);
                    vss.SiteId = "";
                    vss.ServerId = "";
                    vss.AgentId = eventInfo.SourceId;
                    eventShipping.ViewScreenStop(vss);
                }
            }
            catch (Exception ee)
            {
                DebugLog("Exception in OnViewScreenStop", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
        }

        /// <summary>
        /// Builds the follow-up list-id event from an already stamped contact event. It copies
        /// time, offset, site, server and contact so the new event lines up with the offered event
        /// it follows. On failure, such as a null item, it logs and returns null, and the caller
        /// passes that result to EventShipping unchanged.
        /// </summary>
        private SetContactListId SetContactListId(string listId, ContactEvents item, DispatcherEventInfo eventInfo)
        {
            try
            {
                SetContactListId listItem = new SetContactListId();
                listItem.EventId = 0;
                listItem.UTCDateTime = item.UTCDateTime;
                listItem.TimezoneOffset = item.TimezoneOffset;
                listItem.SiteId = item.SiteId;
                listItem.ServerId = item.ServerId;
                listItem.ContactId = item.ContactId;
                listItem.ContactListId = listId;
                return listItem;
            }
            catch (Exception ee)
            {
                DebugLog("Exception in SetContactListId", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
            return null;
        }

        /// <summary>
        /// Same copying rule as SetContactListId, with the UUI string as the payload.
        /// </summary>
        private SetUui SetUui(string uui, ContactEvents item, DispatcherEventInfo eventInfo)
        {
            try
            {
                SetUui uuiItem = new SetUui();
                uuiItem.EventId = 0;
                uuiItem.UTCDateTime = item.UTCDateTime;
                uuiItem.TimezoneOffset = item.TimezoneOffset;
                uuiItem.SiteId = item.SiteId;
                uuiItem.ServerId = item.ServerId;
                uuiItem.ContactId = item.ContactId;
                uuiItem.UUI = uui;
                return uuiItem;
            }
            catch (Exception ee)
            {
                DebugLog("Exception in SetUui", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
            return null;
        }

        /// <summary>
        /// Same copying rule, with the customer id as the payload. Only the offered-event scan in
        /// OnStateEvent uses it; the OnCustomerId handlers build their events directly.
        /// </summary>
        private SetCustomerId SetCustomerId(string customerId, ContactEvents item, DispatcherEventInfo eventInfo)
        {
            try
            {
                SetCustomerId custItem = new SetCustomerId();
                custItem.EventId = 0;
                custItem.UTCDateTime = item.UTCDateTime;
                custItem.TimezoneOffset = item.TimezoneOffset;
                custItem.SiteId = item.SiteId;
                custItem.ServerId = item.ServerId;
                custItem.ContactId = item.ContactId;
                custItem.CustomerId = customerId;
                return custItem;
            }
            catch (Exception ee)
            {
                DebugLog("Exception in SetUui", MonitoringLevel.Exception);
                DebugLog(ee.ToString(), MonitoringLevel.Exception);
            }
            return null;
        }
    }
}
