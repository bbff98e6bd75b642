/*
 * Defines the agent and inbound supervision model. The V2 classes expose fields of a row by fixed
 * position through the base's raw-value helpers, and the older classes read the same positions
 * through index-based helpers. Per-item data classes each bundle five sub-objects created once.
 * Keyed collections look items up by key, create them on demand and raise change or remove events
 * while discarding handler exceptions. Converter factories turn numeric strings into numbers
 * scaled down by 100000. TRACE is defined so that the Trace.WriteLine call in the int converter is
 * compiled in.
 */
#define TRACE
#define TRACE
using System;
using System.Xml.Serialization;
using System.Globalization;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Collections.ObjectModel;
using System.Security.Policy;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Microsoft.JScript;
using Belnolia.Client;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// Typed view over one agent parameter row; the base receives this type and
    /// AgentParametersArray. Each getter converts the raw value at a fixed position (0 to 15), so
    /// the positions must keep matching the field order of the incoming data.
    /// </summary>
    public class AgentParametersV2 : BaseSupervisionObjectList
    {
        public AgentParametersV2()
            : base(typeof(AgentParametersV2), typeof(AgentParametersArray))
        {
        }


        public string AgentId
        {
            get
            {
                return StringValue(GetRawValue(0));
            }
        }
        public string Account
        {
            get
            {
                return StringValue(GetRawValue(1));
            }
        }
        public string Firstname
        {
            get
            {
                return StringValue(GetRawValue(2));
            }
        }
        public string Lastname
        {
            get
            {
                return StringValue(GetRawValue(3));
            }
        }
        public string SiteId
        {
            get
            {
                return StringValue(GetRawValue(4));
            }
        }
        public string Server
        {
            get
            {
                return StringValue(GetRawValue(5));
            }
        }
        public string TeamId
        {
            get
            {
                return StringValue(GetRawValue(6));
            }
        }
        public string PauseId
        {
            get
            {
                return StringValue(GetRawValue(7));
            }
        }
        public string PauseDescription
        {
            get
            {
                return StringValue(GetRawValue(8));
            }
        }
        public string Groupkey
        {
            get
            {
                return StringValue(GetRawValue(9));
            }
        }
        /// <summary>
        /// Active is converted as an int, not a bool, so callers compare it numerically.
        /// </summary>
        public int Active
        {
            get
            {
                return IntValue(GetRawValue(10));
            }
        }
        public DateTime LoginDateTime
        {
            get
            {
                return DateTimeValue(GetRawValue(11));
            }
        }
        /// <summary>
        /// The login time is exposed twice: position 11 as a DateTime and position 12 as an int,
        /// and each is converted independently.
        /// </summary>
        public int LoginDateTimeUtc
        {
            get
            {
                return IntValue(GetRawValue(12));
            }
        }
        public string IpAddress
        {
            get
            {
                return StringValue(GetRawValue(13));
            }
        }
        public string Extension
        {
            get
            {
                return StringValue(GetRawValue(14));
            }
        }
        public string SupGroup
        {
            get
            {
                return StringValue(GetRawValue(15));
            }
        }

    }


    /// <summary>
    /// Typed view over one agent realtime row with positions 0 to 14, built the same way as
    /// AgentParametersV2.
    /// </summary>
    public class AgentRealtimeV2 : BaseSupervisionObjectList
    {
        public AgentRealtimeV2()
            : base(typeof(AgentRealtimeV2), typeof(AgentRealtimeArray))
        {
            // Sets the base's sum type to Peak, while AgentParametersV2 leaves whatever the base
            // sets by default.
            m_SumType = SumTypes.Peak;

        }

        /// <summary>
        /// The status is available both as a number at position 0 and as text at position 1.
        /// </summary>
        public int StatusIndex
        {
            get
            {
                return IntValue(GetRawValue(0));
            }
        }
        public string Status
        {
            get
            {
                return StringValue(GetRawValue(1));
            }
        }
        public DateTime StatusStartTime
        {
            get
            {
                return DateTimeValue(GetRawValue(2));
            }
        }
        public string VoiceState
        {
            get
            {
                return StringValue(GetRawValue(3));
            }
        }
        /// <summary>
        /// Each channel has its state text followed by its availability flag: voice at 3/4, chat at
        /// 5/6 and email at 7/8.
        /// </summary>
        public bool VoiceAvailable
        {
            get
            {
                return BoolValue(GetRawValue(4));
            }
        }
        public string ChatState
        {
            get
            {
                return StringValue(GetRawValue(5));
            }
        }
        public bool ChatAvailable
        {
            get
            {
                return BoolValue(GetRawValue(6));
            }
        }
        public string EmailState
        {
            get
            {
                return StringValue(GetRawValue(7));
            }
        }
        public bool EmailAvailable
        {
            get
            {
                return BoolValue(GetRawValue(8));
            }
        }
        public int ListCurrentContactId
        {
            get
            {
                return IntValue(GetRawValue(9));
            }
        }
        public int ActiveContactId
        {
            get
            {
                return IntValue(GetRawValue(10));
            }
        }
        /// <summary>
        /// Positions 11 to 14 hold four integer counters; their meaning comes from the data source,
        /// not from this code.
        /// </summary>
        public int PerQueWaiting
        {
            get
            {
                return IntValue(GetRawValue(11));
            }
        }
        public int PerQueAbandoned
        {
            get
            {
                return IntValue(GetRawValue(12));
            }
        }
        public int PerQueProcessed
        {
            get
            {
                return IntValue(GetRawValue(13));
            }
        }
        public int PerQueEnQueue
        {
            get
            {
                return IntValue(GetRawValue(14));
            }
        }
    }





    /// <summary>
    /// Collection of AgentDataV2 items that also carries change and remove events for those items.
    /// </summary>
    public class AgentCollectionV2 : BaseItemCollectionV2<AgentDataV2>
    {
        public event AgentDataChangedDelegateV2 AgentDataChanged;
        public event AgentDataRemoveDelegateV2 AgentDataRemove;

        /// <summary>
        /// Does nothing without subscribers. Any exception from a handler is caught and dropped, so
        /// an update never fails because of a listener. Because multicast invocation stops at the
        /// first throwing handler, handlers subscribed after it are skipped for that call.
        /// </summary>
        internal void OnAgentDataChanged(AgentDataV2 agent)
        {
            if (AgentDataChanged != null)
            {
                try
                {
                    AgentDataChanged.Invoke(agent);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same guard and exception swallowing as OnAgentDataChanged, but only the agent id is
        /// passed because the item may no longer exist.
        /// </summary>
        internal void OnAgentDataRemove(string agentId)
        {
            if (AgentDataRemove != null)
            {
                try
                {
                    AgentDataRemove.Invoke(agentId);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Older typed view over the same sixteen agent parameter fields, reading each by index
    /// directly through the base's converters; the indices match AgentParametersV2.
    /// </summary>
    public class AgentParameters : BaseSupervisionObject<AgentParameters>
    {
        public string AgentId
        {
            get
            {
                return StringValue(0);
            }
        }
        public string Account
        {
            get
            {
                return StringValue(1);
            }
        }
        public string Firstname
        {
            get
            {
                return StringValue(2);
            }
        }
        public string Lastname
        {
            get
            {
                return StringValue(3);
            }
        }
        public string SiteId
        {
            get
            {
                return StringValue(4);
            }
        }
        public string Server
        {
            get
            {
                return StringValue(5);
            }
        }
        public string TeamId
        {
            get
            {
                return StringValue(6);
            }
        }
        public string PauseId
        {
            get
            {
                return StringValue(7);
            }
        }
        public string PauseDescription
        {
            get
            {
                return StringValue(8);
            }
        }
        public string Groupkey
        {
            get
            {
                return StringValue(9);
            }
        }
        public int Active
        {
            get
            {
                return IntValue(10);
            }
        }
        public DateTime LoginDateTime
        {
            get
            {
                return DateTimeValue(11);
            }
        }
        public int LoginDateTimeUtc      
        {
            get
            {
                return IntValue(12);
            }
        }
        public string IpAddress    
        {
            get
            {
                return StringValue(13);
            }
        }
        public string Extension      
        {
            get
            {
                return StringValue(14);
            }
        }
        public string SupGroup      
        {
            get
            {
                return StringValue(15);
            }
        }
    }

    /// <summary>
    /// Per-agent bundle of five sub-objects, each created with the instance and exposed without a
    /// setter. Callers therefore always get the same instances and update them in place instead of
    /// replacing them.
    /// </summary>
    public class AgentData : BaseItemData
    {
        private AgentParameters m_Parameters = new AgentParameters();
        public AgentParameters Parameters
        {
            get
            {
                return m_Parameters;
            }
        }
        private AgentRealtime m_RealTime = new AgentRealtime();
        public AgentRealtime RealTime
        {
            get
            {
                return m_RealTime;
            }
        }
        private AgentHistory m_History = new AgentHistory();
        public AgentHistory History
        {
            get
            {
                return m_History;
            }
        }
        private AgentProduction m_Production = new AgentProduction();
        public AgentProduction Production
        {
            get
            {
                return m_Production;
            }
        }
        private AgentPeriodProduction m_PeriodProduction = new AgentPeriodProduction();
        public AgentPeriodProduction PeriodProduction
        {
            get
            {
                return m_PeriodProduction;
            }
        }

        /// <summary>
        /// The parameterless constructor is the one BaseItemCollection.GetOrAdd uses through the
        /// new() constraint; that path sets the key afterwards.
        /// </summary>
        public AgentData()
        {
            Init();
        }
        /// <summary>
        /// Passes the key to BaseItemData; both constructors then run Init.
        /// </summary>
        public AgentData(string key)
            : base(key)
        {
            Init();
        }

        /// <summary>
        /// Shared construction hook for both constructors; it currently has no steps.
        /// </summary>
        void Init()
        {
        }
    }

    /// <summary>
    /// Inbound item bundle with the same five agent-typed sub-objects and the same constructor
    /// pattern as AgentData.
    /// </summary>
    public class InboundData : BaseItemData
    {

        private AgentParameters m_Parameters = new AgentParameters();
        public AgentParameters Parameters
        {
            get
            {
                return m_Parameters;
            }
        }
        private AgentRealtime m_RealTime = new AgentRealtime();
        public AgentRealtime RealTime
        {
            get
            {
                return m_RealTime;
            }
        }
        private AgentHistory m_History = new AgentHistory();
        public AgentHistory History
        {
            get
            {
                return m_History;
            }
        }
        private AgentProduction m_Production = new AgentProduction();
        public AgentProduction Production
        {
            get
            {
                return m_Production;
            }
        }
        private AgentPeriodProduction m_PeriodProduction = new AgentPeriodProduction();
        public AgentPeriodProduction PeriodProduction
        {
            get
            {
                return m_PeriodProduction;
            }
        }

        public InboundData() 
        {
            Init();
        }
        public InboundData(string key)
            : base(key)
        {
            Init();
        }

        void Init()
        {
        }

    }

    /// <summary>
    /// Keyed collection whose key is the item's m_Key. The new() constraint lets GetOrAdd build
    /// missing items itself.
    /// </summary>
    public class BaseItemCollection<TItem> : KeyedCollection<string, TItem>
           where TItem : BaseItemData, new()
    {
        /// <summary>
        /// KeyedCollection reads this key when an item is inserted. An item's m_Key must therefore
        /// be set before Add and left unchanged afterwards, or key lookups no longer find the item.
        /// </summary>
        protected override string GetKeyForItem(TItem item)
        {
            return item.m_Key;
        }

        /// <summary>
        /// Returns the existing item for the key, or creates one, stamps the key and adds it. The
        /// Contains check keeps Add from throwing on a duplicate key. The key has to be assigned
        /// before Add, because Add calls GetKeyForItem.
        /// </summary>
        internal TItem GetOrAdd(string key)
        {
            if (Contains(key))
                return this[key];
            TItem item = new TItem();

            item.m_Key = key;
            this.Add(item);

            return item;
        }
        /// <summary>
        /// Lookup without side effects: a missing key returns default(TItem), which is null because
        /// TItem derives from a class, so callers must check for null.
        /// </summary>
        public TItem Get(string key)
        {
            if (Contains(key))
                return this[key];
            return default(TItem);
        }
    }

    /// <summary>
    /// Agent collection with the same swallow-exceptions event pattern as AgentCollectionV2,
    /// raising the events by calling the delegates directly.
    /// </summary>
    public class AgentCollection : BaseItemCollection<AgentData>
    {
        public event AgentDataChangedDelegate AgentDataChanged;
        public event AgentDataRemoveDelegate AgentDataRemove;

        internal void OnAgentDataChanged(AgentData agent)
        {
            if (AgentDataChanged != null)
            {
                try
                {
                    AgentDataChanged(agent);
                }
                catch { }
            }
        }

        internal void OnAgentDataRemove(string agentId)
        {
            if (AgentDataRemove != null)
            {
                try
                {
                    AgentDataRemove(agentId);
                }
                catch { }
            }
        }
    }

    public class InboundCollection : BaseItemCollection<InboundData>
    {
        public event InboundDataChangedDelegate InboundDataChanged;

        /// <summary>
        /// A null check skips the call when there are no subscribers, and handler exceptions are
        /// caught and dropped.
        /// </summary>
        internal void OnInboundDataChanged(InboundData inbound)
        {
            if (InboundDataChanged != null)
            {
                try
                {
                    InboundDataChanged(inbound);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a new keyless InboundData with freshly constructed sub-objects and returns it.
        /// The items in the collection are neither read nor added to, so each call gives a separate
        /// instance.
        /// </summary>
        public InboundData GetTotal()
        {
            InboundData result = new InboundData();
            return result;
        }
    }

    /// <summary>
    /// Root model object that owns a single AgentCollection, created with the model and exposed
    /// read-only so every caller shares it.
    /// </summary>
    public class SupervisionModel
    {
        AgentCollection m_Agents = new AgentCollection();

        public SupervisionModel()
        {
        }

        public AgentCollection Agents
        {
            get
            {
                return m_Agents;
            }
        }
    }

    /// <summary>
    /// Parses with int.TryParse using the current culture, then scales by 100000 with integer
    /// division, which truncates toward zero. For example "250000" gives 2, "99999" gives 0 and
    /// "-150000" gives -1. The result is a boxed int.
    /// </summary>
    public class NumericToIntConverterFactory : SupervisionConverterFactory
    {
        public override Converter<string, object> GetConverter()
        {
            return x => 
            {
                int result;
                if (int.TryParse(x, out result))
                {
                    if (result == 0)
                        return 0;
                    return result / 100000;
                }
                else
                {
                    // Text that is not an integer, such as "1.5", a value outside the int range,
                    // or null, is written to the trace listeners under a fixed category, and
                    // int.MaxValue is returned as the result.
                    Trace.WriteLine(x, "xxxxxxxxx");
                    return int.MaxValue;
                }
            };
        }
    }

    /// <summary>
    /// Parses with the invariant culture and divides by 100000f, so "250000" gives 2.5. Because the
    /// conditional mixes 0 with a float, both branches box a float. Unlike the int version there is
    /// no fallback: malformed text throws FormatException and null throws ArgumentNullException.
    /// </summary>
    public class NumericToFloatConverterFactory : SupervisionConverterFactory
    {
        public override Converter<string, object> GetConverter()
        {
            return x => 
            {
                return float.Parse(x, CultureInfo.InvariantCulture) == 0 ? 0 : float.Parse(x, CultureInfo.InvariantCulture) / 100000f; 
            };
        }
    }

    /// <summary>
    /// Same as the float converter but in double precision: "123456" gives 1.23456, both branches
    /// box a double, and malformed or null input throws instead of returning a fallback.
    /// </summary>
    public class NumericToDoubleConverterFactory : SupervisionConverterFactory
    {
        public override Converter<string, object> GetConverter()
        {
            return x =>
            {
                return double.Parse(x, CultureInfo.InvariantCulture) == 0 ? 0 : double.Parse(x, CultureInfo.InvariantCulture) / 100000d;
            };
        }
    }
}
