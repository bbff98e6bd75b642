/*
 * Fans contact-center events out to a set of named processing queues. A consumer first registers a
 * queue with AddCallbackQueue, which pairs an id with a WaitCallback and wraps that callback in a
 * QueueProcessingPool. After that, each event method builds the matching event object from its
 * arguments and enqueues it on every registered pool, in the sorted order of the queue ids. Most
 * events come as three overloads: one taking an event id, one without it that passes 0 or leaves
 * the id unassigned, and one taking a ready-made event object. The two SortedList registries are
 * the only state the event methods share. An event raised while no queue is registered reaches no
 * consumer.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Tools.Threading;

namespace ZalriRex.Data
{
    /// <summary>
    /// Acts as a broadcaster behind IEventShipping. It keeps no per-event state, only the registry
    /// of queues, so one instance carries every event type to every consumer registered on it.
    /// </summary>
    public class EventShipping : IEventShipping
    {
        /// <summary>
        /// Queue-length counter given only to the pool registered as "Reporting". This class never
        /// assigns it directly, so it stays null unless ReportingCounters.Bind, which the static
        /// constructor hands this type, sets it.
        /// </summary>
        private static ZalriRex.Tools.Diagnostics.PerformanceCounter ReportingQueueLength = null;
        /// <summary>
        /// Processing counter for the "Reporting" pool, filled the same way as
        /// ReportingQueueLength. AddCallbackQueue copies it to the pool even when it is still null.
        /// </summary>
        private static ZalriRex.Tools.Diagnostics.PerformanceCounter ReportingProcessingCounter = null;

        /// <summary>
        /// Runs once, before the type is first used, and passes this type to ReportingCounters.Bind
        /// so the two static counters can be bound before any "Reporting" queue is created.
        /// </summary>
        static EventShipping()
        {
            // The catch keeps the static constructor from throwing. An exception escaping a static
            // constructor would leave the type unusable, and every later access would raise
            // TypeInitializationException.
            try
            {
                ReportingCounters.Bind(typeof(EventShipping));
            }
            catch (Exception exc)
            {
                // Writes the inner exception when one exists, because a wrapping exception's own
                // text would hide the actual cause. After a failure the counters may be left null,
                // and the Reporting pool then receives null counters.
                Trace.WriteLine(exc.InnerException == null ? exc.ToString() : exc.InnerException.ToString());
            }
        }

        /// <summary>
        /// Starts with empty registries. No event reaches a consumer until AddCallbackQueue has
        /// registered at least one queue on this instance.
        /// </summary>
        public EventShipping()
        {
            // Reads the AppDomain slot named "Monitoring". The as-cast yields null when the slot
            // is empty or holds an object of another type. QueuePool and AddCallbackQueue log
            // their errors through this reference.
            m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
        }

        /// <summary>
        /// This method is used to bring the data processed to other process (as WCF etc.)
        /// By default, the deveoper can use the Reporting Id.
        /// </summary>
        public QueueProcessingPool QueuePool(string id)
        {
            try
            {
                // The SortedList indexer throws KeyNotFoundException for an id that was never
                // registered and ArgumentNullException for a null id. Both are caught below
                // instead of reaching the caller.
                return m_QueueProcessing[id];
            }
            catch (Exception exc)
            {
                // Logs the failing id first and the full exception text second, both at error
                // level under the "EventShipping" source, so the id sits next to the stack trace
                // in the log.
                m_Monitoring.Log("Problem getting queue id " + id, "EventShipping", MonitoringLevel.ERROR);
                m_Monitoring.Log(exc.ToString(), "EventShipping", MonitoringLevel.ERROR);
                // Null is the not-found result, so callers must check for it. For example,
                // QueuePool("Archive") with no such registration writes two error entries and
                // returns null.
                return null;
            }
        }

        /// <summary>
        /// Add a new queue expecting to be processed by the code (expected to be implemented by the new client)
        /// </summary>
        /// <param name="id">id used to post the data</param>
        /// <param name="callbackVoid">The code to be called to process the message</param>
        public void AddCallbackQueue(string id, WaitCallback callbackVoid)
        {
            WaitCallback existsCallback = null;
            // Registration is first-wins: when the id already has a callback nothing happens, so a
            // second AddCallbackQueue("Reporting", other) keeps the original callback and pool.
            // This lookup sits outside the try, so a null id throws ArgumentNullException to the
            // caller.
            if (m_WaitCallback.TryGetValue(id, out existsCallback) == false)
            {
                // Creating both registry entries inside one try means a failure while building the
                // pool is logged and swallowed instead of propagating to the caller.
                try
                {
                    // The callback is stored first. The next line then reads it back from
                    // m_WaitCallback under the same id and gives it to the pool, so both
                    // registries refer to the same delegate.
                    m_WaitCallback.Add(id, callbackVoid);
                    // Each id gets its own pool, named "EventShipping Processing " plus the id
                    // (for "Reporting" that is "EventShipping Processing Reporting"), running at
                    // normal thread priority. Every event method later enqueues on this pool.
                    m_QueueProcessing.Add(id, new QueueProcessingPool(1, m_WaitCallback[id], "EventShipping Processing " + id, ThreadPriority.Normal));
                    // Only the exact id "Reporting" gets the counters and synchronous execution.
                    // String equality here is ordinal and case-sensitive, so "reporting" is
                    // treated like any other id.
                    if (id == "Reporting")
                    {
                        // Attaches the static counters bound in the static constructor. If binding
                        // failed or never assigned them, null is attached.
                        m_QueueProcessing[id].QueueCounter = ReportingQueueLength;
                        m_QueueProcessing[id].ProcessingCounter = ReportingProcessingCounter;
                        // Sets ExecuteSynchronously only on the Reporting pool. Pools for other
                        // ids keep whatever default QueueProcessingPool gives that property.
                        m_QueueProcessing[id].ExecuteSynchronously = true;
                    }
                }
                catch (Exception exc)
                {
                    // Logs a fixed message and then the exception object itself, both at error
                    // level. The method returns normally whether or not registration succeeded.
                    m_Monitoring.Log("Error creating Queue", "EventShipping", MonitoringLevel.ERROR);
                    m_Monitoring.Log(exc, "EventShipping", MonitoringLevel.ERROR);
                }
            }
        }

        /// <summary>
        /// Callbacks keyed by queue id. It is used to detect an existing registration and to supply
        /// the delegate to the new pool; the event methods do not read it.
        /// </summary>
        private SortedList<string, WaitCallback> m_WaitCallback = new SortedList<string, WaitCallback>();
        /// <summary>
        /// Processing pools keyed by queue id. Every event method enumerates these keys and
        /// enqueues on each pool. A SortedList with the default string comparer yields the keys in
        /// sorted order, not in registration order.
        /// </summary>
        private SortedList<string, QueueProcessingPool> m_QueueProcessing = new SortedList<string, QueueProcessingPool>();
        /// <summary>
        /// Monitor found in the AppDomain by the constructor. It is null when no monitor object was
        /// stored under "Monitoring".
        /// </summary>
        private IMonitoring m_Monitoring = null;

        #region      IEventShipping methods
        /// <summary>
        /// This method is used to inform that an agent is ready to receive calls.
        /// </summary>
        /// <param name="eventId">
        /// Defines the event identification
        /// </param>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the the agent that is ready.
        /// </param>
        public void AgentReady(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            MediaType media,
            string teamId)
        {
            // Copies each argument, including media type and team id, onto one new AgentReady, so
            // consumers receive a single object describing the whole event.
            AgentReady info = new AgentReady();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.Media = media;
            info.TeamId = teamId;
            // Enqueues the same event on every pool in key order. With pools "Supervisor" and
            // "Reporting" registered in that order, Reporting still gets it first, then
            // Supervisor. With no pools, the event is simply dropped.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// This method is used to inform that an agent is ready to receive calls.
        /// </summary>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the the agent that is ready.
        /// </param>
        public void AgentReady(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            MediaType media,
            string teamId)
        {
            // Builds the same AgentReady as the overload above but puts 0 in EventId instead of a
            // caller-supplied id. Every other field comes straight from the arguments.
            AgentReady info = new AgentReady();
            info.EventId = 0;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.Media = media;
            info.TeamId = teamId;
            // Delivery is repeated here rather than forwarded to AgentReady(AgentReady), so a
            // change to how AgentReady events are delivered has to be made in all three overloads.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// This method is used to inform that an agent is ready to receive calls.
        /// </summary>
        /// <param name="dataInfo">
        /// Defines the event identification
        ///             
        ///     dataInfo.eventId : Defines the event identification        
        ///     dataInfo.UTCDateTime : Defines the time in UTC format when the event happened.    
        ///     dataInfo.timezoneOffset : Defines the timezone of the local node in regarding to UTC. 
        ///     dataInfo.siteId :	Identifies the site which made the event. 
        ///     dataInfo.serverId : Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        ///     dataInfo.agentId : Identifies the agent that is ready.
        ///     dataInfo.media : Identifies the the media that the agent is ready.
        ///    
        /// </param>
        public void AgentReady(
            AgentReady dataInfo)
        {
            // Passes a caller-built AgentReady to every pool exactly as given. Nothing is
            // validated or filled in, so any field the caller left unset reaches consumers with
            // the object's initial value.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }
        /// <summary>
        /// Softphone sending it's current Network Information to Event Server, to be logged into CHCC_AGENTSESSIONS, and to CHCC_SESSIONDETAIL.
        /// </summary>
        /// <param name="UTCDateTime"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="AgentId"></param>
        /// <param name="contactId"></param>
        /// <param name="sessionId"></param>
        /// <param name="qualityLevel"></param>
        /// <param name="avgInputBitRate"></param>
        /// <param name="avgOutputBitRate"></param>
        /// <param name="avgJitter"></param>
        /// <param name="maxJitter"></param>
        /// <param name="avgLoss"></param>
        /// <param name="maxLoss"></param>
        public void AgentSoftphoneNetworkInfo(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string contactId,
            string sessionId,
            int qualityLevel,
            int avgInputBitRate,
            int avgOutputBitRate,
            int avgJitter,
            int maxJitter,
            int avgLoss,
            int maxLoss)
        {

            // Builds the network-quality event with EventId 0. SoftphoneIntermediate is never
            // assigned on this path, so it keeps the value a new AgentSoftphoneNetworkInfo starts
            // with.
            AgentSoftphoneNetworkInfo dataInfo = new AgentSoftphoneNetworkInfo();
            dataInfo.EventId = 0;
            dataInfo.UTCDateTime = UTCDateTime;
            dataInfo.TimezoneOffset = TimezoneOffset;
            dataInfo.SiteId = SiteId;
            dataInfo.ServerId = ServerId;
            dataInfo.AgentId = AgentId;
            dataInfo.ContactId = contactId;
            dataInfo.SoftphoneSessionId = sessionId;
            // The quality level, bit rates, jitter and loss figures are plain ints copied without
            // range checks; negative or zero values reach consumers unchanged.
            dataInfo.SoftphoneQualityLevel = qualityLevel;
            dataInfo.SoftphoneAvgInputBitRate = avgInputBitRate;
            dataInfo.SoftphoneAvgOutputBitRate = avgOutputBitRate;
            dataInfo.SoftphoneAvgJitter = avgJitter;
            dataInfo.SoftphoneMaxJitter = maxJitter;
            dataInfo.SoftphoneAvgLoss = avgLoss;
            dataInfo.SoftphoneMaxLoss = maxLoss;

            // Goes to every pool without looking at any intermediate flag. Only the object
            // overload of AgentSoftphoneNetworkInfo routes by that flag.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Softphone sending it's current Network Information to Event Server, to be logged into CHCC_AGENTSESSIONS, and to CHCC_SESSIONDETAIL.
        /// </summary>
        /// <param name="UTCDateTime"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="AgentId"></param>
        /// <param name="contactId"></param>
        /// <param name="sessionId"></param>
        /// <param name="qualityLevel"></param>
        /// <param name="avgInputBitRate"></param>
        /// <param name="avgOutputBitRate"></param>
        /// <param name="avgJitter"></param>
        /// <param name="maxJitter"></param>
        /// <param name="avgLoss"></param>
        /// <param name="maxLoss"></param>
        public void AgentSoftphoneNetworkInfo(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string contactId,
            string sessionId,
            int qualityLevel,
            int avgInputBitRate,
            int avgOutputBitRate,
            int avgJitter,
            int maxJitter,
            int avgLoss,
            int maxLoss,
            bool intermediate)
        {

            // Copies every argument onto a new event, including the caller's intermediate flag in
            // SoftphoneIntermediate, and uses the caller's eventId.
            AgentSoftphoneNetworkInfo dataInfo = new AgentSoftphoneNetworkInfo();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = UTCDateTime;
            dataInfo.TimezoneOffset = TimezoneOffset;
            dataInfo.SiteId = SiteId;
            dataInfo.ServerId = ServerId;
            dataInfo.AgentId = AgentId;
            dataInfo.ContactId = contactId;
            dataInfo.SoftphoneSessionId = sessionId;
            dataInfo.SoftphoneQualityLevel = qualityLevel;
            dataInfo.SoftphoneAvgInputBitRate = avgInputBitRate;
            dataInfo.SoftphoneAvgOutputBitRate = avgOutputBitRate;
            dataInfo.SoftphoneAvgJitter = avgJitter;
            dataInfo.SoftphoneMaxJitter = maxJitter;
            dataInfo.SoftphoneAvgLoss = avgLoss;
            dataInfo.SoftphoneMaxLoss = maxLoss;
            // The flag is stored on the event, but the loop below still enqueues on every pool
            // whether it is true or false.
            dataInfo.SoftphoneIntermediate = intermediate;

            // Broadcasts to all pools even when intermediate is true. Routing on the flag happens
            // only when the event is passed to
            // AgentSoftphoneNetworkInfo(AgentSoftphoneNetworkInfo).
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Softphone sending it's current Network Information to Event Server, to be logged into CHCC_AGENTSESSIONS, and to CHCC_SESSIONDETAIL.
        /// For new event plugins!
        /// </summary>
        /// <param name="dataInfo"></param>
        public void AgentSoftphoneNetworkInfo(
            AgentSoftphoneNetworkInfo dataInfo)
        {
            // Final samples (flag false) are broadcast to every pool like other events.
            // Intermediate samples (flag true) go only to the pool registered as "Supervisor".
            if (!dataInfo.SoftphoneIntermediate)
            {
                foreach (string id in m_QueueProcessing.Keys)
                {
                    m_QueueProcessing[id].Enqueue(dataInfo);
                }
            }
            else
            {
                // Needs a pool registered under exactly "Supervisor". Otherwise the SortedList
                // indexer throws KeyNotFoundException, and nothing here catches it, so it reaches
                // the caller.
                m_QueueProcessing["Supervisor"].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// This method is used to inform that an agent state is not ready to receive calls.
        /// </summary>
        /// <param name="eventId">
        /// Defines the event identification
        /// </param>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the agent that is now not ready.
        /// </param>
        public void AgentNotReady(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            MediaType media)
        {
            // Builds the not-ready event with the media type it concerns. Unlike AgentReady it
            // carries no team id.
            AgentNotReady info = new AgentNotReady();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.Media = media;
            // Each pool receives the same event in sorted-id order. Registering "Supervisor"
            // before "Reporting" still delivers to Reporting first.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }

        }

        /// <summary>	
        /// This method is used to inform that an agent state is not ready to receive calls.	  
        /// </summary>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the agent that is now not ready.
        /// </param>
        public void AgentNotReady(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            MediaType media)
        {
            // Same fields as the overload above, with EventId fixed at 0. Delivery is written out
            // again here rather than shared with the object overload.
            AgentNotReady info = new AgentNotReady();
            info.EventId = 0;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.Media = media;
            // This loop, the one above and the one in AgentNotReady(AgentNotReady) are independent
            // copies, so any change to delivery must be applied to all three.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }

        }

        /// <summary>	
        /// This method is used to inform that an agent state is not ready to receive calls.	  
        /// </summary>		
        public void AgentNotReady(
            AgentNotReady dataInfo)
        {
            // Hands a pre-built AgentNotReady to every pool as is. The method neither validates
            // nor fills any field.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }

        }

        /// <summary>	
        /// This method is used to inform that an agent logged in.	  
        /// </summary>
        /// <param name="eventId">
        /// Defines the event identification
        /// </param>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the agent that logged in.
        /// </param>	
        /// <param name="userRoles">
        /// Agent role.
        /// </param>
        /// <param name="extension">
        /// Identifies extension for this sesstion.
        /// </param>
        public void AgentLogin(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            UserRoles userRoles,
            string extension,
            string ipAddress)
        {
            // Collects user roles, extension and IP address along with the identity fields, then
            // forwards to the object overload, which is the only place AgentLogin events are
            // enqueued.
            AgentLogin info = new AgentLogin();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.UserRoles = userRoles;
            info.IpAddress = ipAddress;
            info.Extension = extension;
            // Because the event goes through AgentLogin(AgentLogin), a change made there also
            // applies to both id-based overloads.
            this.AgentLogin(info);
        }
        /// <summary>
        /// This method is used to inform that an agent logged in.		  
        /// </summary>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the agent that logged in.
        /// </param>	
        /// <param name="userRoles">
        /// Agent role.
        /// </param>
        /// <param name="extension">
        /// Identifies extension for this session.
        /// </param>
        public void AgentLogin(
              DateTime UTCDateTime,
              TimeSpan TimezoneOffset,
              string SiteId,
              string ServerId,
              string AgentId,
              UserRoles userRoles,
              string extension,
              string ipAddress)
        {
            // Forwards with 0 as the event id. A login raised this way travels this overload, then
            // the eventId overload, then the object overload.
            this.AgentLogin(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, AgentId, userRoles, extension, ipAddress);
        }

        /// <summary>
        ///  This method is used to inform that an agent logged in.		  
        /// </summary>
        /// <param name="dataInfo">
        /// Defines the event identification
        /// 
        ///     dataInfo.eventId	:Defines the event identification        
        ///     dataInfo.UTCDateTime  :Defines the time in UTC format when the event happened.    
        ///     dataInfo.timezoneOffset	:Defines the timezone of the local node in regarding to UTC. 
        ///     dataInfo.siteId  :Identifies the site which made the event. 
        ///     dataInfo.serverId :Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        ///     dataInfo.agentId :Identifies the agent that logged in.
        ///     dataInfo.userRoles :Agent role.
        ///    
        /// </param>
        public void AgentLogin(
              AgentLogin dataInfo)
        {
            // Single delivery loop for AgentLogin events; both other AgentLogin overloads end
            // here.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Send to EventServer its active contact.
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="AgentId"></param>
        /// <param name="contactId"></param>
        public void AgentActiveContact(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string contactId)
        {
            // Builds the event naming the agent's active contact and hands it to the object
            // overload, so delivery for this event lives in one place.
            AgentActiveContact dataInfo = new AgentActiveContact();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = UTCDateTime;
            dataInfo.TimezoneOffset = TimezoneOffset;
            dataInfo.SiteId = SiteId;
            dataInfo.ServerId = ServerId;
            dataInfo.AgentId = AgentId;
            dataInfo.ContactId = contactId;

            this.AgentActiveContact(dataInfo);
        }

        /// <summary>
        /// Send to EventServer its active contact.
        /// </summary>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="AgentId"></param>
        /// <param name="contactId"></param>
        public void AgentActiveContact(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string contactId)
        {
            // Passes 0 as the event id. The call chain is this overload, the eventId overload,
            // then AgentActiveContact(AgentActiveContact).
            this.AgentActiveContact(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, AgentId, contactId);
        }

        /// <summary>
        /// Send to Event Server its active contact.
        /// </summary>
        /// <param name="dataInfo"></param>
        public void AgentActiveContact(
            AgentActiveContact dataInfo)
        {
            // The only loop that enqueues AgentActiveContact events. Every pool gets the contact
            // id exactly as the caller supplied it.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Sends the agent client roles.
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="AgentId"></param>
        /// <param name="clientRoles"></param>
        public void AgentClientRoles(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            int clientRoles)
        {
             // The client roles arrive as a plain int and are copied unchanged. This method does
             // not interpret the value or check it against any set of roles.
             AgentClientRoles dataInfo = new AgentClientRoles();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = UTCDateTime;
            dataInfo.TimezoneOffset = TimezoneOffset;
            dataInfo.SiteId = SiteId;
            dataInfo.ServerId = ServerId;
            dataInfo.AgentId = AgentId;
            dataInfo.ClientRoles = clientRoles;

            // Delivery goes through the object overload, as AgentLogin and AgentActiveContact also
            // do.
            this.AgentClientRoles(dataInfo);
        }

        /// <summary>
        /// Sends the agent client roles.
        /// </summary>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="AgentId"></param>
        /// <param name="clientRoles"></param>
        public void AgentClientRoles(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            int clientRoles)
        {
            // Supplies 0 for the event id and reuses the full overload, so the roles value passes
            // through two calls before it is enqueued.
            this.AgentClientRoles(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, AgentId, clientRoles);
        }

        /// <summary>
        /// Sends the agent client roles.
        /// </summary>
        /// <param name="dataInfo"></param>
        public void AgentClientRoles(
            AgentClientRoles dataInfo)
        {
            // Each registered pool receives the roles event once, in sorted-id order.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Method to shipped logout messages.
        /// </summary>
        /// <param name="eventId">To relate the id for this message with other messages.</param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="AgentId">The agent id that logged.</param>
        public void AgentLogout(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId)
        {
            // Builds the logout event from identity fields only; no contact, media or team travels
            // with it.
            AgentLogout info = new AgentLogout();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            // Fans out directly instead of forwarding to AgentLogout(AgentLogout), so this loop
            // and the two in the other overloads must stay in step.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Method to shipped logout messages.
        /// </summary>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="AgentId">The agent id that logged.</param>
        public void AgentLogout(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId)
        {
            // Same logout event with EventId set to 0; the rest is copied from the arguments.
            AgentLogout info = new AgentLogout();
            info.EventId = 0;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Method to shipped logout messages.
        /// </summary>
        /// <param name="dataInfo">information of the event.</param>
        public void AgentLogout(
            AgentLogout dataInfo)
        {
            // Sends a caller-supplied logout event to every pool without changes.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// This method is used to inform that an agent is dialing.	  
        /// </summary>
        /// <param name="eventId">
        /// Defines the event identification
        /// </param>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the agent that is dialing.
        /// </param>
        public void AgentDialing(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string contactId,
            string teamId)
        {
            // Records which contact the agent is dialing and the agent's team id, then delivers
            // directly to every pool.
            AgentDialing info = new AgentDialing();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.ContactId = contactId;
            info.TeamId = teamId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>	
        /// This method is used to inform that an agent is dialing.	  
        /// </summary>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the agent that is dialing.
        /// </param>
        public void AgentDialing(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string contactId,
            string teamId)
        {
            // EventId 0 version of AgentDialing. Fields and delivery otherwise match the overload
            // above, but the code is a separate copy.
            AgentDialing info = new AgentDialing();
            info.EventId = 0;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.ContactId = contactId;
            info.TeamId = teamId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>	
        /// This method is used to inform that an agent is dialing.	  
        /// </summary>		
        public void AgentDialing(
            AgentDialing dataInfo)
        {
            // Enqueues a caller-built AgentDialing on each pool in key order.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// This method is used to inform that an agent is unreachable.
        /// </summary>
        /// <param name="eventId">
        /// Defines the event identification
        /// </param>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the agent that is unreachable.
        /// </param>
        /// <param name="contactId">
        /// Identifies the contact failed.
        /// </param>
        public void AgentUnreachable(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string contactId)
        {
            // Pairs the unreachable agent with the contact id given for the failed contact and
            // delivers directly to every pool.
            AgentUnreachable info = new AgentUnreachable();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.ContactId = contactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }

        }

        /// <summary>	
        /// This method is used to inform that an agent is unreachable.
        /// </summary>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="AgentId">
        /// Identifies the agent that is unreachable.
        /// </param>
        /// <param name="contactId">
        /// Identifies the contact failed.
        /// </param>
        public void AgentUnreachable(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string contactId)
        {
            // Builds the same event with EventId 0 and runs its own copy of the delivery loop.
            AgentUnreachable info = new AgentUnreachable();
            info.EventId = 0;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.AgentId = AgentId;
            info.ContactId = contactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }

        }

        /// <summary>	
        /// This method is used to inform that an agent is unreachable.	
        /// </summary>
        public void AgentUnreachable(
            AgentUnreachable dataInfo)
        {
            // Delivers a ready AgentUnreachable to each pool without checking that the agent or
            // contact id is present.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }

        }


        public void AgentSetPauseCodeId(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string pauseReasonId)
        {
            // Carries the pause reason id chosen for the agent and forwards to the object overload
            // for delivery.
            AgentSetPauseCodeId dataInfo = new AgentSetPauseCodeId();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = UTCDateTime;
            dataInfo.TimezoneOffset = TimezoneOffset;
            dataInfo.SiteId = SiteId;
            dataInfo.ServerId = ServerId;
            dataInfo.AgentId = AgentId;
            // The reason id is a string copied as given. A null or empty id is not checked and
            // reaches consumers unchanged.
            dataInfo.PauseReasonId = pauseReasonId;
            this.AgentSetPauseCodeId(dataInfo);
        }

        public void AgentSetPauseCodeId(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string pauseReasonId)
        {
            // Entry point without an event id; delegates to the overload above with 0.
            this.AgentSetPauseCodeId(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, AgentId, pauseReasonId);
        }

        public void AgentSetPauseCodeId(
            AgentSetPauseCodeId dataInfo)
        {
            // Single delivery loop for pause-code events, whichever overload started them.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }


        public void AgentSetWaitingCodeId(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string reasonId)
        {
            // Same shape as AgentSetPauseCodeId, but the value is stored in ReasonId rather than
            // PauseReasonId, so a consumer handling both events reads different properties.
            AgentSetWaitingCodeId dataInfo = new AgentSetWaitingCodeId();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = UTCDateTime;
            dataInfo.TimezoneOffset = TimezoneOffset;
            dataInfo.SiteId = SiteId;
            dataInfo.ServerId = ServerId;
            dataInfo.AgentId = AgentId;
            dataInfo.ReasonId = reasonId;
            this.AgentSetWaitingCodeId(dataInfo);
        }

        public void AgentSetWaitingCodeId(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string reasonId)
        {
            // Delegates to the full overload with 0 as the event id.
            this.AgentSetWaitingCodeId(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, AgentId, reasonId);
        }

        public void AgentSetWaitingCodeId(
            AgentSetWaitingCodeId dataInfo)
        {
            // Every waiting-code event, whichever overload raised it, is enqueued here.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }


        public void AgentTeamChange(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string teamId)
        {
            // Announces the agent's new team id and forwards to the object overload. The previous
            // team is not part of the event.
            AgentTeamChange dataInfo = new AgentTeamChange();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = UTCDateTime;
            dataInfo.TimezoneOffset = TimezoneOffset;
            dataInfo.SiteId = SiteId;
            dataInfo.ServerId = ServerId;
            dataInfo.AgentId = AgentId;
            dataInfo.TeamId = teamId;
            this.AgentTeamChange(dataInfo);
        }

        public void AgentTeamChange(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string AgentId,
            string teamId)
        {
            // Calls the full overload with 0 as the event id.
            this.AgentTeamChange(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, AgentId, teamId);
        }

        public void AgentTeamChange(
            AgentTeamChange dataInfo)
        {
            // Delivery point for team changes coming from all three overloads.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void MonitorWarning(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string contactId)
        {
            // Builds a monitor warning naming the agent and the contact involved, then forwards to
            // the object overload.
            MonitorWarning dataInfo = new MonitorWarning();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            dataInfo.ContactId = contactId;
            this.MonitorWarning(dataInfo);
        }

        public void MonitorWarning(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string contactId)
        {
            // Chains through the eventId overload with 0 as the event id.
            this.MonitorWarning(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId, contactId);
        }

        public void MonitorWarning(
            MonitorWarning dataInfo)
        {
            // Puts the warning on every pool. A pool that does not handle MonitorWarning still
            // receives it, since there is no filtering by type.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void MonitorStart(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string contactId,
            string spiedAgentId)
        {
            // Keeps agentId and spiedAgentId in separate fields along with the contact id, then
            // forwards to the object overload for delivery.
            MonitorStart dataInfo = new MonitorStart();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            dataInfo.ContactId = contactId;
            dataInfo.SpiedAgentId = spiedAgentId;
            this.MonitorStart(dataInfo);
        }

        public void MonitorStart(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string contactId,
            string spiedAgentId)
        {
            // Forwards with eventId 0; argument order is unchanged, with spiedAgentId last.
            this.MonitorStart(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId, contactId, spiedAgentId);
        }

        public void MonitorStart(
            MonitorStart dataInfo)
        {
            // Single delivery loop for MonitorStart events.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void MonitorEnd(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId)
        {
            // The end event carries only the agent id. Unlike MonitorStart it has no contact or
            // spied-agent id, so only the agent links it to an earlier start.
            MonitorEnd dataInfo = new MonitorEnd();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            this.MonitorEnd(dataInfo);
        }

        public void MonitorEnd(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId)
        {
            // Supplies 0 as the event id and reuses the full overload.
            this.MonitorEnd(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId);
        }

        public void MonitorEnd(
            MonitorEnd dataInfo)
        {
            // Enqueues the end event on each pool in sorted-id order.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void VoiceListeningStart(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string spiedAgentId)
        {
            // Stores both agentId and spiedAgentId but no contact id, then forwards to the object
            // overload.
            VoiceListeningStart dataInfo = new VoiceListeningStart();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            dataInfo.SpiedAgentId = spiedAgentId;
            this.VoiceListeningStart(dataInfo);
        }

        public void VoiceListeningStart(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string spiedAgentId)
        {
            // Calls the eventId overload with 0.
            this.VoiceListeningStart(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId, spiedAgentId);
        }

        public void VoiceListeningStart(
            VoiceListeningStart dataInfo)
        {
            // Only delivery loop for VoiceListeningStart events.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void VoiceListeningStop(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId)
        {
            // The stop event carries only agentId; spiedAgentId is not set on this path.
            VoiceListeningStop dataInfo = new VoiceListeningStop();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            this.VoiceListeningStop(dataInfo);
        }

        public void VoiceListeningStop(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId)
        {
            // Forwards with 0 as the event id.
            this.VoiceListeningStop(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId);
        }

        public void VoiceListeningStop(
            VoiceListeningStop dataInfo)
        {
            // Sends each VoiceListeningStop to every registered pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void ViewScreenStart(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string spiedAgentId)
        {
            // Same fields as VoiceListeningStart, agentId and spiedAgentId with no contact. Only
            // the event type differs, and delivery goes through the object overload.
            ViewScreenStart dataInfo = new ViewScreenStart();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            dataInfo.SpiedAgentId = spiedAgentId;
            this.ViewScreenStart(dataInfo);
        }

        public void ViewScreenStart(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string spiedAgentId)
        {
            // Delegates with eventId 0.
            this.ViewScreenStart(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId, spiedAgentId);
        }

        public void ViewScreenStart(
            ViewScreenStart dataInfo)
        {
            // Single delivery loop for ViewScreenStart events.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void ViewScreenStop(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId)
        {
            // Like VoiceListeningStop, the stop event has only the agent id to link it to its
            // start.
            ViewScreenStop dataInfo = new ViewScreenStop();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            this.ViewScreenStop(dataInfo);
        }

        public void ViewScreenStop(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId)
        {
            // Calls the full overload with 0 as the event id.
            this.ViewScreenStop(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId);
        }

        public void ViewScreenStop(
            ViewScreenStop dataInfo)
        {
            // Enqueues each ViewScreenStop on every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void AddRecordingRequest(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string requestorSup)
        {
            // Copies requestorSup into RequestorSup beside the agent id, then forwards to the
            // object overload for delivery.
            AddRecordingRequest dataInfo = new AddRecordingRequest();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            dataInfo.RequestorSup = requestorSup;

            this.AddRecordingRequest(dataInfo);
        }

        public void AddRecordingRequest(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string requestorSup)
        {
            // Forwards with 0 as the event id.
            this.AddRecordingRequest(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId, requestorSup);
        }

        public void AddRecordingRequest(AddRecordingRequest dataInfo)
        {
            // Single delivery loop for AddRecordingRequest events.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void RemoveRecordingRequest(
            long eventId,
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string requestorSup)
        {
            // Mirrors AddRecordingRequest field for field; only the event type tells the two
            // apart.
            RemoveRecordingRequest dataInfo = new RemoveRecordingRequest();
            dataInfo.EventId = eventId;
            dataInfo.UTCDateTime = uTCDateTime;
            dataInfo.TimezoneOffset = timezoneOffset;
            dataInfo.SiteId = siteId;
            dataInfo.ServerId = serverId;
            dataInfo.AgentId = agentId;
            dataInfo.RequestorSup = requestorSup;
            this.RemoveRecordingRequest(dataInfo);
        }

        public void RemoveRecordingRequest(
            DateTime uTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string agentId,
            string requestorSup)
        {
            // Calls the eventId overload with 0.
            this.RemoveRecordingRequest(0, uTCDateTime, timezoneOffset, siteId, serverId, agentId, requestorSup);
        }

        public void RemoveRecordingRequest(
            RemoveRecordingRequest dataInfo)
        {
            // Enqueues each removal on every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }


        public void AnswerMachineDetectionStart(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string AmdId)
        {
            // Carries the contact id and a detection id but no agent, and enqueues directly
            // instead of forwarding to the object overload.
            AnswerMachineDetectionStart info = new AnswerMachineDetectionStart();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.AmdId = AmdId;
            // Independent delivery loop; the object overload below has its own copy.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void AnswerMachineDetectionStart(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string AmdId)
        {
            // Even though the full overload enqueues by itself, this one still forwards with 0, so
            // that overload's loop serves both entry points.
            this.AnswerMachineDetectionStart(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, AmdId);
        }

        public void AnswerMachineDetectionStart(
            AnswerMachineDetectionStart dataInfo)
        {
            // Delivers a caller-built AnswerMachineDetectionStart unchanged.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void AnswerMachineInfo(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string AmdId,
            string description,
            AmdResult amdResult)
        {
            // Reports a detection result with its description and AmdResult, keyed by AmdId so it
            // can be matched to the matching AnswerMachineDetectionStart, and delivers directly.
            AnswerMachineInfo info = new AnswerMachineInfo();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Description = description;
            info.AmdResult = amdResult;
            info.AmdId = AmdId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void AnswerMachineInfo(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string AmdId,
            string description,
            AmdResult amdResult)
        {
            // Does not forward and never assigns EventId, so the event keeps the value a new
            // AnswerMachineInfo starts with.
            AnswerMachineInfo info = new AnswerMachineInfo();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Description = description;
            info.AmdResult = amdResult;
            info.AmdId = AmdId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void AnswerMachineInfo(
            AnswerMachineInfo dataInfo)
        {
            // Sends a prepared AnswerMachineInfo to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public string ContactId(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId)
        {
            // Creates a new contact id, announces it in a ConactId event to every pool, and
            // returns it so the caller can put it on later events for the same contact.
            ConactId info = new ConactId();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            // Guid.NewGuid().ToString("N") gives 32 hexadecimal digits with no hyphens or braces,
            // so every id from this method is 32 characters long and practically unique.
            info.ContactId = Guid.NewGuid().ToString("N");
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
            // Returns the generated id, never a value taken from the arguments.
            return info.ContactId;
        }

        public string ContactId(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId)
        {
            // Same as the overload above, except that EventId is never assigned here.
            ConactId info = new ConactId();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = Guid.NewGuid().ToString("N");
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
            return info.ContactId;
        }

        public string ContactId(
            ConactId dataInfo)
        {
            // Any ContactId already on dataInfo is replaced with a new 32-character id, and the
            // returned string is that new id.
            dataInfo.ContactId = Guid.NewGuid().ToString("N");
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
            return dataInfo.ContactId;
        }

        public void PhoneContactOffered(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            MediaType ContactType,
            string destination,
            string originator,
            string uui,
            string activityId,
            string lowLevelInfo,
            string campaignId,
            string recordingId)
        {
            // Collects the routing and tracing details of an offered phone contact (destination,
            // originator, UUI, activity, low-level info, campaign and recording ids) and forwards
            // to the object overload.
            PhoneContactOffered info = new PhoneContactOffered();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactType = ContactType;
            info.Destination = destination;
            info.Originator = originator;
            info.UUI = uui;
            info.ActivityId = activityId;
            info.LowLevelInfo = lowLevelInfo;
            info.CampaignId = campaignId;
            info.RecordingId = recordingId;

            this.PhoneContactOffered(info);
        }

        public void PhoneContactOffered(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            MediaType ContactType,
            string destination,
            string originator,
            string uui,
            string activityId,
            string lowLevelInfo,
            string campaignId,
            string recordingId)
        {
            // Forwards with eventId 0, keeping all thirteen other arguments in the same order.
            this.PhoneContactOffered(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, ContactType, destination, originator, uui, activityId, lowLevelInfo, campaignId, recordingId);
        }

        public void PhoneContactOffered(
            PhoneContactOffered dataInfo)
        {
            // Single delivery loop for PhoneContactOffered events.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void PhoneContactAccepted(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Identity-only event, with the contact id plus site and server, delivered directly to
            // every pool.
            PhoneContactAccepted info = new PhoneContactAccepted();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void PhoneContactAccepted(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // EventId is never assigned on this path; the loop is a separate copy.
            PhoneContactAccepted info = new PhoneContactAccepted();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void PhoneContactAccepted(
            PhoneContactAccepted dataInfo)
        {
            // Passes a prepared PhoneContactAccepted to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void PhoneContactConnected(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Same fields as PhoneContactAccepted; only the event type differs, and it is
            // delivered directly.
            PhoneContactConnected info = new PhoneContactConnected();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void PhoneContactConnected(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Leaves EventId unassigned and delivers with its own loop.
            PhoneContactConnected info = new PhoneContactConnected();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void PhoneContactConnected(
            PhoneContactConnected dataInfo)
        {
            // Enqueues a caller-built PhoneContactConnected on every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <param name="dialReason">Reason for dialing the outbound customer (PreviewDialer, PreviewBusy, PreviewDialing, Direct, Callback, CallbackBusy, CallbackDialing)</param>
        /// <param name="enqueuedCallback">true if the dialing was started by a callback that is enqueud else false</param>
        public void PhoneContactDialing(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            MediaType ContactType,
            string destination,
            string originator,
            string uui,
            string activityId,
            string lowLevelInfo,
            string campaignId,
            string recordingId,
            OutboundMode dialingMode,
            bool lockedDialing,
            int dialReason,
            bool enqueuedCallback)
        {
            // Adds the dialing mode, locked flag, dial reason and enqueued-callback flag to the
            // offered-contact fields. dialReason stays the raw int and is not checked against any
            // list of reasons.
            PhoneContactDialing info = new PhoneContactDialing();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactType = ContactType;
            info.Destination = destination;
            info.Originator = originator;
            info.UUI = uui;
            info.ActivityId = activityId;
            info.LowLevelInfo = lowLevelInfo;
            info.CampaignId = campaignId;
            info.RecordingId = recordingId;
            info.DialingMode = dialingMode;
            info.LockedDialing = lockedDialing;
            info.EnqueuedCallback = enqueuedCallback;
            info.DialReason = dialReason;

            // Delivery goes through the object overload, so both dialing entry points share one
            // loop.
            this.PhoneContactDialing(info);
        }

        /// <param name="dialReason">Reason for dialing the outbound customer (PreviewDialer, PreviewBusy, PreviewDialing, Direct, Callback, CallbackBusy, CallbackDialing)</param>
        /// <param name="enqueuedCallback">true if the dialing was started by a callback that is enqueud else false</param>
        public void PhoneContactDialing(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            MediaType ContactType,
            string destination,
            string originator,
            string uui,
            string activityId,
            string lowLevelInfo,
            string campaignId,
            string recordingId,
            OutboundMode dialingMode,
            bool lockedDialing,
            int dialReason,
            bool enqueuedCallback)
        {
            // Forwards with eventId 0 and every other argument in the same order.
            this.PhoneContactDialing(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, ContactType, destination, originator, uui, activityId, lowLevelInfo, campaignId, recordingId, dialingMode, lockedDialing, dialReason, enqueuedCallback);
        }

        public void PhoneContactDialing(
            PhoneContactDialing dataInfo)
        {
            // Single delivery loop for PhoneContactDialing events.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void PhoneContactRinging(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Identity-only ringing event delivered directly, like PhoneContactAccepted.
            PhoneContactRinging info = new PhoneContactRinging();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void PhoneContactRinging(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // EventId is never assigned on this path.
            PhoneContactRinging info = new PhoneContactRinging();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void PhoneContactRinging(
            PhoneContactRinging dataInfo)
        {
            // Enqueues a prepared PhoneContactRinging on each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void PhoneContactReconnect(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            string deviceDescription,
            int role)
        {
            // Carries a device description and an int role, both copied without checks, and then
            // forwards to the object overload.
            PhoneContactReconnect reconnectInfo = new PhoneContactReconnect();
            reconnectInfo.ContactId = contactId;
            reconnectInfo.EventId = eventId;
            reconnectInfo.ServerId = ServerId;
            reconnectInfo.SiteId = SiteId;
            reconnectInfo.TimezoneOffset = TimezoneOffset;
            reconnectInfo.UTCDateTime = UTCDateTime;
            reconnectInfo.DeviceDescription = deviceDescription;
            reconnectInfo.Role = role;
            // This unqualified name resolves to the method overload, since class members are found
            // before the type of the same name; reconnectInfo is the argument.
            PhoneContactReconnect(reconnectInfo);
        }

        public void PhoneContactReconnect(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            string deviceDescription,
            int role)
        {
            // Calls the eventId overload with 0, so both id-less and id-based reconnects end in
            // the object overload.
            PhoneContactReconnect(
                0,
                UTCDateTime,
                TimezoneOffset,
                SiteId,
                ServerId,
                contactId,
                deviceDescription,
                role);
        }

        public void PhoneContactReconnect(
            PhoneContactReconnect dataInfo)
        {
            // The loop has no braces, so only the single Enqueue statement below is its body.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        public void RecordingStart(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string siteId,
            string serverId,
            string contactId,
            string fileName,
            string counter)
        {
            // Copies the file name and the counter, which is a string, together with the contact
            // identity, then forwards to the object overload.
            RecordingStart recordingStartInfo = new RecordingStart();
            recordingStartInfo.ContactId = contactId;
            recordingStartInfo.EventId = eventId;
            recordingStartInfo.ServerId = serverId;
            recordingStartInfo.SiteId = siteId;
            recordingStartInfo.TimezoneOffset = TimezoneOffset;
            recordingStartInfo.UTCDateTime = UTCDateTime;
            recordingStartInfo.Filename = fileName;
            recordingStartInfo.Counter = counter;
            RecordingStart(recordingStartInfo);
        }

        public void RecordingStart(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string siteId,
            string serverId,
            string contactId,
            string fileName,
            string counter)
        {
            // Forwards with 0 as the event id.
            RecordingStart(0, UTCDateTime, TimezoneOffset, siteId, serverId, contactId, fileName, counter);
        }

        public void RecordingStart(
            RecordingStart dataInfo)
        {
            // Single delivery loop for RecordingStart events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        public void RecordingStop(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string siteId,
            string serverId,
            string contactId)
        {
            // The stop event carries only contact identity; no file name or counter is sent with
            // it.
            RecordingStop recordingStopInfo = new RecordingStop();
            recordingStopInfo.ContactId = contactId;
            recordingStopInfo.EventId = eventId;
            recordingStopInfo.ServerId = serverId;
            recordingStopInfo.SiteId = siteId;
            recordingStopInfo.TimezoneOffset = TimezoneOffset;
            recordingStopInfo.UTCDateTime = UTCDateTime;
            RecordingStop(recordingStopInfo);
        }

        public void RecordingStop(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string siteId,
            string serverId,
            string contactId)
        {
            // Delegates to the full overload with 0.
            RecordingStop(0, UTCDateTime, TimezoneOffset, siteId, serverId, contactId);
        }

        public void RecordingStop(
            RecordingStop dataInfo)
        {
            // Enqueues each RecordingStop on every pool.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        public void SetRecordingResourceId(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string siteId,
            string serverId,
            string contactId,
            string resourceId)
        {
            // Attaches a resource id to the contact's recording and forwards to the object
            // overload.
            SetRecordingResourceId setRecordingResourceIdInfo = new SetRecordingResourceId();
            setRecordingResourceIdInfo.ContactId = contactId;
            setRecordingResourceIdInfo.EventId = eventId;
            setRecordingResourceIdInfo.ServerId = serverId;
            setRecordingResourceIdInfo.SiteId = siteId;
            setRecordingResourceIdInfo.TimezoneOffset = TimezoneOffset;
            setRecordingResourceIdInfo.UTCDateTime = UTCDateTime;
            setRecordingResourceIdInfo.ResourceId = resourceId;
            SetRecordingResourceId(setRecordingResourceIdInfo);
        }

        public void SetRecordingResourceId(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string siteId,
            string serverId,
            string contactId,
            string resourceId)
        {
            // Calls the eventId overload with 0 as the event id.
            SetRecordingResourceId(0, UTCDateTime, TimezoneOffset, siteId, serverId, contactId, resourceId);
        }

        public void SetRecordingResourceId(
            SetRecordingResourceId dataInfo)
        {
            // Single delivery loop for SetRecordingResourceId events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        public void SetRecordingForbidden(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string siteId,
            string serverId,
            string contactId,
            bool forbidden)
        {
            // Copies the forbidden flag into RecordingForbidden. Both true and false produce an
            // event, so the same call can set or clear the flag.
            SetRecordingForbidden setRecordingForbiddenInfo = new SetRecordingForbidden();
            setRecordingForbiddenInfo.ContactId = contactId;
            setRecordingForbiddenInfo.EventId = eventId;
            setRecordingForbiddenInfo.ServerId = serverId;
            setRecordingForbiddenInfo.SiteId = siteId;
            setRecordingForbiddenInfo.TimezoneOffset = TimezoneOffset;
            setRecordingForbiddenInfo.UTCDateTime = UTCDateTime;
            setRecordingForbiddenInfo.RecordingForbidden = forbidden;
            SetRecordingForbidden(setRecordingForbiddenInfo);
        }

        public void SetRecordingForbidden(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string siteId,
            string serverId,
            string contactId,
            bool forbidden)
        {
            // Forwards with 0 as the event id.
            SetRecordingForbidden(0, UTCDateTime, TimezoneOffset, siteId, serverId, contactId, forbidden);
        }

        public void SetRecordingForbidden(
            SetRecordingForbidden dataInfo)
        {
            // Delivers each SetRecordingForbidden to every pool.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// This method is used to inform that an contact is being held.
        /// </summary>
        /// <param name="eventId">
        /// Defines the event identification
        /// </param>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="ContactId">
        /// Contact involved.
        /// </param>
        /// <param name="ContactHeldReason">
        /// Reason that the session is being held.
        /// </param>
        public void ContactHeld(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            ContactHeldReason ContactHeldReason)
        {
            // Records why the contact is held through ContactHeldReason and delivers directly to
            // every pool.
            ContactHeld info = new ContactHeld();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactHeldReason = ContactHeldReason;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }

        }

        /// <summary>	
        /// This method is used to inform that an contact is being held.	  
        /// </summary>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="ContactId">
        /// Contact involved.
        /// </param>
        /// <param name="ContactHeldReason">
        /// Reason that the session is being held.
        /// </param>
        public void ContactHeld(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            ContactHeldReason ContactHeldReason)
        {
            // EventId stays unassigned here, and the delivery loop is a separate copy.
            ContactHeld info = new ContactHeld();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactHeldReason = ContactHeldReason;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }

        }

        /// <summary>	
        /// This method is used to inform that an contact is being held.	  
        /// </summary>
        public void ContactHeld(
            ContactHeld dataInfo)
        {
            // Passes a caller-built ContactHeld to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }

        }

        public void ContactPreview(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            string agentId)
        {
            // Names the agent previewing the contact and forwards to the object overload.
            ContactPreview info = new ContactPreview();
            info.AgentId = agentId;
            info.ContactId = contactId;
            info.EventId = eventId;
            info.ServerId = ServerId;
            info.SiteId = SiteId;
            info.TimezoneOffset = TimezoneOffset;
            info.UTCDateTime = UTCDateTime;
            this.ContactPreview(info);
        }

        public void ContactPreview(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            string agentId)
        {
            // Delegates with 0 as the event id.
            this.ContactPreview(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, contactId, agentId);
        }


        /// <summary>	
        /// This method is used to inform that an contact is preview	  
        /// </summary>
        public void ContactPreview(
            ContactPreview dataInfo)
        {
            // Single delivery loop for ContactPreview events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// Adds a contact relationship, a contact relationship allows a contact to be connected to another entity.
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="contactId"></param>
        /// <param name="originatorType"></param>
        /// <param name="originatorId"></param>
        /// <param name="relationshipType"></param>
        /// <param name="relationshipId"></param>
        public void ContactRelationship(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            OriginatorType originatorType,
            string originatorId,
            RelationTypes relationshipType,
            string relationshipId)
        {
            // Links the contact to another entity by relationship type and id, records the
            // originator by type and id, then forwards.
            ContactRelationship info = new ContactRelationship();
            info.ContactId = contactId;
            info.EventId = eventId;
            info.ServerId = ServerId;
            info.SiteId = SiteId;
            info.TimezoneOffset = TimezoneOffset;
            info.UTCDateTime = UTCDateTime;
            info.OriginatorId = originatorId;
            info.OriginatorType = originatorType;
            info.RelationshipId = relationshipId;
            info.RelationshipType = relationshipType;

            this.ContactRelationship(info);
        }

        public void ContactRelationship(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            OriginatorType originatorType,
            string originatorId,
            RelationTypes relationshipType,
            string relationshipId)
        {
            // Forwards with 0 and the remaining arguments unchanged.
            this.ContactRelationship(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, contactId, originatorType, originatorId, relationshipType, relationshipId);
        }

        public void ContactRelationship(
            ContactRelationship dataInfo)
        {
            // Single delivery loop for ContactRelationship events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        public void ContactDisconnected(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string originator,
            DisconnectParty disconnectParty,
            int endReason)
        {
            // Without a mapped reason, MappedReason is set to Undefined. For example, endReason 3
            // yields EndReason 3 and MappedReason Undefined; the raw int is not translated here.
            ContactDisconnected info = new ContactDisconnected();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Originator = originator;
            info.DisconnectParty = disconnectParty;
            info.EndReason = endReason;
            info.MappedReason = MappedReason.Undefined;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactDisconnected(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string originator,
            DisconnectParty disconnectParty,
            int endReason,
            MappedReason mappedReason)
        {
            // Same as the overload above, but MappedReason comes from the caller instead of
            // defaulting to Undefined.
            ContactDisconnected info = new ContactDisconnected();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Originator = originator;
            info.DisconnectParty = disconnectParty;
            info.EndReason = endReason;
            info.MappedReason = mappedReason;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactDisconnected(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string Originator,
            DisconnectParty disconnectParty,
            int endReason)
        {
            // No event id: EventId is never assigned, and MappedReason is set to Undefined.
            ContactDisconnected info = new ContactDisconnected();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Originator = Originator;
            info.DisconnectParty = disconnectParty;
            info.EndReason = endReason;
            info.MappedReason = MappedReason.Undefined;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactDisconnected(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string Originator,
            DisconnectParty disconnectParty,
            int endReason,
            MappedReason mappedReason)
        {
            // No event id, with a caller-supplied MappedReason. This is the fourth separate copy
            // of the delivery loop for this event.
            ContactDisconnected info = new ContactDisconnected();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Originator = Originator;
            info.DisconnectParty = disconnectParty;
            info.EndReason = endReason;
            info.MappedReason = mappedReason;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactDisconnected(
            ContactDisconnected dataInfo)
        {
            // Sends a prepared ContactDisconnected to each pool as is.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void EMailContactOffered(
                    long eventId,
                    DateTime UTCDateTime,
                    TimeSpan TimezoneOffset,
                    string SiteId,
                    string ServerId,
                    string ContactId,
                    MediaType ContactType,
                    string destination,
                    string originator,
                    string activityId,
                    string campaignId,
                    string lowLevelInfo,
                    string subject)
        {
            // Adds the mail subject to the offered-contact fields and forwards to the object
            // overload for delivery.
            EMailContactOffered info = new EMailContactOffered();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactType = ContactType;
            info.Destination = destination;
            info.Originator = originator;
            info.Subject = subject;
            info.ActivityId = activityId;
            info.CampaignId = campaignId;
            this.EMailContactOffered(info);
        }

        public void EMailContactOffered(
                    DateTime UTCDateTime,
                    TimeSpan TimezoneOffset,
                    string SiteId,
                    string ServerId,
                    string ContactId,
                    MediaType ContactType,
                    string destination,
                    string originator,
                    string activityId,
                    string campaignId,
                    string lowLevelInfo,
                    string subject)
        {
            // Forwards with eventId 0 and the arguments in the same order.
            this.EMailContactOffered(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, ContactType, destination, originator, activityId, campaignId, lowLevelInfo, subject);
        }


        /// <summary>	
        /// This method is used to offer an email contact.	  
        /// </summary>		
        public void EMailContactOffered(
            EMailContactOffered dataInfo)
        {
            // Single delivery loop for EMailContactOffered events.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }


        /// <summary>	
        /// This method is used to offer a chat contact.	 
        /// </summary>
        /// <param name="eventId">
        /// Defines the event identification
        /// </param>
        /// <param name="UTCDateTime">
        /// Defines the time in UTC format when the event happened.
        /// </param>
        /// <param name="TimezoneOffset">
        /// Defines the timezone of the local node in regarding to UTC.
        /// </param> 
        /// <param name="SiteId">
        /// Identifies the site which made the event. 
        /// </param>
        /// <param name="ServerId">
        /// Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        /// <param name="ContactId"></param>
        /// <param name="ContactType"></param>
        /// <param name="destination"></param>
        /// <param name="originator"></param>
        /// <param name="activityId"></param>
        /// <param name="campaignId"></param>
        /// <remarks>
        /// Send a chat contact offered to server,   extended for adding the sides
        /// </remarks>
        public void ChatContactOffered(
                    long eventId,
                    DateTime UTCDateTime,
                    TimeSpan TimezoneOffset,
                    string SiteId,
                    string ServerId,
                    string ContactId,
                    MediaType ContactType,
                    string destination,
                    string originator,
                    string activityId,
                    string campaignId)
        {
            // Carries the chat contact's routing fields (destination, originator, activity and
            // campaign ids) and delivers directly to every pool.
            ChatContactOffered info = new ChatContactOffered();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactType = ContactType;
            info.Destination = destination;
            info.Originator = originator;
            info.ActivityId = activityId;
            info.CampaignId = campaignId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ChatContactOffered(
                    DateTime UTCDateTime,
                    TimeSpan TimezoneOffset,
                    string SiteId,
                    string ServerId,
                    string ContactId,
                    MediaType ContactType,
                    string destination,
                    string originator,
                    string activityId,
                    string campaignId)
        {
            // EventId is never assigned on this path.
            ChatContactOffered info = new ChatContactOffered();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactType = ContactType;
            info.Destination = destination;
            info.Originator = originator;
            info.ActivityId = activityId;
            info.CampaignId = campaignId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// This method is used to offer a chat contact.	 
        /// </summary>
        /// <param name="dataInfo">
        ///     eventId			:Defines the event identification
        ///     UTCDateTime		:Defines the time in UTC format when the event happened.    
        ///     timezoneOffset	:Defines the timezone of the local node in regarding to UTC. 
        ///     siteId			:Identifies the site which made the event. 
        ///     serverId		:Identifies the server which made the event (in a server site). (or 0 in an appliance site).
        /// </param>
        public void ChatContactOffered(
            ChatContactOffered dataInfo)
        {
            // Enqueues a caller-built ChatContactOffered on every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void SetLanguage(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string LangCode)
        {
            // Tags the contact with a language code copied as given, with no format check, and
            // delivers directly.
            SetLanguage info = new SetLanguage();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.LangCode = LangCode;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void SetLanguage(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string LangCode)
        {
            // Leaves EventId unassigned and delivers with its own loop.
            SetLanguage info = new SetLanguage();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.LangCode = LangCode;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void SetLanguage(
            SetLanguage dataInfo)
        {
            // Passes a prepared SetLanguage to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void SetCustomerId(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string customerId)
        {
            // Associates a customer id with the contact and delivers directly.
            SetCustomerId info = new SetCustomerId();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.CustomerId = customerId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void SetCustomerId(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string customerId)
        {
            // Same event with EventId unassigned.
            SetCustomerId info = new SetCustomerId();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.CustomerId = customerId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void SetCustomerId(
            SetCustomerId dataInfo)
        {
            // Enqueues a caller-built SetCustomerId on each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void SetContactListId(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string contactListId)
        {
            // Associates a contact-list id with the contact and delivers directly.
            SetContactListId info = new SetContactListId();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactListId = contactListId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void SetContactListId(
           DateTime UTCDateTime,
           TimeSpan TimezoneOffset,
           string SiteId,
           string ServerId,
           string ContactId,
           string contactListId)
        {
            // EventId is never assigned here.
            SetContactListId info = new SetContactListId();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.ContactListId = contactListId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void SetContactListId(
            SetContactListId dataInfo)
        {
            // Delivers a prepared SetContactListId to every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void SetUui(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string uui)
        {
            // Replaces the contact's UUI value in an event and forwards to the object overload,
            // unlike its neighbouring Set methods.
            SetUui info = new SetUui();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.UUI = uui;
            this.SetUui(info);
        }

        public void SetUui(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string uui)
        {
            // Calls the full overload with 0 as the event id.
            this.SetUui(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, uui);
        }

        public void SetUui(
            SetUui dataInfo)
        {
            // Single delivery loop for SetUui events.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Sends the IVR start message
        /// </summary>
        public void StartIVR(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string ivrId,
            bool isPostProcessor)
        {
            // Marks the start of an IVR session, with its IVR id and post-processor flag, and
            // delivers directly.
            StartIVR info = new StartIVR();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.IvrId = ivrId;
            info.IsPostProcessor = isPostProcessor;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Sends the IVR start message
        /// </summary>
        public void StartIVR(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string ivrId,
            bool isPostProcessor)
        {
            // EventId stays unassigned; the rest matches the overload above.
            StartIVR info = new StartIVR();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.IvrId = ivrId;
            info.IsPostProcessor = isPostProcessor;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }
        /// <summary>
        /// Sends the IVR start message
        /// </summary>
        public void StartIVR(
            StartIVR dataInfo)
        {
            // Sends a prepared StartIVR to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }
        /// <summary>
        /// Sends the IVR info message
        /// </summary>
        public void IVRInfo(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string ivrId,
            string property,
            string value)
        {
            // Reports one property and value pair for the IVR session. Both are strings passed
            // through unchanged, so one call carries exactly one pair.
            IVRInfo info = new IVRInfo();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.IvrId = ivrId;
            info.Property = property;
            info.Value = value;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }
        /// <summary>
        /// Sends the IVR info message
        /// </summary>
        public void IVRInfo(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string ivrId,
            string property,
            string value)
        {
            // Leaves EventId unassigned and runs its own loop.
            IVRInfo info = new IVRInfo();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.IvrId = ivrId;
            info.Property = property;
            info.Value = value;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }
        /// <summary>
        /// Sends the IVR info message
        /// </summary>
        public void IVRInfo(
            IVRInfo dataInfo)
        {
            // Enqueues a caller-built IVRInfo on every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }
        /// <summary>
        /// Sends the IVR end message
        /// </summary>
        public void EndIVR(
          long eventId,
          DateTime UTCDateTime,
          TimeSpan TimezoneOffset,
          string SiteId,
          string ServerId,
          string ContactId,
          string ivrId)
        {
            // Closes the IVR session identified by ivrId and delivers directly.
            EndIVR info = new EndIVR();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.IvrId = ivrId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }
        /// <summary>
        /// Sends the IVR end message
        /// </summary>
        public void EndIVR(
          DateTime UTCDateTime,
          TimeSpan TimezoneOffset,
          string SiteId,
          string ServerId,
          string ContactId,
          string ivrId)
        {
            // EventId is never assigned on this path.
            EndIVR info = new EndIVR();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.IvrId = ivrId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }
        /// <summary>
        /// Sends the IVR end message
        /// </summary>
        public void EndIVR(
          EndIVR dataInfo)
        {
            // Passes a prepared EndIVR to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void Enqueue(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int EstimatedWaiting,
            QueueType queueType,
            int representativeCount)
        {
            // Despite the shared name, this method raises a queue-entry event. The pools' own
            // Enqueue method, called in the loop, is what posts an event to a consumer.
            Enqueue info = new Enqueue();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.QueueId = QueueId;
            info.QueuePosition = QueuePosition;
            info.EstimatedWaiting = EstimatedWaiting;
            info.QueueType = queueType;
            info.RepresentativeCount = representativeCount;
            // Delivers the queue-entry event, with position, estimated waiting, queue type and
            // representative count, to every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void Enqueue(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int EstimatedWaiting,
            int representativeCount)
        {
            // Fills in QueueType.Standard when the caller gives no queue type.
            this.Enqueue(eventId, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, EstimatedWaiting, QueueType.Standard, representativeCount);
        }

        public void Enqueue(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int EstimatedWaiting,
            int representativeCount)
        {
            // No event id and no queue type: passes 0 and QueueType.Standard to the full overload.
            this.Enqueue(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, EstimatedWaiting, QueueType.Standard, representativeCount);
        }

        public void Enqueue(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int EstimatedWaiting,
            QueueType queueType,
            int representativeCount)
        {
            // No event id, but the caller's queue type is kept.
            this.Enqueue(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, EstimatedWaiting, queueType, representativeCount);
        }

        public void Enqueue(
            Enqueue dataInfo)
        {
            // Sends a prepared Enqueue event to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void QueuePositionChanged(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int BroadcastedQueuePosition,
            int EstimatedWaiting,
            int BroadcastedEstimatedWaiting,
            QueueType queueType,
            int representativeCount)
        {
            // Keeps the actual and broadcast queue positions and waiting estimates in separate
            // fields, so both sets of figures reach consumers side by side.
            QueuePositionChanged info = new QueuePositionChanged();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.QueuePosition = QueuePosition;
            info.BroadcastedQueuePosition = BroadcastedQueuePosition;
            info.EstimatedWaiting = EstimatedWaiting;
            info.BroadcastedEstimatedWaiting = BroadcastedEstimatedWaiting;
            info.QueueType = queueType;
            info.QueueId = QueueId;
            info.RepresentativeCount = representativeCount;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void QueuePositionChanged(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int BroadcastedQueuePosition,
            int EstimatedWaiting,
            int BroadcastedEstimatedWaiting,
            int representativeCount)
        {
            // Defaults the queue type to QueueType.Standard and forwards.
            this.QueuePositionChanged(eventId, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, BroadcastedQueuePosition, EstimatedWaiting, BroadcastedEstimatedWaiting, QueueType.Standard, representativeCount);
        }

        public void QueuePositionChanged(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int BroadcastedQueuePosition,
            int EstimatedWaiting,
            int BroadcastedEstimatedWaiting,
            QueueType queueType,
            int representativeCount)
        {
            // Forwards with 0 as the event id and the caller's queue type.
            this.QueuePositionChanged(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, BroadcastedQueuePosition, EstimatedWaiting, BroadcastedEstimatedWaiting, queueType, representativeCount);
        }

        public void QueuePositionChanged(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int BroadcastedQueuePosition,
            int EstimatedWaiting,
            int BroadcastedEstimatedWaiting,
            int representativeCount)
        {
            // Forwards with 0 as the event id and QueueType.Standard.
            this.QueuePositionChanged(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, BroadcastedQueuePosition, EstimatedWaiting, BroadcastedEstimatedWaiting, QueueType.Standard, representativeCount);
        }


        public void QueuePositionChanged(
            QueuePositionChanged dataInfo)
        {
            // Enqueues a prepared QueuePositionChanged on every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void Dequeue(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int BroadcastedQueuePosition,
            int EstimatedWaiting,
            int BroadcastedEstimatedWaiting,
            QueueType queueType,
            int representativeCount)
        {
            // Has the same fields as QueuePositionChanged; only the event type marks the contact
            // as leaving the queue.
            Dequeue info = new Dequeue();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.QueuePosition = QueuePosition;
            info.BroadcastedQueuePosition = BroadcastedQueuePosition;
            info.EstimatedWaiting = EstimatedWaiting;
            info.BroadcastedEstimatedWaiting = BroadcastedEstimatedWaiting;
            info.QueueId = QueueId;
            info.QueueType = queueType;
            info.RepresentativeCount = representativeCount;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void Dequeue(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int BroadcastedQueuePosition,
            int EstimatedWaiting,
            int BroadcastedEstimatedWaiting,
            int representativeCount)
        {
            // Supplies QueueType.Standard and forwards to the full overload.
            this.Dequeue(eventId, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, BroadcastedQueuePosition, EstimatedWaiting, BroadcastedEstimatedWaiting, QueueType.Standard, representativeCount);
        }


        public void Dequeue(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int BroadcastedQueuePosition,
            int EstimatedWaiting,
            int BroadcastedEstimatedWaiting,
            QueueType queueType,
            int representativeCount)
        {
            // Passes 0 as the event id with the caller's queue type.
            this.Dequeue(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, BroadcastedQueuePosition, EstimatedWaiting, BroadcastedEstimatedWaiting, queueType, representativeCount);
        }


        public void Dequeue(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string QueueId,
            int QueuePosition,
            int BroadcastedQueuePosition,
            int EstimatedWaiting,
            int BroadcastedEstimatedWaiting,
            int representativeCount)
        {
            // Passes 0 as the event id together with QueueType.Standard.
            this.Dequeue(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, QueueId, QueuePosition, BroadcastedQueuePosition, EstimatedWaiting, BroadcastedEstimatedWaiting, QueueType.Standard, representativeCount);
        }


        public void Dequeue(
            Dequeue dataInfo)
        {
            // Delivers a caller-built Dequeue to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }
        /// <summary>
        /// send info about the contact close in the system
        /// </summary>
        public void ActivityIsClosed(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            Reaction reaction,
            string reactionValue)
        {
            // Records the reaction and its value for the closed activity and delivers directly.
            ActivityIsClosed info = new ActivityIsClosed();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Reaction = reaction;
            info.ReactionValue = reactionValue;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }
        /// <summary>
        /// send info about the contact close in the system
        /// </summary>
        public void ActivityIsClosed(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            Reaction reaction,
            string reactionValue)
        {
            // EventId is never assigned here.
            ActivityIsClosed info = new ActivityIsClosed();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Reaction = reaction;
            info.ReactionValue = reactionValue;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }
        /// <summary>
        /// send data to the 3rd party process after the contact close in the system
        /// </summary>
        /// <param name="dataInfo"></param>
        public void ActivityIsClosed(
            ActivityIsClosed dataInfo)
        {
            // Sends a prepared ActivityIsClosed to every pool unchanged.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void Overflow(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            OriginatorType originatorType,
            string originatorId,
            OverflowCondition condition,
            string conditionValue,
            Reaction reaction,
            string reactionValue)
        {
            // Carries who triggered the overflow (originator type and id), the condition with its
            // value, and the reaction with its value, then delivers directly.
            Overflow info = new Overflow();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.OriginatorType = originatorType;
            info.OriginatorId = originatorId;
            info.Condition = condition;
            info.ConditionValue = conditionValue;
            info.Reaction = reaction;
            info.ReactionValue = reactionValue;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void Overflow(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            OriginatorType originatorType,
            string originatorId,
            OverflowCondition condition,
            string conditionValue,
            Reaction reaction,
            string reactionValue)
        {
            // Leaves EventId unassigned and delivers with its own loop.
            Overflow info = new Overflow();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.OriginatorType = originatorType;
            info.OriginatorId = originatorId;
            info.Condition = condition;
            info.ConditionValue = conditionValue;
            info.Reaction = reaction;
            info.ReactionValue = reactionValue;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void Overflow(
            Overflow dataInfo)
        {
            // Enqueues a prepared Overflow on each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void AgentProcessing(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string AgentId,
            string teamId)
        {
            // Names the agent handling the contact and the agent's team, and delivers directly.
            AgentProcessing info = new AgentProcessing();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.AgentId = AgentId;
            info.TeamId = teamId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void AgentProcessing(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string AgentId,
            string teamId)
        {
            // EventId is never assigned on this path.
            AgentProcessing info = new AgentProcessing();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.AgentId = AgentId;
            info.TeamId = teamId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void AgentProcessing(
            AgentProcessing dataInfo)
        {
            // Passes a caller-built AgentProcessing to every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void ContactInitiated(
             long eventId,
             DateTime UTCDateTime,
             TimeSpan timezoneOffset,
             string siteId,
             string serverId,
             string contactId,
             string agentId,
             string scriptId)
        {
            // Records the agent and script id that started the contact and delivers directly.
            ContactInitiated info = new ContactInitiated();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = timezoneOffset;
            info.SiteId = siteId;
            info.ServerId = serverId;
            info.ContactId = contactId;
            info.AgentId = agentId;
            info.ScriptId = scriptId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactInitiated(
             DateTime UTCDateTime,
             TimeSpan timezoneOffset,
             string siteId,
             string serverId,
             string contactId,
             string agentId,
             string scriptId)
        {
            // Same event with EventId unassigned.
            ContactInitiated info = new ContactInitiated();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = timezoneOffset;
            info.SiteId = siteId;
            info.ServerId = serverId;
            info.ContactId = contactId;
            info.AgentId = agentId;
            info.ScriptId = scriptId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactInitiated(
            ContactInitiated dataInfo)
        {
            // Delivers a prepared ContactInitiated to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void VoiceConference(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string contactId,
            string agentId,
            bool started,
            bool transferred)
        {
            // The started and transferred flags land in ConferenceStarted and Transferred; both
            // are copied as given, and every combination produces an event.
            VoiceConference info = new VoiceConference();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = timezoneOffset;
            info.SiteId = siteId;
            info.ServerId = serverId;
            info.ContactId = contactId;
            info.AgentId = agentId;
            info.ConferenceStarted = started;
            info.Transferred = transferred;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void VoiceConference(
            DateTime UTCDateTime,
            TimeSpan timezoneOffset,
            string siteId,
            string serverId,
            string contactId,
            string agentId,
            bool started,
            bool transferred)
        {
            // Leaves EventId unassigned and delivers with its own loop.
            VoiceConference info = new VoiceConference();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = timezoneOffset;
            info.SiteId = siteId;
            info.ServerId = serverId;
            info.ContactId = contactId;
            info.AgentId = agentId;
            info.ConferenceStarted = started;
            info.Transferred = transferred;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void VoiceConference(
            VoiceConference dataInfo)
        {
            // Enqueues a caller-built VoiceConference on every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void VoiceDisconnected(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string AgentId)
        {
            // Records the voice leg ending for the agent on the contact and delivers directly.
            VoiceDisconnected info = new VoiceDisconnected();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.AgentId = AgentId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void VoiceDisconnected(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string AgentId)
        {
            // EventId is never assigned here.
            VoiceDisconnected info = new VoiceDisconnected();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.AgentId = AgentId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void VoiceDisconnected(
             VoiceDisconnected dataInfo)
        {
            // Sends a prepared VoiceDisconnected to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void ContactTerminated(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string agentId)
        {
            // Names the agent on the terminated contact and delivers directly.
            ContactTerminated info = new ContactTerminated();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.AgentId = agentId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactTerminated(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string agentId)
        {
            // Same event with EventId unassigned.
            ContactTerminated info = new ContactTerminated();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.AgentId = agentId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactTerminated(
             ContactTerminated dataInfo)
        {
            // Delivers a prepared ContactTerminated to every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void ContactTopic(
             long eventId,
             DateTime UTCDateTime,
             TimeSpan TimezoneOffset,
             string SiteId,
             string ServerId,
             string ContactId,
             string topic,
             string value,
             OriginatorType originatorType,
             string originatorId,
             int positive,
             bool argued,
             bool isContactQualification)
        {
            // The value argument is stored in Comment, not in a property named Value. Positive is
            // an int copied unchanged, and argued and isContactQualification are flags.
            ContactTopic info = new ContactTopic();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Topic = topic;
            // A consumer looking for the topic's value must read Comment.
            info.Comment = value;
            info.OriginatorType = originatorType;
            info.OriginatorId = originatorId;
            info.Positive = positive;
            info.Argued = argued;
            info.IsContactQualification = isContactQualification;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactTopic(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string topic,
            string value,
            OriginatorType originatorType,
            string originatorId,
            int positive,
            bool argued,
            bool isContactQualification)
        {
            // EventId is never assigned on this path; value still goes to Comment.
            ContactTopic info = new ContactTopic();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Topic = topic;
            info.Comment = value;
            info.OriginatorType = originatorType;
            info.OriginatorId = originatorId;
            info.Positive = positive;
            info.Argued = argued;
            info.IsContactQualification = isContactQualification;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactTopic(
             ContactTopic dataInfo)
        {
            // Enqueues a prepared ContactTopic on each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void ContactQualification(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            int positive,
            bool argued,
            string contactQualificationId,
            OriginatorType originatorType,
            string originatorId,
            int action,
            int systemMapping,
            string parameters,
            string memo)
        {
            // Copies the qualification id, originator, the action and system-mapping ints,
            // parameters and memo exactly as given, then delivers directly.
            ContactQualification info = new ContactQualification();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Positive = positive;
            info.Argued = argued;
            info.ContactQualificationId = contactQualificationId;
            info.OriginatorId = originatorId;
            info.OriginatorType = originatorType;
            info.Action = action;
            info.SystemMapping = systemMapping;
            info.Parameters = parameters;
            info.Memo = memo;

            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void ContactQualification(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            int positive,
            bool argued,
            string contactQualificationId,
            OriginatorType originatorType,
            string originatorId,
            int action,
            int systemMapping,
            string parameters,
            string memo)
        {
            // Forwards with 0 as the event id and the remaining fourteen arguments unchanged.
            this.ContactQualification(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, positive, argued, contactQualificationId, originatorType, originatorId, action, systemMapping, parameters, memo);
        }

        public void ContactQualification(
            ContactQualification dataInfo)
        {
            // Sends a caller-built ContactQualification to every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void StartPhoneConsult(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string Destination,
            string ConsultationContactId)
        {
            // Links the main contact to the consultation contact and its destination, and delivers
            // directly.
            StartPhoneConsult info = new StartPhoneConsult();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Destination = Destination;
            info.ConsultationContactId = ConsultationContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void StartPhoneConsult(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string Destination,
            string ConsultationContactId)
        {
            // EventId stays unassigned here.
            StartPhoneConsult info = new StartPhoneConsult();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Destination = Destination;
            info.ConsultationContactId = ConsultationContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void StartPhoneConsult(
            StartPhoneConsult dataInfo)
        {
            // Delivers a prepared StartPhoneConsult to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Informs an End Consult form the agent
        /// </summary>
        public void EndConsult(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Identity-only event for the contact whose consult ended, delivered directly.
            EndConsult info = new EndConsult();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Informs an End Consult form the agent
        /// </summary>
        public void EndConsult(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Leaves EventId unassigned and delivers with its own loop.
            EndConsult info = new EndConsult();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Informs an End Consult form the agent
        /// </summary>
        public void EndConsult(
            EndConsult dataInfo)
        {
            // Enqueues a caller-built EndConsult on every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Informs that the chat contact should be sent auto reply to the user
        /// </summary>
        public void SendAutoReceive(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Identity-only event for the contact, delivered directly to every pool.
            SendAutoReceive info = new SendAutoReceive();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Informs that the chat contact should be sent auto reply to the user
        /// </summary>
        public void SendAutoReceive(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // EventId is never assigned on this path.
            SendAutoReceive info = new SendAutoReceive();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Informs that the chat contact should be sent auto reply to the user
        /// </summary>
        public void SendAutoReceive(
            SendAutoReceive dataInfo)
        {
            // Passes a prepared SendAutoReceive to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Informs the Chat Contact should be sent Auto Answer to the user
        /// </summary>
        public void SendAutoAnswer(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Same shape as SendAutoReceive; only the event type differs.
            SendAutoAnswer info = new SendAutoAnswer();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Informs the Chat Contact should be sent Auto Answer to the user
        /// </summary>
        public void SendAutoAnswer(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId)
        {
            // Same event with EventId unassigned.
            SendAutoAnswer info = new SendAutoAnswer();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        /// <summary>
        /// Informs the Chat Contact should be sent Auto Answer to the user
        /// </summary>
        public void SendAutoAnswer(
            SendAutoAnswer dataInfo)
        {
            // Delivers a prepared SendAutoAnswer to every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        /// <summary>
        /// Informs that a new consult was started for the contact
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="ContactId"></param>
        /// <param name="destination"></param>
        /// <param name="originator"></param>
        /// <param name="recordingId"></param>
        /// <param name="destinationIsInternal"></param>
        public void tempConsultNew(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string destination,
            string originator,
            string recordingId,
            bool destinationIsInternal)
        {
            // Records the consult destination, the originator, the recording id and whether the
            // destination is internal, and delivers directly.
            tempConsultNew info = new tempConsultNew();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Destination = destination;
            info.Originator = originator;
            info.RecordingId = recordingId;
            info.DestinationIsInternal = destinationIsInternal;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void tempConsultNew(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            string destination,
            string originator,
            string recordingId,
            bool destinationIsInternal
            )
        {
            // Forwards with 0, so the full overload's loop handles both entry points.
            this.tempConsultNew(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, destination, originator, recordingId, destinationIsInternal);
        }

        public void tempConsultNew(
            tempConsultNew dataInfo)
        {
            // Enqueues a caller-built tempConsultNew on each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void tempConsultProgress(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            bool connected,
            string consultedAgent)
        {
            // Reports whether the consult connected and which agent was consulted; both are copied
            // unchanged.
            tempConsultProgress info = new tempConsultProgress();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Connected = connected;
            info.ConsultedAgent = consultedAgent;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void tempConsultProgress(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            bool connected,
            string consultedAgent)
        {
            // EventId is never assigned here.
            tempConsultProgress info = new tempConsultProgress();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Connected = connected;
            info.ConsultedAgent = consultedAgent;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void tempConsultProgress(
            tempConsultProgress dataInfo)
        {
            // Sends a prepared tempConsultProgress to every pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void tempConsultEnd(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            bool transfer)
        {
            // The transfer flag records how the consult ended; both values produce an event.
            tempConsultEnd info = new tempConsultEnd();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Transfer = transfer;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void tempConsultEnd(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string ContactId,
            bool transfer)
        {
            // Leaves EventId unassigned and delivers with its own loop.
            tempConsultEnd info = new tempConsultEnd();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.Transfer = transfer;
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(info);
            }
        }

        public void tempConsultEnd(
            tempConsultEnd dataInfo)
        {
            // Delivers a caller-built tempConsultEnd to each pool.
            foreach (string id in m_QueueProcessing.Keys)
            {
                m_QueueProcessing[id].Enqueue(dataInfo);
            }
        }

        public void tempForwardRequest(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            string destination,
            string agentId)
        {
            // Records the forward destination and the requesting agent, then forwards to the
            // object overload.
            tempForwardRequest info = new tempForwardRequest();
            info.ContactId = contactId;
            info.EventId = eventId;
            info.ServerId = ServerId;
            info.SiteId = SiteId;
            info.TimezoneOffset = TimezoneOffset;
            info.UTCDateTime = UTCDateTime;
            info.Destination = destination;
            info.AgentId = agentId;

            this.tempForwardRequest(info);
        }

        public void tempForwardRequest(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            string destination,
            string agentId)
        {

            // Calls the full overload with 0 as the event id.
            this.tempForwardRequest(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, contactId, destination, agentId);
        }

        public void tempForwardRequest(
            tempForwardRequest dataInfo)
        {
            // Single delivery loop for tempForwardRequest events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        public void tempForwardResult(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            bool transfered,
            bool external)
        {


            // Copies the transferred and external flags onto the result event and forwards to the
            // object overload.
            tempForwardResult info = new tempForwardResult();
            info.ContactId = contactId;
            info.EventId = eventId;
            info.ServerId = ServerId;
            info.SiteId = SiteId;
            info.TimezoneOffset = TimezoneOffset;
            info.UTCDateTime = UTCDateTime;
            info.Transfered = transfered;
            info.External = external;
            this.tempForwardResult(info);


        }

        public void tempForwardResult(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            bool transfered,
            bool external)
        {
            // Forwards with 0 as the event id.
            this.tempForwardResult(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, contactId, transfered, external);
        }

        public void tempForwardResult(
            tempForwardResult dataInfo)
        {
            // Single delivery loop for tempForwardResult events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        public void ChatMessage(
             long eventId,
             DateTime UTCDateTime,
             TimeSpan TimezoneOffset,
             string SiteId,
             string ServerId,
             string contactId,
             string message,
             MessageEventType messageType,
             string originator,		    //the longkey that came the message to team
             string destination,		//the longkey that destination the message from team
             int flags)
        {
            // Copies the message text, message type, originator, destination and flags int, then
            // forwards to the object overload.
            ChatMessage info = new ChatMessage();
            info.ContactId = contactId;
            info.EventId = eventId;
            info.ServerId = ServerId;
            info.SiteId = SiteId;
            info.TimezoneOffset = TimezoneOffset;
            info.UTCDateTime = UTCDateTime;
            info.Message = message;
            info.Destination = destination;
            info.Originator = originator;
            info.Flags = flags;
            info.MessageType = messageType;

            this.ChatMessage(info);
        }

        public void ChatMessage(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string contactId,
            string message,
            MessageEventType messageType,
            string originator,
            string destination,
            int flags)
        {
            // Passes 0 as the event id and keeps the argument order.
            this.ChatMessage(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, contactId, message, messageType, originator, destination, flags);
        }

        public void ChatMessage(
            ChatMessage dataInfo)
        {
            // Single delivery loop for ChatMessage events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// send dialer information, with the action and time to the event server
        /// </summary>
        public void DialerAction(
             long eventId,
             DateTime UTCDateTime,
             TimeSpan TimezoneOffset,
             string SiteId,
             string ServerId,
             string ContactId,
             string triggerName,
             int action,
             DateTime time,
             string activityChange)
        {
            // Holds two times: UTCDateTime, the event's own timestamp, and Time, the separate time
            // argument given with the action. Both are copied unchanged.
            DialerAction info = new DialerAction();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = ContactId;
            info.TriggerName = triggerName;
            info.Action = action;
            info.Time = time;
            info.ActivityChange = activityChange;

            this.DialerAction(info);
        }

        /// <summary>
        /// send dialer information, with the action and time to the event server
        /// </summary>
        public void DialerAction(
             DateTime UTCDateTime,
             TimeSpan TimezoneOffset,
             string SiteId,
             string ServerId,
             string ContactId,
             string triggerName,
             int action,
             DateTime time,
             string activityChange)
        {
            // Forwards with 0 as the event id.
            this.DialerAction(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, ContactId, triggerName, action, time, activityChange);
        }

        /// <summary>
        /// send dialer information, with the action and time to the event server
        /// </summary>
        public void DialerAction(
            DialerAction dataInfo)
        {
            // Single delivery loop for DialerAction events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// send information about a event
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="user">User that do the event</param>
        /// <param name="id">id used to get the event</param>
        /// <param name="category">category of the event</param>
        /// <param name="type">tree of the event</param>
        /// <param name="message">description for the event</param>
        public void LogEvent(
        long eventId,
        DateTime UTCDateTime,
        TimeSpan TimezoneOffset,
        string SiteId,
        string ServerId,
        string user,
        string id,
        string category,
        int type,
        string message)
        {
            // The user argument goes to UserId and id to Id. Forwarding keeps a loop out of this
            // overload; a foreach variable named id would collide with this parameter.
            LogEvent info = new LogEvent();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.UserId = user;
            info.Id = id;
            info.Category = category;
            info.Type = type;
            info.Message = message;

            this.LogEvent(info);
        }

        /// <summary>
        /// send information about a event
        /// </summary>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="user">User that do the event</param>
        /// <param name="id">id used to get the event</param>
        /// <param name="category">category of the event</param>
        /// <param name="type">tree of the event</param>
        /// <param name="message">description for the event</param>
        public void LogEvent(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string user,
            string id,
            string category,
            int type,
            string message)
        {
            // Calls the full overload with 0 as the event id.
            this.LogEvent(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, user, id, category, type, message);
        }

        /// <summary>
        /// send information about a event
        /// </summary>
        /// <param name="dataInfo"></param>
        public void LogEvent(
            LogEvent dataInfo)
        {
            // Delivery loop for LogEvent events. Here id is the queue key, not the event's Id.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// send recording event
        /// </summary>
        public void RecordingEvent(
        long eventId,
        DateTime UTCDateTime,
        TimeSpan TimezoneOffset,
        string SiteId,
        string ServerId,
        string user,
        string contactId,
        string recordingId,
        int type)
        {
            // Ties a recording id and the acting user to the contact, with type as a raw int, then
            // forwards to the object overload.
            RecordingEvent info = new RecordingEvent();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.UserId = user;
            info.ContactId = contactId;
            info.RecordingId = recordingId;
            info.Type = type;

            this.RecordingEvent(info);
        }

        /// <summary>
        /// send recording event
        /// </summary>
        public void RecordingEvent(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string user,
            string contactId,
            string recordingId,
            int type)
        {
            // Forwards with 0 as the event id.
            this.RecordingEvent(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, user, contactId, recordingId, type);
        }

        /// <summary>
        /// send recording event
        /// </summary>
        /// <param name="dataInfo"></param>
        public void RecordingEvent(
            RecordingEvent dataInfo)
        {
            // Single delivery loop for RecordingEvent events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// send contact extra data info
        /// </summary>
        public void ContactExtraData(
         long eventId,
         string SiteId,
         string ServerId,
         string contactId,
         ContactExternalTypes contactType,
         string propertyName,
         object propertyValue)
        {
            // Unlike the other events, no UTCDateTime or TimezoneOffset is set here. The property
            // value is an object passed through untouched, so a consumer must handle any runtime
            // type.
            ContactExtraData info = new ContactExtraData();
            info.EventId = eventId;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.ContactId = contactId;
            info.ContactExternalType = contactType;
            info.PropertyName = propertyName;
            info.PropertyValue = propertyValue;

            this.ContactExtraData(info);
        }

        /// <summary>
        /// send contact extra data info
        /// </summary>
        public void ContactExtraData(
        string SiteId,
        string ServerId,
        string contactId,
        ContactExternalTypes contactType,
        string propertyName,
        object propertyValue)
        {
            // Supplies 0 as the event id and forwards.
            this.ContactExtraData(0, SiteId, ServerId, contactId, contactType, propertyName, propertyValue);
        }

        /// <summary>
        /// send contact extra data info
        /// </summary>
        public void ContactExtraData(
            ContactExtraData dataInfo)
        {
            // Single delivery loop for ContactExtraData events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// Sends the event server start or stop information of the communication server
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="isStarted">True if the communication started</param>
        public void EventserverStateChange(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            bool isStarted)
        {
            // Records whether the communication server started (true) or stopped (false), then
            // forwards to the object overload.
            EventserverStateChange info = new EventserverStateChange();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.IsStarted = isStarted;

            this.EventserverStateChange(info);
        }

        public void EventserverStateChange(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            bool isStarted)
        {
            // Forwards with 0 as the event id.
            this.EventserverStateChange(0, UTCDateTime, TimezoneOffset, SiteId, ServerId, isStarted);
        }

        /// <summary>
        /// Sends the event server start or stop information of the communication server
        /// </summary>
        /// <param name="dataInfo"></param>
        public void EventserverStateChange(
            EventserverStateChange dataInfo)
        {
            // Single delivery loop for EventserverStateChange events.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// Empty contact in the state machine that wasn't updated by longkey
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="Target"></param>
        public void StateMachineReset(
            long eventId,
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string Target)
        {
            // Names the target to reset and delivers directly rather than through the object
            // overload.
            StateMachineReset info = new StateMachineReset();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.Target = Target;

            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(info);
        }

        /// <summary>
        /// Empty contact in the state machine that wasn't updated by longkey
        /// </summary>		
        public void StateMachineReset(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            string Target)
        {
            // EventId is never assigned on this path.
            StateMachineReset info = new StateMachineReset();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.Target = Target;

            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(info);
        }

        /// <summary>
        /// Empty contact in the state machine that wasn't updated by longkey
        /// </summary>
        public void StateMachineReset(
            StateMachineReset dataInfo)
        {
            // Enqueues a prepared StateMachineReset on every pool.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        /// <summary>
        /// Send to the dispatchers the announcement that the contact should be update
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="item">Item that changes</param> 
        /// <param name="type">type of the change</param> 
        public void StateMachineSendDispatcher(
       long eventId,
       DateTime UTCDateTime,
       TimeSpan TimezoneOffset,
       string SiteId,
       string ServerId,
       DispatcherRefreshItem item,
       DispatcherRefreshType type)
        {
            // Carries the item that changed and the kind of change for the dispatchers, and
            // delivers directly.
            StateMachineSendDispatcher info = new StateMachineSendDispatcher();
            info.EventId = eventId;
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.Item = item;
            info.Type = type;

            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(info);
        }

        /// <summary>
        /// Send to the dispatchers the announcement that the contact should be update
        /// </summary>
        /// <param name="UTCDateTime"></param>
        /// <param name="TimezoneOffset"></param>
        /// <param name="SiteId"></param>
        /// <param name="ServerId"></param>
        /// <param name="item">Item that changes</param> 
        /// <param name="type">type of the change</param> 
        public void StateMachineSendDispatcher(
            DateTime UTCDateTime,
            TimeSpan TimezoneOffset,
            string SiteId,
            string ServerId,
            DispatcherRefreshItem item,
            DispatcherRefreshType type)
        {
            // Leaves EventId unassigned and delivers with its own loop.
            StateMachineSendDispatcher info = new StateMachineSendDispatcher();
            info.UTCDateTime = UTCDateTime;
            info.TimezoneOffset = TimezoneOffset;
            info.SiteId = SiteId;
            info.ServerId = ServerId;
            info.Item = item;
            info.Type = type;

            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(info);
        }

        /// <summary>
        /// Send to the dispatchers the announcement that the contact should be update
        /// </summary>
        /// <param name="dataInfo"></param>
        public void StateMachineSendDispatcher(
            StateMachineSendDispatcher dataInfo)
        {
            // Last delivery loop: a prepared StateMachineSendDispatcher goes to each pool in
            // sorted-id order.
            foreach (string id in m_QueueProcessing.Keys)
                m_QueueProcessing[id].Enqueue(dataInfo);
        }

        #endregion
    }
}
