/*
 * Extension methods on DispatcherClient that wrap named triggers in typed send and receive calls.
 * Each Set method chooses an item type, an item id and a fixed trigger id, then passes a payload
 * to TriggerItem. Each Register method subscribes to the same trigger id and unpacks that payload
 * into a typed delegate, so sender and receiver must agree on its layout: AgentMediaAvailability
 * sequences for availability, an object array led by the format string for warnings, and
 * positional values for finished contacts. Softphone network figures instead go into item data
 * through SetItemData and are read back with GetItemData when the trigger fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ZalriRex.Dispatcher
{
    public static class DispatcherExtensions
    {
        public static bool SetAgentAvailable(this DispatcherClient dispatcherClient, string agentId, IEnumerable<AgentMediaAvailability> availabilities)
        {
            const DispatcherItemTypes itemType = DispatcherItemTypes.Agent;
            // RegisterAgentAvailableHandler listens on this same trigger id, so the two must
            // change together.
            const string triggerId = "@@Available";
            // Null or empty input sends no trigger and returns false; otherwise the result is
            // whatever TriggerItem returns.
            if (availabilities != null && availabilities.Count() > 0)
                return dispatcherClient.TriggerItem(itemType, agentId, triggerId, availabilities);
            return false;
        }

        /// <summary>
        /// Wraps the single availability in a one-element array, so the payload has the same shape
        /// as in the sequence overload; a null availability returns false without triggering.
        /// </summary>
        public static bool SetAgentAvailable(this DispatcherClient dispatcherClient, string agentId, AgentMediaAvailability availability)
        {
            const DispatcherItemTypes itemType = DispatcherItemTypes.Agent;
            const string triggerId = "@@Available";
            if (availability != null)
                return dispatcherClient.TriggerItem(itemType, agentId, triggerId, new AgentMediaAvailability[] { availability });
            return false;
        }

        /*
         * Pair with SetAgentAvailable
         */
        public delegate void AgentAvailableHandlerDelegate(string agentId, IEnumerable<AgentMediaAvailability> availabilities);

        public static void RegisterAgentAvailableHandler(this DispatcherClient dispatcherClient, AgentAvailableHandlerDelegate agentAvailableHandlerDelegate)
        {
            const DispatcherItemTypes itemType = DispatcherItemTypes.Agent;
            const string triggerId = "@@Available";
            dispatcherClient.RegisterTriggerTarget(itemType, triggerId, (DispatcherItemTypes itemType_, string itemId, string triggerId_, Object parameters) =>
                {
                    agentAvailableHandlerDelegate.Invoke(itemId, parameters as IEnumerable<AgentMediaAvailability>);
                });
        }

        public delegate void AgentAvailableEventHandlerDelegate(DispatcherEventInfo eventInfo, IEnumerable<AgentMediaAvailability> availabilities);

        /// <summary>
        /// Registers by trigger id only, with no item type argument, and gives the handler the
        /// DispatcherEventInfo in place of a bare agent id; the payload conversion behaves as in
        /// the other overload.
        /// </summary>
        public static void RegisterAgentAvailableHandler(this DispatcherClient dispatcherClient, AgentAvailableEventHandlerDelegate agentAvailableHandlerDelegate)
        {
            const string triggerId = "@@Available";
            dispatcherClient.RegisterTriggerTarget(triggerId, (DispatcherEventInfo eventInfo, string key, Object parameters) =>
            {
                agentAvailableHandlerDelegate.Invoke(eventInfo, parameters as IEnumerable<AgentMediaAvailability>);
            });
        }

        public static bool SetIndirectAgentAvailable(this DispatcherClient dispatcherClient, string agentId, IEnumerable<AgentMediaAvailability> availabilities)
        {
            const DispatcherItemTypes itemType = DispatcherItemTypes.Agent;
            const string triggerId = "@@IndirectAvailable";
            if (availabilities != null && availabilities.Count() > 0)
                return dispatcherClient.TriggerItem(itemType, agentId, triggerId, availabilities);
            return false;
        }

        /// <summary>
        /// One-element array wrapper, as in the single-item SetAgentAvailable overload.
        /// </summary>
        public static bool SetIndirectAgentAvailable(this DispatcherClient dispatcherClient, string agentId, AgentMediaAvailability availability)
        {
            const DispatcherItemTypes itemType = DispatcherItemTypes.Agent;
            const string triggerId = "@@IndirectAvailable";
            if (availability != null)
                return dispatcherClient.TriggerItem(itemType, agentId, triggerId, new AgentMediaAvailability[] { availability });
            return false;
        }

        /// <summary>
        /// Reuses AgentAvailableHandlerDelegate, so the handler's arguments do not show whether the
        /// call is direct or indirect; only the trigger id it was registered on separates the two.
        /// </summary>
        public static void RegisterIndirectAgentAvailableHandler(this DispatcherClient dispatcherClient, AgentAvailableHandlerDelegate agentAvailableHandlerDelegate)
        {
            const DispatcherItemTypes itemType = DispatcherItemTypes.Agent;
            const string triggerId = "@@IndirectAvailable";
            dispatcherClient.RegisterTriggerTarget(itemType, triggerId, (DispatcherItemTypes itemType_, string itemId, string triggerId_, Object parameters) =>
            {
                agentAvailableHandlerDelegate.Invoke(itemId, parameters as IEnumerable<AgentMediaAvailability>);
            });
        }

   		public static bool SetAgentSoftphoneNetworkInfo(this DispatcherClient dispatcherClient, string agentId, string phoneSessionId,
           int qualityLevel, int avgInputBitRate, int avgOutputBitRate, int avgJitter, int maxJitter, int avgLoss, int maxLoss, bool intermediate)
        {
            const DispatcherItemTypes itemType = DispatcherItemTypes.Agent;
            const string triggerId = "@@AgentSoftphoneNetworkInfo";
            // Keys and values are matched by position, nine of each, from phoneSessionId under
            // "@@SoftphoneSessionId" to intermediate under "@@SoftphoneIntermediate". Adding a
            // figure means extending both arrays and the key lists in both handlers at matching
            // positions.
            bool store = dispatcherClient.SetItemData
            (
                itemType, agentId,
                new string[] { "@@SoftphoneSessionId", "@@SoftphoneQualityLevel",
                "@@SoftphoneAvgInputBitRate", "@@SoftphoneAvgOutputBitRate",
                "@@SoftphoneAvgJitter", "@@SoftphoneMaxJitter",
                "@@SoftphoneAvgLoss", "@@SoftphoneMaxLoss", "@@SoftphoneIntermediate" },
                new object[] { phoneSessionId,
                qualityLevel, avgInputBitRate, avgOutputBitRate, avgJitter, maxJitter, avgLoss, maxLoss, intermediate}
            );
            if (store)
            {
                // TriggerItem's result is ignored here; a failed trigger still returns true once
                // the data was stored.
                dispatcherClient.TriggerItem(itemType, agentId, triggerId, null);
                // The trace line lists every figure except the intermediate flag.
                Trace.WriteLine(string.Format("@@AgentSoftphoneNetworkInfo {0} {1} {2} {3} {4} {5} {6} {7}", phoneSessionId, qualityLevel, avgInputBitRate, avgOutputBitRate, avgJitter, maxJitter, avgLoss, maxLoss), "zzzzzzzzzzz");
            }
            return store;
        }

        public delegate void AgentSoftphoneNetworkInfoHandlerDelegate(string agentId,string contactId, string phoneSessionId,
           int qualityLevel, int avgInputBitRate, int avgOutputBitRate, int avgJitter, int maxJitter, int avgLoss, int maxLoss, bool intermediate);

        public static void RegisterAgentSoftphoneNetworkInfoHandler(this DispatcherClient dispatcherClient, AgentSoftphoneNetworkInfoHandlerDelegate agentSoftphoneNetworkInfoHandlerDelegate)
        {
            const string triggerId = "@@AgentSoftphoneNetworkInfo";
            dispatcherClient.RegisterTriggerTarget(triggerId, (DispatcherItemTypes itemType, string itemId, string triggerId_, Object parameters) =>
                {
                    var infoes = dispatcherClient.GetItemData(itemType, itemId,
                        new string[] { "@@SoftphoneSessionId", "@@SoftphoneQualityLevel",
                        "@@SoftphoneAvgInputBitRate", "@@SoftphoneAvgOutputBitRate",
                        "@@SoftphoneAvgJitter", "@@SoftphoneMaxJitter",
                        "@@SoftphoneAvgLoss", "@@SoftphoneMaxLoss", "@@ActiveContact", "@@SoftphoneIntermediate" });
                    // Indexes follow the key array: infoes[8] is "@@ActiveContact" and becomes the
                    // contact id, infoes[9] is the intermediate flag, and 0 to 7 map onto the
                    // session id and the numeric figures in order. The direct casts throw on a
                    // value of another type, and on null for the int and bool positions; a null
                    // string passes through.
                    agentSoftphoneNetworkInfoHandlerDelegate.Invoke(itemId,
                        (string)infoes[8],
                        (string)infoes[0],
                        (int)infoes[1],
                        (int)infoes[2],
                        (int)infoes[3],
                        (int)infoes[4],
                        (int)infoes[5],
                        (int)infoes[6],
                        (int)infoes[7],
                        (bool)infoes[9]);
                });
        }

        public delegate void AgentSoftphoneNetworkInfoEventHandlerDelegate(DispatcherEventInfo eventInfo, string contactId, string phoneSessionId,
           int qualityLevel, int avgInputBitRate, int avgOutputBitRate, int avgJitter, int maxJitter, int avgLoss, int maxLoss, bool intermediate);

        public static void RegisterAgentSoftphoneNetworkInfoHandler(this DispatcherClient dispatcherClient, AgentSoftphoneNetworkInfoEventHandlerDelegate agentSoftphoneNetworkInfoHandlerDelegate)
        {
            const string triggerId = "@@AgentSoftphoneNetworkInfo";
            dispatcherClient.RegisterTriggerTarget(triggerId, (DispatcherEventInfo eventInfo, string key, Object parameters) =>
            {
                // Same read and casts as the other overload, but the item type and id come from
                // the event's source instead of the callback arguments.
                var infoes = dispatcherClient.GetItemData(eventInfo.SourceType, eventInfo.SourceId,
                    new string[] { "@@SoftphoneSessionId", "@@SoftphoneQualityLevel",
                        "@@SoftphoneAvgInputBitRate", "@@SoftphoneAvgOutputBitRate",
                        "@@SoftphoneAvgJitter", "@@SoftphoneMaxJitter",
                        "@@SoftphoneAvgLoss", "@@SoftphoneMaxLoss", "@@ActiveContact", "@@SoftphoneIntermediate" });
                agentSoftphoneNetworkInfoHandlerDelegate.Invoke(eventInfo,
                    (string)infoes[8],
                    (string)infoes[0],
                    (int)infoes[1],
                    (int)infoes[2],
                    (int)infoes[3],
                    (int)infoes[4],
                    (int)infoes[5],
                    (int)infoes[6],
                    (int)infoes[7],
                    (bool)infoes[9]);
            });
        }

        /// <summary>
        /// Packs the format string first and its arguments after it into one object array on the
        /// agent item. Example: SetAgentWarning("a1", "Late {0}", 5) sends ["Late {0}", 5].
        /// </summary>
        public static bool SetAgentWarning(this DispatcherClient dispatcherClient, string agentId, string strFormat, params object[] objParams)
        {
            ArrayList paramList = new ArrayList();
            paramList.Add(strFormat);
            foreach (object obj in objParams) paramList.Add(obj);
            return dispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@Warning", paramList.ToArray());
        }

        /// <summary>
        /// Puts the target agent before the format string, giving [targetAgent, format, args...] on
        /// the service item. The handlers use the item type to know that this extra leading element
        /// is present. Example: targetAgent "a1", format "Queue {0}" and argument 3 give ["a1",
        /// "Queue {0}", 3].
        /// </summary>
        public static bool SetServiceWarning(this DispatcherClient dispatcherClient, string serviceId, string targetAgent, string strFormat, params object[] objParams)
        {
            ArrayList paramList = new ArrayList();
            paramList.Add(targetAgent);
            paramList.Add(strFormat);
            foreach (object obj in objParams) paramList.Add(obj);
            return dispatcherClient.TriggerItem(DispatcherItemTypes.Service, serviceId, "@@Warning", paramList.ToArray());
        }

        /*
         * Pair with SetAgentWarning
         */
        public delegate void WarningHandlerDelegate(string serviceId, string agentId, string warningFormat, params object[] warningParams);

        /// <summary>
        /// Branches on item type. For a service item the handler gets the item id as serviceId,
        /// element 0 as agentId, element 1 as the format and the rest as arguments; for any other
        /// type serviceId is null and the item id is the agent id. The payload from service "s1"
        /// above becomes ("s1", "a1", "Queue {0}", [3]).
        /// </summary>
        public static void RegisterWarningHandler(this DispatcherClient dispatcherClient, WarningHandlerDelegate warningHandlerDelegate)
        {
            dispatcherClient.RegisterTriggerTarget("@@Warning", (DispatcherItemTypes itemType, string itemId, string triggerId, Object parameters) =>
            {
                object[] objParams = parameters as object[];
                if (itemType == DispatcherItemTypes.Service)
                {
                    warningHandlerDelegate.Invoke(itemId, objParams[0] as string, objParams[1] as string, objParams.Skip(2).ToArray());
                }
                else
                {
                    warningHandlerDelegate.Invoke(null, itemId, objParams[0] as string, objParams.Skip(1).ToArray());
                }
            });
        }

        public delegate void WarningEventHandlerDelegate(DispatcherEventInfo eventInfo, string agentId, string warningFormat, params object[] warningParams);

        /// <summary>
        /// In the service branch element 0 becomes the agent id and the service id stays in the
        /// event info; in the agent branch the agent id is the event source id.
        /// </summary>
        public static void RegisterWarningHandler(this DispatcherClient dispatcherClient, WarningEventHandlerDelegate warningHandlerDelegate)
        {
            dispatcherClient.RegisterTriggerTarget("@@Warning", (DispatcherEventInfo eventInfo, string key, Object parameters) =>
            {
                object[] objParams = parameters as object[];
                if (eventInfo.SourceType == DispatcherItemTypes.Service)
                {
                    warningHandlerDelegate.Invoke(eventInfo, objParams[0] as string, objParams[1] as string, objParams.Skip(2).ToArray());
                }
                else
                {
                    // Agent warnings pass the event info as well.
                    warningHandlerDelegate.Invoke(eventInfo, eventInfo.SourceId, objParams[0] as string, objParams.Skip(1).ToArray());
                }
            });
        }

        /// <summary>
        /// Sends the qualification id and nine durations as one positional array on the contact
        /// item, with comDuration first and qualificationId second. The handlers read only the
        /// first three elements, so those three must keep their order and types.
        /// </summary>
        public static bool SetContactFinished(this DispatcherClient dispatcherClient, string contactId, TimeSpan comDuration, string qualificationId, TimeSpan enqueueDuration,
            TimeSpan wrapupDuration, TimeSpan previewDuration, TimeSpan onHoldDuration, TimeSpan queueDuration, TimeSpan onlineDuration, TimeSpan holdDuration)
        {
            return dispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@ContactFinished", new object[]{comDuration, qualificationId,
                enqueueDuration, wrapupDuration, previewDuration, onHoldDuration, queueDuration, onlineDuration, holdDuration});
        }

        /// <summary>
        /// Carries only the first three payload values plus the contact id; the other durations
        /// sent by SetContactFinished are not delivered.
        /// </summary>
        public delegate void ContactFinishedHandlerDelegate(string contactId, TimeSpan comDuration, string qualificationId, TimeSpan enqueueDuration);

        public static void RegisterContactFinishedHandler(this DispatcherClient dispatcherClient, ContactFinishedHandlerDelegate contactFinishedHandlerDelegate)
        {
            dispatcherClient.RegisterTriggerTarget("@@ContactFinished", (DispatcherItemTypes itemType, string itemId, string triggerId, Object parameters) =>
            {
                object[] objParams = parameters as object[];
                // At least three elements are needed; a shorter or non-array payload is traced and
                // dropped.
                if(objParams != null && objParams.Length > 2)
                {
                    // A failed cast and any exception thrown by the handler are both traced here
                    // instead of leaving the callback.
                    try
                    {
                        contactFinishedHandlerDelegate.Invoke(itemId, (TimeSpan)objParams[0], (string)objParams[1], (TimeSpan)objParams[2]);
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine(exception.ToString());
                    }
                }
                else
                {
                    Trace.WriteLine("@@ContactFinished parameters issue!");
                }
            });
        }

        public delegate void ContactFinishedEventHandlerDelegate(DispatcherEventInfo eventInfo, TimeSpan comDuration, string qualificationId, TimeSpan enqueueDuration);

        /// <summary>
        /// Same length check and exception handling as the item-id overload, delivering the
        /// DispatcherEventInfo in place of the contact id.
        /// </summary>
        public static void RegisterContactFinishedHandler(this DispatcherClient dispatcherClient, ContactFinishedEventHandlerDelegate contactFinishedEventHandlerDelegate)
        {
            dispatcherClient.RegisterTriggerTarget("@@ContactFinished", (DispatcherEventInfo eventInfo, string key, Object parameters) =>
            {
                object[] objParams = parameters as object[];
                if (objParams != null && objParams.Length > 2)
                {
                    try
                    {
                        contactFinishedEventHandlerDelegate.Invoke(eventInfo, (TimeSpan)objParams[0], (string)objParams[1], (TimeSpan)objParams[2]);
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine(exception.ToString());
                    }
                }
                else
                {
                    Trace.WriteLine("@@ContactFinished parameters issue!");
                }
            });
        }

        
    }
}
