/*
 * Defines serializable event objects, grouped into agent events and contact events, whose public
 * properties hold each event's data. Every event records when it was created and the local offset
 * from UTC at that moment. BaseEvent.EncodeParameter reads the runtime type's public properties by
 * reflection and builds a URL-encoded query string from them. Enum properties become their integer
 * values, and property names become integer codes from EventClassData when that enum has a member
 * of the same name. Events.DetailedInfo gives a plain readable dump of the same properties for
 * logs. A subclass only declares fields and properties, so anything it makes public is encoded
 * without further code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Data
{
    /// <summary>
    /// Root of every event: holds the identifier and a monitoring sink, and turns the public
    /// properties of whichever subclass is running into a query string.
    /// </summary>
    [Serializable]
    public abstract class BaseEvent
    {
        /// <summary>
        /// Serialized with the event but never written by EncodeParameter, which skips the EventId
        /// property by name.
        /// </summary>
        private long m_EventId;
        /// <summary>
        /// Marked NonSerialized because it points to a live logging object in the current
        /// AppDomain. Binary deserialization does not run constructors, so on a deserialized event
        /// this stays null and logging is silently skipped.
        /// </summary>
        [NonSerialized]
        private IMonitoring m_Monitoring;
        
        public BaseEvent()
        {
            // Reads the object stored under the "Monitoring" key of the AppDomain data slots. The
            // "as" cast yields null when nothing is stored or the object is not an IMonitoring,
            // which is why every logging call checks for null first.
            m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
        }

        public long EventId
        {
            get { return m_EventId; }
            set { m_EventId = value; }
        }
        /// <summary>
        /// Builds "name=value&amp;name=value" from every public property of the runtime type,
        /// inherited ones included, except the five base properties skipped below. Values are
        /// URL-encoded and names are not. Any failure outside the name lookup is logged and gives
        /// an empty string, so callers cannot tell a failure apart from an event with nothing to
        /// encode. Reflection does not promise any property order, so a consumer should match pairs
        /// by name and not by position.
        /// </summary>
        public string EncodeParameter()
        {
            try
            {
                string szReturn = "";
                // GetType() gives the concrete subclass, such as AgentReady, so its properties and
                // those of Events and BaseEvent all come back here.
                PropertyInfo[] thisclassproperties = this.GetType().GetProperties();
                for (int i = 0; i < thisclassproperties.Length; i++)
                {
                    // Timestamp, offset, site, server and id are left out of the string. Every
                    // other public property is included, including Enqueue.UTCDateTimeOverride,
                    // which is written as the DateTime's default ToString text.
                    if (thisclassproperties[i].Name != "UTCDateTime" &&
                        thisclassproperties[i].Name != "TimezoneOffset" &&
                        thisclassproperties[i].Name != "SiteId" &&
                        thisclassproperties[i].Name != "ServerId" &&
                        thisclassproperties[i].Name != "EventId")
                    {
                        string value;
                        // A null property, which in these classes can only be a string, is written
                        // as an empty value, for example "TeamId=", so the pair is still present.
                        if (thisclassproperties[i].GetValue(this, null) == null)
                            value = "";
                        else
                        {
                            // Each listed enum is unboxed to its own type and cast to int, so the
                            // number is sent and not the member name. An enum type missing from
                            // this list would fall through to ToString() and send its name. Other
                            // values use ToString(), so a bool becomes "True" or "False" and an
                            // int its decimal digits.
                            if (thisclassproperties[i].PropertyType == typeof(MediaType))
                                value = ((int)(MediaType)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(AmdResult))
                                value = ((int)(AmdResult)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(ContactExternalTypes))
                                value = ((int)(ContactExternalTypes)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(DisconnectParty))
                                value = ((int)(DisconnectParty)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(MappedReason))
                                value = ((int)(MappedReason)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(OriginatorType))
                                value = ((int)(OriginatorType)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(OverflowCondition))
                                value = ((int)(OverflowCondition)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(Reaction))
                                value = ((int)(Reaction)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(ContactHeldReason))
                                value = ((int)(ContactHeldReason)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(QueueType))
                                value = ((int)(QueueType)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(UserRoles))
                                value = ((int)(UserRoles)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(RelationTypes))
                                value = ((int)(RelationTypes)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(OutboundMode))
                                value = ((int)(OutboundMode)thisclassproperties[i].GetValue(this, null)).ToString();
                            else if (thisclassproperties[i].PropertyType == typeof(MessageEventType))
                                value = ((int)(MessageEventType)thisclassproperties[i].GetValue(this, null)).ToString();
                            else
                                value = thisclassproperties[i].GetValue(this, null).ToString();
                        }
                        // The key starts as the property name and is replaced by the number of the
                        // EventClassData member with the same name, if there is one.
                        string propname = thisclassproperties[i].Name;
                        try
                        {
                            // Enum.Parse here is case-sensitive and throws when no member has this
                            // exact name. Adding a property without a matching EventClassData
                            // member therefore sends the plain name and logs two warnings each
                            // time an event is encoded.
                            propname = ((int)Enum.Parse(typeof(EventClassData), propname)).ToString();
                        }
                        catch (Exception ex)
                        {                            
                            // The failed lookup is not fatal: the code logs it and carries on with
                            // the unconverted property name as the key.
                            if (m_Monitoring != null)
                            {
                                m_Monitoring.Log("WRN: converting property name " + propname + " to enum",
                                    "Events.EncodeParameter", MonitoringLevel.High);
                                m_Monitoring.Log(ex.ToString()
                                , "Events.EncodeParameter", MonitoringLevel.High);
                            }
                        }


                        // No separator before the first pair. After it, szReturn always holds at
                        // least "x=", so every later pair is joined with "&". Example: names left
                        // unconverted with AgentId "a1" and TeamId "t 2" give
                        // "AgentId=a1&TeamId=t+2", because HttpUtility.UrlEncode writes a space as
                        // "+".
                        if (szReturn == "")
                        {
                            szReturn = propname + "=" + HttpUtility.UrlEncode(value);
                        }
                        else
                        {
                            szReturn = szReturn + "&" + propname + "=" + HttpUtility.UrlEncode(value);
                        }
                    }
                }
                // An event with no property left after the exclusions, such as AgentLogout, still
                // encodes its inherited AgentId. Only a type with no extra public property at all
                // would give "".
                return szReturn;
            }
            catch (Exception ex)
            {
                // Covers any exception thrown by a getter or by formatting. It is logged at Error
                // level and any partly built string is thrown away.
                if (m_Monitoring != null)
                    m_Monitoring.Log(ex.ToString(), "Events.EncodeParameter", MonitoringLevel.Error);
                return "";
            }
        }
    }
    /// <summary>
    /// Adds the creation timestamp, the local UTC offset and the site and server identifiers.
    /// EncodeParameter skips all four, while DetailedInfo shows them.
    /// </summary>
    [Serializable]
    public abstract class Events : BaseEvent
    {
        /// <summary>
        /// NonSerialized, so a binary-deserialized event has DateTime.MinValue here (the
        /// constructor is not run) unless it is set again after arrival.
        /// </summary>
        [NonSerialized]
        private DateTime m_UTCDateTime;
        /// <summary>
        /// NonSerialized like the timestamp, so after binary deserialization it is TimeSpan.Zero
        /// until assigned.
        /// </summary>
        [NonSerialized]
        private TimeSpan m_TimezoneOffset;
        /// <summary>
        /// Unlike the time fields, site and server ids travel with a serialized event.
        /// </summary>
        private string m_SiteId;
        private string m_ServerId;

        public Events()
        {
            // Taken when the object is built. The field is set directly, so this first value does
            // not pass through the SqlDateTime conversion in the setter.
            m_UTCDateTime = DateTime.UtcNow;
            // The offset is worked out for the creation instant, so daylight-saving changes are
            // reflected in each event's own offset.
            m_TimezoneOffset = TimeZoneInfo.Local.GetUtcOffset(m_UTCDateTime);
        }
        public DateTime UTCDateTime
        {
            get { return m_UTCDateTime; }
            // Passing the value through SqlDateTime throws for dates outside the SQL Server
            // datetime range (years 1753 to 9999) and rounds to that type's 1/300-second
            // precision. A value read back can therefore differ by a few milliseconds from what
            // was assigned.
            set { m_UTCDateTime = new System.Data.SqlTypes.SqlDateTime(value).Value; }
        }
        public TimeSpan TimezoneOffset
        {
            get { return m_TimezoneOffset; }
            set { m_TimezoneOffset = value; }
        }
        public string SiteId
        {
            get { return m_SiteId; }
            set { m_SiteId = value; }
        }
        public string ServerId
        {
            get { return m_ServerId; }
            set { m_ServerId = value; }
        }
        /// <summary>
        /// Gives "Name: value" for each public instance property, joined with ";", for example
        /// "AgentId: a1;UTCDateTime: ...;EventId: 0". Unlike EncodeParameter, nothing is excluded,
        /// enums show their member names, and a null prints as an empty value.
        /// </summary>
        public string DetailedInfo()
        {
            Type eventType = this.GetType();
            List<string> props = new List<string>();
            // Public instance properties of the runtime type, inherited ones included, so base
            // fields such as SiteId and EventId appear along with the subclass's own.
            foreach (PropertyInfo property in eventType.GetProperties(
                                        BindingFlags.Instance
                                        | BindingFlags.Public
                                        | BindingFlags.GetProperty))
                props.Add(
                    string.Format("{0}: {1}", property.Name, property.GetValue(this)));
            // Values are not escaped, so a value that contains ";" cannot be told apart from a
            // separator.
            return string.Join(";", props);
        }
    }

    /// <summary>
    /// An event that carries only a contact identifier on top of the base Events data.
    /// </summary>
    [Serializable]
    public class ConactId : Events
    {
        private string m_ContactId;
        public string ContactId
        {
            get { return m_ContactId; }
            set { m_ContactId = value; }
        }
    }

    /// <summary>
    /// Base for events about an agent. AgentId is inherited, so every subclass encodes it with no
    /// code of its own.
    /// </summary>
    [Serializable]
    public abstract class AgentEvents : Events
    {
        private string m_AgentId;
        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }
    }

    /// <summary>
    /// Call-quality figures for a softphone session. EncodeParameter uses the property names
    /// (SoftphoneSessionId, SoftphoneQualityLevel and so on), not the field names, so those names
    /// are what must match EventClassData.
    /// </summary>
    [Serializable]
    public class AgentSoftphoneNetworkInfo : AgentEvents
    {
        private string m_ContactId;
        private string m_PhoneSessionId;
        private int m_QualityLevel;
        private int m_AvgInputBitRate;
        private int m_AvgOutputBitRate;
        private int m_AvgJitter;
        private int m_MaxJitter;
        private int m_AvgLoss;
        private int m_MaxLoss;
        /// <summary>
        /// Encoded as "True" or "False" through the general ToString path.
        /// </summary>
        private bool m_SoftphoneIntermediate;

        public string ContactId
        {
            get { return m_ContactId; }
            set { m_ContactId = value; }
        }
        public string SoftphoneSessionId
        {
            get { return m_PhoneSessionId; }
            set { m_PhoneSessionId = value; }
        }
        public int SoftphoneQualityLevel
        {
            get { return m_QualityLevel; }
            set { m_QualityLevel = value; }
        }
        public int SoftphoneAvgInputBitRate
        {
            get { return m_AvgInputBitRate; }
            set { m_AvgInputBitRate = value; }
        }
        public int SoftphoneAvgOutputBitRate
        {
            get { return m_AvgOutputBitRate; }
            set { m_AvgOutputBitRate = value; }
        }
        public int SoftphoneAvgJitter
        {
            get { return m_AvgJitter; }
            set { m_AvgJitter = value; }
        }
        public int SoftphoneMaxJitter
        {
            get { return m_MaxJitter; }
            set { m_MaxJitter = value; }
        }       
        public int SoftphoneAvgLoss
        {
            get { return m_AvgLoss; }
            set { m_AvgLoss = value; }
        }
        public int SoftphoneMaxLoss
        {
            get { return m_MaxLoss; }
            set { m_MaxLoss = value; }
        }
        public bool SoftphoneIntermediate
        {
            get { return m_SoftphoneIntermediate; }
            set { m_SoftphoneIntermediate = value; }
        }
    }
    /// <summary>
    /// Agent ready on one media channel within a team. Media is sent as its integer code because
    /// MediaType is one of the enums EncodeParameter casts.
    /// </summary>
    [Serializable]
    public class AgentReady : AgentEvents
    {
        private ZalriRex.MediaType m_Media;
        private string m_TeamId;

        public ZalriRex.MediaType Media
        {
            get { return m_Media; }
            set { m_Media = value; }
        }
        public string TeamId
        {
            get { return m_TeamId; }
            set { m_TeamId = value; }
        }

    }

    /// <summary>
    /// Has no team field. Only AgentId, Media and the base data are encoded.
    /// </summary>
    [Serializable]
    public class AgentNotReady : AgentEvents
    {
        private ZalriRex.MediaType m_Media;

        public ZalriRex.MediaType Media
        {
            get { return m_Media; }
            set { m_Media = value; }
        }
    }

    [Serializable]
    public class AgentSetPauseCodeId : AgentEvents
    {
        private string m_PauseReasonId;

        public string PauseReasonId
        {
            get { return m_PauseReasonId; }
            set { m_PauseReasonId = value; }
        }
    }

    [Serializable]
    public class AgentSetWaitingCodeId : AgentEvents
    {
        private string m_ReasonId;

        public string ReasonId
        {
            get { return m_ReasonId; }
            set { m_ReasonId = value; }
        }
    }

    /// <summary>
    /// Login data. UserRoles is cast to int by EncodeParameter, so a combined value is sent as a
    /// single number.
    /// </summary>
    [Serializable]
    public class AgentLogin : AgentEvents
    {
        private UserRoles m_UserRoles;
        private string m_Extension;
        private string m_IpAddress;

        public UserRoles UserRoles
        {
            get { return m_UserRoles; }
            set { m_UserRoles = value; }
        }
        public string Extension
        {
            get { return m_Extension; }
            set { m_Extension = value; }
        }
        public string IpAddress
        {
            get { return m_IpAddress; }
            set { m_IpAddress = value; }
        }
    }

    [Serializable]
    public class AgentActiveContact : AgentEvents
    {
        private string m_ContactId;

        public string ContactId
        {
            get { return m_ContactId; }
            set { m_ContactId = value; }
        }
    }

    /// <summary>
    /// Stored as a plain int, so it is encoded as its number with no enum mapping.
    /// </summary>
    [Serializable]
    public class AgentClientRoles : AgentEvents
    {
        private int m_ClientRoles;

        public int ClientRoles
        {
            get { return m_ClientRoles; }
            set { m_ClientRoles = value; }
        }
    }

    /// <summary>
    /// Has no fields of its own. Its encoded form carries only the inherited AgentId.
    /// </summary>
    [Serializable]
    public class AgentLogout : AgentEvents
    {
    }

    /// <summary>
    /// Ties the dialing agent to a contact and a team.
    /// </summary>
    [Serializable]
    public class AgentDialing : AgentEvents
    {
        private string m_ContactId;
        private string m_TeamId;

        public string ContactId
        {
            get { return m_ContactId; }
            set { m_ContactId = value; }
        }
       
        public string TeamId
        {
            get { return m_TeamId; }
            set { m_TeamId = value; }
        }

    }

    [Serializable]
    public class AgentUnreachable : AgentEvents
    {
        private string m_ContactId;

        public string ContactId
        {
            get { return m_ContactId; }
            set { m_ContactId = value; }
        }       
    }

    [Serializable]
    public class AgentTeamChange : AgentEvents
    {
        private string m_TeamId;

        public string TeamId
        {
            get { return m_TeamId; }
            set { m_TeamId = value; }
        }

    }

    /// <summary>
    /// The AgentId here is the one inherited from AgentEvents, and ContactId is declared locally,
    /// because this class does not derive from ContactEvents.
    /// </summary>
    [Serializable]
    public class MonitorWarning : AgentEvents
    {
        private string m_ContactId;

        public string ContactId
        {
            get { return m_ContactId; }
            set { m_ContactId = value; }
        }
    }

    /// <summary>
    /// SpiedAgentId names the agent being monitored, while the inherited AgentId holds the agent on
    /// whose behalf the event is raised.
    /// </summary>
    [Serializable]
    public class MonitorStart : AgentEvents
    {
        private string m_ContactId;
        private string m_SpiedAgentId;

        public string ContactId
        {
            get { return m_ContactId; }
            set { m_ContactId = value; }
        }
        public string SpiedAgentId
        {
            get { return m_SpiedAgentId; }
            set { m_SpiedAgentId = value; }
        }
    }

    /// <summary>
    /// Has no fields of its own, like the other stop and end events below, so it encodes only
    /// AgentId.
    /// </summary>
    [Serializable]
    public class MonitorEnd : AgentEvents
    {
    }

    [Serializable]
    public class VoiceListeningStart : AgentEvents
    {
        private string m_SpiedAgentId;

        public string SpiedAgentId
        {
            get { return m_SpiedAgentId; }
            set { m_SpiedAgentId = value; }
        }
    }

    [Serializable]
    public class VoiceListeningStop : AgentEvents
    {
    }

    [Serializable]
    public class ViewScreenStart : AgentEvents
    {

        private string m_SpiedAgentId;

        public string SpiedAgentId
        {
            get { return m_SpiedAgentId; }
            set { m_SpiedAgentId = value; }
        }
    }

    [Serializable]
    public class ViewScreenStop : AgentEvents
    {
    }

    /// <summary>
    /// RequestorSup is a free-text string and is sent URL-encoded like any other value.
    /// </summary>
    [Serializable]
    public class AddRecordingRequest : AgentEvents
    {
        private string m_RequestorSup;

        public string RequestorSup
        {
            get { return m_RequestorSup; }
            set { m_RequestorSup = value; }
        }
    }

    [Serializable]
    public class RemoveRecordingRequest : AgentEvents
    {
        private string m_RequestorSup;

        public string RequestorSup
        {
            get { return m_RequestorSup; }
            set { m_RequestorSup = value; }
        }
    }

    /// <summary>
    /// Base for events about a contact. ContactId is inherited, so each subclass encodes it with no
    /// code of its own.
    /// </summary>
    [Serializable]
    public abstract class ContactEvents : Events
    {
        private string m_ContactId;

        public string ContactId
        {
            get { return m_ContactId; }
            set { m_ContactId = value; }
        }
    }

    /// <summary>
    /// Destination and originator are free strings. DestinationIsInternal is sent as "True" or
    /// "False".
    /// </summary>
    [Serializable]
    public class tempConsultNew : ContactEvents
    {
        private string m_Destination;
        private string m_Originator;
        private string m_RecordingId;
        private bool m_DestinationIsInternal;

        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }
        public string Originator
        {
            get { return m_Originator; }
            set { m_Originator = value; }
        }
        public string RecordingId
        {
            get { return m_RecordingId; }
            set { m_RecordingId = value; }
        }
        public bool DestinationIsInternal
        {
            get { return m_DestinationIsInternal; }
            set { m_DestinationIsInternal = value; }
        }
    }

    [Serializable]
    public class tempConsultProgress : ContactEvents
    {
        private string m_ConsultedAgent;
        private bool m_Connected;

        public bool Connected
        {
            get { return m_Connected; }
            set { m_Connected = value; }
        }
        public string ConsultedAgent
        {
            get { return m_ConsultedAgent; }
            set { m_ConsultedAgent = value; }
        }
    }

    [Serializable]
    public class tempConsultEnd : ContactEvents
    {
        private bool m_Transfer;

        public bool Transfer
        {
            get { return m_Transfer; }
            set { m_Transfer = value; }
        }
    }

    /// <summary>
    /// Declares its own AgentId, because ContactEvents does not provide one. It is encoded under
    /// the same key name as AgentEvents.AgentId.
    /// </summary>
    [Serializable]
    public class tempForwardRequest : ContactEvents
    {
        private string m_Destination;
        private string m_AgentId;

        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }

        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }
    }

    [Serializable]
    public class tempForwardResult : ContactEvents
    {
        private bool m_Transfered;
        private bool m_External;

        public bool Transfered
        {
            get { return m_Transfered; }
            set { m_Transfered = value; }
        }
        public bool External
        {
            get { return m_External; }
            set { m_External = value; }
        }
    }

    /// <summary>
    /// A chat message within a contact. Message text is URL-encoded by EncodeParameter, so any
    /// characters are safe in the query string.
    /// </summary>
    [Serializable]
    public class ChatMessage : ContactEvents
    {
        private string m_Message;
        private MessageEventType m_MessageType;
        private string m_Destination;
        private string m_Originator;
        private int m_Flags;



        public string Message
        {
            get { return m_Message; }
            set { m_Message = value; }
        }
        /// <summary>
        /// MessageEventType is in EncodeParameter's enum list, so the message type is sent as an
        /// integer.
        /// </summary>
        public MessageEventType MessageType
        {
            get { return m_MessageType; }
            set { m_MessageType = value; }
        }
        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }
        public string Originator
        {
            get { return m_Originator; }
            set { m_Originator = value; }
        }
        /// <summary>
        /// Plain int, encoded as its decimal value with no interpretation in this code.
        /// </summary>
        public int Flags
        {
            get { return m_Flags; }
            set { m_Flags = value; }
        }
    }

    /// <summary>
    /// Answering-machine detection result. AmdResult is sent as its integer code, and AmdId links
    /// it to the matching AnswerMachineDetectionStart.
    /// </summary>
    [Serializable]
    public class AnswerMachineInfo : ContactEvents
    {
        private string m_Description;
        private AmdResult m_AmdResult;
        private string m_AmdId;

        public string AmdId
        {
            get { return m_AmdId; }
            set { m_AmdId = value; }
        }
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }
        public AmdResult AmdResult
        {
            get { return m_AmdResult; }
            set { m_AmdResult = value; }
        }
    }

    [Serializable]
    public class AnswerMachineDetectionStart : ContactEvents
    {
        private string m_AmdId;

        public string AmdId
        {
            get { return m_AmdId; }
            set { m_AmdId = value; }
        }
    }

    /// <summary>
    /// Voice contact offered to the system. The contact type starts as Voice but can be
    /// overwritten, and is encoded as an integer.
    /// </summary>
    [Serializable]
    public class PhoneContactOffered : ContactEvents
    {
        private MediaType m_ContactType = MediaType.Voice;
        private string m_Destination;
        private string m_Originator;
        private string m_UUI;
        private string m_ActivityId;
        private string m_LowLevelInfo;
        private string m_CampaignId;
        private string m_RecordingId;
        private string m_PluginId;

        public MediaType ContactType
        {
            get { return m_ContactType; }
            set { m_ContactType = value; }
        }
        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }
        public string Originator
        {
            get { return m_Originator; }
            set { m_Originator = value; }
        }
        public string UUI
        {
            get { return m_UUI; }
            set { m_UUI = value; }
        }
        public string ActivityId
        {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }
        }
        public string LowLevelInfo
        {
            get { return m_LowLevelInfo; }
            set { m_LowLevelInfo = value; }
        }
        public string CampaignId
        {
            get { return m_CampaignId; }
            set { m_CampaignId = value; }
        }
        public string RecordingId
        {
            get { return m_RecordingId; }
            set { m_RecordingId = value; }
        }
        public string PluginId
        {
            get { return m_PluginId; }
            set { m_PluginId = value; }
        }
    }

    [Serializable]
    public class PhoneContactAccepted : ContactEvents
    {
    }

    [Serializable]
    public class PhoneContactConnected : ContactEvents
    {
    }

    /// <summary>
    /// Role is a plain int, not an enum, so it is encoded as its number as it stands.
    /// </summary>
    [Serializable]
    public class PhoneContactReconnect : ContactEvents
    {
        private string m_DeviceDescription;
        private int m_Role;

        public string DeviceDescription
        {
            get { return m_DeviceDescription; }
            set { m_DeviceDescription = value; }
        }
        public int Role
        {
            get { return m_Role; }
            set { m_Role = value; }
        }
    }

    [Serializable]
    public class ContactPreview : ContactEvents
    {
        private string m_AgentId;

        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }
    }

    /// <summary>
    /// Outbound dial attempt. Unlike PhoneContactOffered, ContactType has no initializer, so it is
    /// the MediaType member with value 0 unless set.
    /// </summary>
    [Serializable]
    public class PhoneContactDialing : ContactEvents
    {
        private MediaType m_ContactType;
        private string m_Destination;
        private string m_Originator;
        private string m_UUI;
        private string m_ActivityId;
        private string m_LowLevelInfo;
        private string m_CampaignId;
        private string m_RecordingId;
        private OutboundMode m_DialingMode;
        private bool m_LockedDialing;
        private int m_DialReason;
        private bool m_EnquedCallback;
        private string m_PluginId;

        /// <summary>
        /// The key comes from the property name EnqueuedCallback, not from the field
        /// m_EnquedCallback, so EventClassData must use the property's spelling.
        /// </summary>
        public bool EnqueuedCallback
        {
            get { return m_EnquedCallback; }
            set { m_EnquedCallback = value; }
        }
        public MediaType ContactType
        {
            get { return m_ContactType; }
            set { m_ContactType = value; }
        }
        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }
        public string Originator
        {
            get { return m_Originator; }
            set { m_Originator = value; }
        }
        public string UUI
        {
            get { return m_UUI; }
            set { m_UUI = value; }
        }
        public string ActivityId
        {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }
        }
        public string LowLevelInfo
        {
            get { return m_LowLevelInfo; }
            set { m_LowLevelInfo = value; }
        }
        public string CampaignId
        {
            get { return m_CampaignId; }
            set { m_CampaignId = value; }
        }
        public string RecordingId
        {
            get { return m_RecordingId; }
            set { m_RecordingId = value; }
        }
        /// <summary>
        /// OutboundMode is in EncodeParameter's enum list, so the dialing mode is sent as its
        /// integer code.
        /// </summary>
        public OutboundMode DialingMode
        {
            get { return m_DialingMode; }
            set { m_DialingMode = value; }
        }
        public bool LockedDialing
        {
            get { return m_LockedDialing; }
            set { m_LockedDialing = value; }
        }
        /// <summary>
        /// Plain int with no enum mapping, unlike DialingMode and ContactType.
        /// </summary>
        public int DialReason
        {
            get { return m_DialReason; }
            set { m_DialReason = value; }
        }
        public string PluginId
        {
            get { return m_PluginId; }
            set { m_PluginId = value; }
        }
    }

    [Serializable]
    public class PhoneContactRinging : ContactEvents
    {
    }

    /// <summary>
    /// ContactHeldReason is cast to int when encoded.
    /// </summary>
    [Serializable]
    public class ContactHeld : ContactEvents
    {
        private ContactHeldReason m_ContactHeldReason;

        public ContactHeldReason ContactHeldReason
        {
            get { return m_ContactHeldReason; }
            set { m_ContactHeldReason = value; }
        }
    }

    /// <summary>
    /// Contact end data. DisconnectParty and MappedReason are sent as integer enum codes, and
    /// EndReason as a raw int.
    /// </summary>
    [Serializable]
    public class ContactDisconnected : ContactEvents
    {
        private string m_Originator;
        private DisconnectParty m_DisconnectParty;
        private int m_EndReason;
        private MappedReason m_MappedReason;

        public string Originator
        {
            get { return m_Originator; }
            set { m_Originator = value; }
        }
        public DisconnectParty DisconnectParty
        {
            get { return m_DisconnectParty; }
            set { m_DisconnectParty = value; }
        }
        public int EndReason
        {
            get { return m_EndReason; }
            set { m_EndReason = value; }
        }
        public MappedReason MappedReason
        {
            get { return m_MappedReason; }
            set { m_MappedReason = value; }
        }
    }

    [Serializable]
    public class EMailContactOffered : ContactEvents
    {
        /// <summary>
        /// Starts as Email so that an email offer reports the right media even when the caller
        /// never sets ContactType.
        /// </summary>
        private ZalriRex.MediaType m_ContactType = MediaType.Email;
        private string m_Destination;
        private string m_Originator;
        private string m_Subject;
        private string m_ActivityId;
        private string m_CampaignId;
        private string m_LowLevelInfo;
        private string m_PluginId;

        public ZalriRex.MediaType ContactType
        {
            get { return m_ContactType; }
            set { m_ContactType = value; }
        }
        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }
        public string Originator
        {
            get { return m_Originator; }
            set { m_Originator = value; }
        }
        public string Subject
        {
            get { return m_Subject; }
            set { m_Subject = value; }
        }
        public string ActivityId
        {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }
        }
        public string CampaignId
        {
            get { return m_CampaignId; }
            set { m_CampaignId = value; }
        }
        public string LowLevelInfo
        {
            get { return m_LowLevelInfo; }
            set { m_LowLevelInfo = value; }
        }
        public string PluginId
        {
            get { return m_PluginId; }
            set { m_PluginId = value; }
        }
    }

    [Serializable]
    public class ChatContactOffered : ContactEvents
    {
        /// <summary>
        /// Starts as Chat, for the same reason as the email offer's default.
        /// </summary>
        private ZalriRex.MediaType m_ContactType = MediaType.Chat;
        private string m_Destination;
        private string m_Originator;
        private string m_ActivityId;
        private string m_CampaignId;
        private string m_PluginId;

        public ZalriRex.MediaType ContactType
        {
            get { return m_ContactType; }
            set { m_ContactType = value; }
        }
        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }
        public string Originator
        {
            get { return m_Originator; }
            set { m_Originator = value; }
        }
        public string ActivityId
        {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }
        }
        public string CampaignId
        {
            get { return m_CampaignId; }
            set { m_CampaignId = value; }
        }
        public string PluginId
        {
            get { return m_PluginId; }
            set { m_PluginId = value; }
        }
    }

    [Serializable]
    public class SetCustomerId : ContactEvents
    {
        private string m_CustomerId;

        public string CustomerId
        {
            get { return m_CustomerId; }
            set { m_CustomerId = value; }
        }
    }

    [Serializable]
    public class SetContactListId : ContactEvents
    {
        private string m_ContactListId;

        public string ContactListId
        {
            get { return m_ContactListId; }
            set { m_ContactListId = value; }
        }
    }

    [Serializable]
    public class SetUui : ContactEvents
    {
        private string m_UUI;

        public string UUI
        {
            get { return m_UUI; }
            set { m_UUI = value; }
        }
    }

    [Serializable]
    public class SetLanguage : ContactEvents
    {
        private string m_LangCode;

        public string LangCode
        {
            get { return m_LangCode; }
            set { m_LangCode = value; }
        }
    }

    [Serializable]
    public class StartIVR : ContactEvents
    {
        private string m_IvrId;
        private bool m_IsPostProcessor;

        public string IvrId
        {
            get { return m_IvrId; }
            set { m_IvrId = value; }
        }
        public bool IsPostProcessor
        {
            get { return m_IsPostProcessor; }
            set { m_IsPostProcessor = value; }
        }
    }

    /// <summary>
    /// One key/value pair reported by an IVR run. The values are named Property and Value and get
    /// encoded under those keys, next to IvrId and ContactId.
    /// </summary>
    [Serializable]
    public class IVRInfo : ContactEvents
    {
        private string m_Property;
        private string m_Value;
        private string m_IvrId;

        public string IvrId
        {
            get { return m_IvrId; }
            set { m_IvrId = value; }
        }
        public string Property
        {
            get { return m_Property; }
            set { m_Property = value; }
        }
        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
    }

    [Serializable]
    public class EndIVR : ContactEvents
    {
        private string m_IvrId;

        public string IvrId
        {
            get { return m_IvrId; }
            set { m_IvrId = value; }
        }
    }

    /// <summary>
    /// Queue entry for a contact, with position, estimated wait and agent count as plain ints.
    /// </summary>
    [Serializable]
    public class Enqueue : ContactEvents
    {

        private string m_QueueId;
        private int m_QueuePosition;
        private int m_EstimatedWaiting;
        /// <summary>
        /// Starts as Standard and is sent as its integer code, because QueueType is in
        /// EncodeParameter's enum list.
        /// </summary>
        private QueueType m_QueueType = QueueType.Standard;
        private int m_RepresentativeCount = 0;
        private int m_Adjustment;
        /// <summary>
        /// Defaults to SqlDateTime.MinValue (1 January 1753), which fits in a SQL datetime column.
        /// The setter does no SqlDateTime conversion, unlike Events.UTCDateTime.
        /// </summary>
        private DateTime m_UTCDateTimeOverride = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
        public string QueueId
        {
            get { return m_QueueId; }
            set { m_QueueId = value; }
        }
        public int QueuePosition
        {
            get { return m_QueuePosition; }
            set { m_QueuePosition = value; }
        }
        public int EstimatedWaiting
        {
            get { return m_EstimatedWaiting; }
            set { m_EstimatedWaiting = value; }
        }
        public QueueType QueueType
        {
            get { return m_QueueType; }
            set { m_QueueType = value; }
        }
        public int RepresentativeCount
        {
            get { return m_RepresentativeCount; }
            set { m_RepresentativeCount = value; }
        }
        public int Adjustment
        {
            get { return m_Adjustment; }
            set { m_Adjustment = value; }
        }
        /// <summary>
        /// Not in EncodeParameter's exclusion list, so it is sent as the DateTime's default
        /// ToString text, which depends on the current culture.
        /// </summary>
        public DateTime UTCDateTimeOverride
        {
            get { return m_UTCDateTimeOverride; }
            set { m_UTCDateTimeOverride = value; }
        }
    }
}
