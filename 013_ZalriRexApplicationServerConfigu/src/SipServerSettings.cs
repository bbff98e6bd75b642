/*
 * Holds the settings of one SIP server domain, read from an XML node by Prepare and served through
 * read-only properties, plus lookups over its channels, credentials and trusted peers. Prepare
 * reads the scalar fields from attributes, each with a default. It clears a cached regular
 * expression only when its pattern text changed. It reconciles the channel and credential lists by
 * mark and sweep: invalidate all entries, validate or add those still named in the XML, then
 * unload and remove the rest. Most pattern properties build their Regex lazily on first read and
 * keep it until Prepare clears it. Until Prepare runs, every property returns its field's language
 * default (zero, false or null).
 */
using System;
using System.Net;
using System.Reflection;
using System.Xml;
using System.Collections;
using NCS.Core.Sip.Configuration;
using NCS.Server;
using System.Text;

using System.Text.RegularExpressions;

namespace ZalriRex.ApplicationServer.Configuration
{
    /// <summary>
    /// Adds SIP server options to the base domain settings and serves them through ICtiSettings.
    /// Prepare refreshes one instance in place, so channel and credential objects that already
    /// existed are reused across reloads rather than rebuilt.
    /// </summary>
    public class SipServerSettings : BaseDomainSettings, ICtiSettings
    {
        /// <summary>
        /// Only stores the channel container and sets the domain type to sip; every other field
        /// keeps its default until Prepare reads a configuration node. Prepare later asks the
        /// container for each channel key.
        /// </summary>
        public SipServerSettings(string key, ChannelSettingsContainer channelscontainer)
            : base(key)
        {            
            m_ChanContainer = channelscontainer;
            DomainType = "sip";
        }

        #region Persisted properties

        /// <summary>
        /// First name in the 'host' attribute, lowercased, so "HostA,HostB" gives "hosta". It stays
        /// null until Prepare runs. It becomes an empty string when the attribute is absent,
        /// because splitting an empty string yields one empty entry.
        /// </summary>
        public string FredOutgoingHostName
        {
            get
            {
                return m_FredOutgoingHostName;
            }
        }

        /// <summary>
        /// From 'mapexttoagtforblind', default false.
        /// </summary>
        public bool MapExtToAgtForBlind
        {
            get
            {
                return m_MapExtToAgtForBlind;
            }
        }

        /// <summary>
        /// Unlike the lazily built patterns below, this Regex is compiled inside Prepare itself. An
        /// empty 'hiddenanipattern' sets it to null. A pattern the Regex constructor rejects is
        /// ignored, so the value from the previous Prepare (or null) stays.
        /// </summary>
        public Regex HiddenAniPattern
        {
            get
            {
                return m_HiddenAniPattern;
            }
        }

        /// <summary>
        /// From 'inboundaffectassociationid', default false.
        /// </summary>
        public bool InboundAffectAssociationId
        {
            get
            {
                return m_InboundAffectAssociationId;
            }
        }

        /// <summary>
        /// From 'usesimplerefer', default true.
        /// </summary>
        public bool UseSimpleRefer
        {
            get
            {
                return m_UseSimpleRefer;
            }
        }

        /// <summary>
        /// Built on first read from the 'e1down' text and cached. An empty text returns null, and
        /// because null is never cached the emptiness check repeats on each read. A text the Regex
        /// constructor rejects throws to the caller on every read, since nothing gets cached.
        /// </summary>
        public Regex E1Down
        {
            get
            {
                if (m_E1DownRegex != null)
                    return m_E1DownRegex;
                if (String.IsNullOrEmpty(m_E1Down))
                    m_E1DownRegex = null;
                else
                    m_E1DownRegex = new Regex(m_E1Down);
                return m_E1DownRegex;
            }
        }
        /// <summary>
        /// Same lazy caching as E1Down. The text comes from 'busy', whose default ^486$ matches
        /// only the exact text "486".
        /// </summary>
        public Regex Busy
        {
            get
            {
                if (m_BusyRegex != null)
                    return m_BusyRegex;
                if (String.IsNullOrEmpty(m_Busy))
                    m_BusyRegex = null;
                else
                    m_BusyRegex = new Regex(m_Busy);
                return m_BusyRegex;
            }
        }
        /// <summary>
        /// Same lazy caching. The 'congestion' default is empty, so this returns null unless a
        /// pattern is configured.
        /// </summary>
        public Regex Congestion
        {
            get
            {
                if (m_CongestionRegex != null)
                    return m_CongestionRegex;
                if (String.IsNullOrEmpty(m_Congestion))
                    m_CongestionRegex = null;
                else
                    m_CongestionRegex = new Regex(m_Congestion);
                return m_CongestionRegex;
            }
        }
        /// <summary>
        /// Same lazy caching. The 'answeringmachine' default ^987$ matches only the exact text
        /// "987".
        /// </summary>
        public Regex AnsweringMachine
        {
            get
            {
                if (m_AnsweringMachineRegex != null)
                    return m_AnsweringMachineRegex;
                if (String.IsNullOrEmpty(m_AnsweringMachine))
                    m_AnsweringMachineRegex = null;
                else
                    m_AnsweringMachineRegex = new Regex(m_AnsweringMachine);
                return m_AnsweringMachineRegex;
            }
        }

        /// <summary>
        /// Same lazy caching. The 'noanswer' default ^487$|^603$ matches either "487" or "603"
        /// exactly, and nothing longer such as "4870".
        /// </summary>
        public Regex NoAnswer
        {
            get
            {
                if (m_NoAnswerRegex != null)
                    return m_NoAnswerRegex;
                if (String.IsNullOrEmpty(m_NoAnswer))
                    m_NoAnswerRegex = null;
                else
                    m_NoAnswerRegex = new Regex(m_NoAnswer);
                return m_NoAnswerRegex;
            }
        }

        /// <summary>
        /// Same lazy caching. The 'disturbed' default ^404$ matches only "404".
        /// </summary>
        public Regex Disturbed
        {
            get
            {
                if (m_DisturbedRegex != null)
                    return m_DisturbedRegex;
                if (String.IsNullOrEmpty(m_Disturbed))
                    m_DisturbedRegex = null;
                else
                    m_DisturbedRegex = new Regex(m_Disturbed);
                return m_DisturbedRegex;
            }
        }

        /// <summary>
        /// Same lazy caching. The 'dynamicagentstationvalidationrule' default is empty, so this
        /// returns null unless configured.
        /// </summary>
        public Regex DynamicAgentStationValidationRule
        {
            get
            {
                if (m_DynamicAgentStationValidationRuleRegex != null)
                    return m_DynamicAgentStationValidationRuleRegex;
                if (String.IsNullOrEmpty(m_DynamicAgentStationValidationRule))
                    m_DynamicAgentStationValidationRuleRegex = null;
                else
                    m_DynamicAgentStationValidationRuleRegex = new Regex(m_DynamicAgentStationValidationRule);
                return m_DynamicAgentStationValidationRuleRegex;
            }
        }

        /// <summary>
        /// Returned as plain text from 'dynamicagentstationvalidator'; nothing in this class loads
        /// or checks the named type.
        /// </summary>
        public string DynamicAgentStationValidator
        {
            get
            {
                return m_DynamicAgentStationValidator;
            }
        }

        /// <summary>
        /// Same lazy caching. Prepare resets the cache only when the 'invitedelayfilter' text
        /// differs from the last one, so an unchanged reload reuses the compiled Regex.
        /// </summary>
        public Regex InviteDelayFilter
        {
            get
            {
                if (m_InviteDelayFilterRegex != null)
                    return m_InviteDelayFilterRegex;
                if (String.IsNullOrEmpty(m_InviteDelayFilter))
                    m_InviteDelayFilterRegex = null;
                else
                    m_InviteDelayFilterRegex = new Regex(m_InviteDelayFilter);
                return m_InviteDelayFilterRegex;
            }
        }

        /// <summary>
        /// Same lazy caching and reset rule as InviteDelayFilter, for 'byedelayfilter'.
        /// </summary>
        public Regex ByeDelayFilter
        {
            get
            {
                if (m_ByeDelayFilterRegex != null)
                    return m_ByeDelayFilterRegex;
                if (String.IsNullOrEmpty(m_ByeDelayFilter))
                    m_ByeDelayFilterRegex = null;
                else
                    m_ByeDelayFilterRegex = new Regex(m_ByeDelayFilter);
                return m_ByeDelayFilterRegex;
            }
        }

        /// <summary>
        /// Same lazy caching and reset rule as InviteDelayFilter, for 'canceldelayfilter'.
        /// </summary>
        public Regex CancelDelayFilter
        {
            get
            {
                if (m_CancelDelayFilterRegex != null)
                    return m_CancelDelayFilterRegex;
                if (String.IsNullOrEmpty(m_CancelDelayFilter))
                    m_CancelDelayFilterRegex = null;
                else
                    m_CancelDelayFilterRegex = new Regex(m_CancelDelayFilter);
                return m_CancelDelayFilterRegex;
            }
        }

        /// <summary>
        /// From the attribute 'unknownendreasonisnoanswer', default true.
        /// </summary>
        public bool UnknownEndResaonIsNoAnswer
        {
            get
            {
                return m_UnknownEndResaonIsNoAnswer;
            }
        }

        /// <summary>
        /// From 'debug', default 1.
        /// </summary>
        public int Debug
        {
            get
            {
                return m_Debug;
            }
        }

        /// <summary>
        /// From 'pathmtu', default -1.
        /// </summary>
        public int PathMTU
        {
            get
            {
                return m_PathMTU;
            }
        }

        /// <summary>
        /// From 'maxinactivedialogduration', default 120.
        /// </summary>
        public int MaxInactiveDialogDuration
        {
            get
            {
                return m_MaxInactiveDialogDuration;
            }
        }

        /// <summary>
        /// From 'agentqueuesmaxwaitoverflow', default -1.
        /// </summary>
        public int AgentQueuesMaxWaitOverflow
        {
            get
            {
                return m_AgentQueuesMaxWaitOverflow;
            }
        }

        /// <summary>
        /// Backed by m_CheckValidDialog, read from 'validdialogcheck' with default 60.
        /// </summary>
        public int ValidDialogCheck
        {
            get
            {
                return m_CheckValidDialog;
            }
        }

        /// <summary>
        /// From 'dynamiccostresetinterval', default 3600.
        /// </summary>
        public int DynamicCostResetInterval
        {
            get
            {
                return m_DynamicCostResetInterval;
            }
        }

        /// <summary>
        /// From 'devicescleanupinterval', default 600.
        /// </summary>
        public int DevicesCleanUpInterval
        {
            get
            {
                return m_DevicesCleanUpInterval;
            }
        }

        /// <summary>
        /// From 'devicesunusedtime', default 3600.
        /// </summary>
        public int DevicesUnusedTime
        {
            get
            {
                return m_DevicesUnusedTime;
            }
        }

        /// <summary>
        /// From 'allowdynamiccost', default true.
        /// </summary>
        public bool AllowDynamicCost
        {
            get
            {
                return m_AllowDynamicCost;
            }
        }

        /// <summary>
        /// From 'consultationmodelisfull', default false.
        /// </summary>
        public bool ConsultationModelIsFull
        {
            get
            {
                return m_ConsultationModelIsFull;
            }
        }

        /// <summary>
        /// From 'consultedagentbecomesnotready', default false.
        /// </summary>
        public bool ConsultedAgentBecomesNotReady
        {
            get
            {
                return m_ConsultedAgentBecomesNotReady;
            }
        }

        /// <summary>
        /// From 'consultedagentmustbeready', default false.
        /// </summary>
        public bool ConsultedAgentMustBeReady
        {
            get
            {
                return m_ConsultedAgentMustBeReady;
            }
        }

        /// <summary>
        /// Raw text of 'consultedagentallowedstates', default empty; it is not parsed here.
        /// </summary>
        public string ConsultedAgentAllowedStates
        {
            get
            {
                return m_ConsultedAgentAllowedStates;
            }
        }

        /// <summary>
        /// From 'invitedelay', default 0. Like the other delays, it has no range check, so a
        /// negative configured value is returned as is.
        /// </summary>
        public int InviteDelay
        {
            get
            {
                return m_InviteDelay;
            }
        }

        /// <summary>
        /// From 'canceldelay', default 0.
        /// </summary>
        public int CancelDelay
        {
            get
            {
                return m_CancelDelay;
            }
        }

        /// <summary>
        /// From 'byedelay', default 0.
        /// </summary>
        public int ByeDelay
        {
            get
            {
                return m_ByeDelay;
            }
        }

        /// <summary>
        /// From 'donotcheckmaxchannels', default false.
        /// </summary>
        public bool DoNotCheckMaxChannels
        {
            get
            {
                return m_DoNotCheckMaxChannels;
            }
        }

        /// <summary>
        /// From 'stickyresources', default false.
        /// </summary>
        public bool StickyResources
        {
            get
            {
                return m_StickyResources;
            }
        }

        /// <summary>
        /// From 'dropconnectiononpause', default false.
        /// </summary>
        public bool DropConnectionOnPause
        {
            get
            {
                return m_DropConnectionOnPause;
            }
        }

        /// <summary>
        /// From 'stoprecordingonexternaltransfer', default false.
        /// </summary>
        public bool StopRecordingOnExternalTransfer
        {
            get
            {
                return m_StopRecordingOnExternalTransfer;
            }
        }

        /// <summary>
        /// From 't1', default 500. None of the timer values T1, T2, T4 or Timer D is range checked,
        /// so zero or negative values pass through unchanged.
        /// </summary>
        public int T1
        {
            get
            {
                return m_T1;
            }
        }

        /// <summary>
        /// From 't2', default 4000.
        /// </summary>
        public int T2
        {
            get
            {
                return m_T2;
            }
        }

        /// <summary>
        /// From 't4', default 5000.
        /// </summary>
        public int T4
        {
            get
            {
                return m_T4;
            }
        }

        /// <summary>
        /// From 'timerd', default 32000.
        /// </summary>
        public int TimerDValue
        {
            get
            {
                return m_TimerDValue;
            }
        }

        /// <summary>
        /// From 'dtmfslength', default 500.
        /// </summary>
        public int DtmfsLength
        {
            get
            {
                return m_DtmfsLength;
            }
        }

        /// <summary>
        /// From 'defaultregistrarexpiration', default 600.
        /// </summary>
        public int DefaultRegistrarExpiration
        {
            get
            {
                return m_DefaultRegistrarExpiration;
            }
        }

        /// <summary>
        /// From 'forceregistrarexpiration', default -1.
        /// </summary>
        public int ForceRegistrarExpiration
        {
            get
            {
                return m_ForceRegistrarExpiration;
            }
        }

        /// <summary>
        /// From 'registrarexpirationdeviation', default 0.
        /// </summary>
        public int RegistrarExpirationDeviation
        {
            get
            {
                return m_RegistrarExpirationDeviation;
            }
        }

        /// <summary>
        /// From 'minregistrarexpiration', default 10. It is not compared here with the default
        /// expiration, so a configured minimum above the default is kept as is.
        /// </summary>
        public int MinRegistrarExpiration
        {
            get
            {
                return m_MinRegistrarExpiration;
            }
        }

        /// <summary>
        /// From 'defaultsubscribeexpiration', default 600.
        /// </summary>
        public int DefaultSubscribeExpiration
        {
            get
            {
                return m_DefaultSubscribeExpiration;
            }
        }

        /// <summary>
        /// From 'minsubscribeexpiration', default 10.
        /// </summary>
        public int MinSubscribeExpiration
        {
            get
            {
                return m_MinSubscribeExpiration;
            }
        }

        /// <summary>
        /// From 'transportlayersenderthreads', default 8.
        /// </summary>
        public int TransportLayerSenderThreads
        {
            get
            {
                return m_TransportLayerSenderThreads;
            }
        }            

        /// <summary>
        /// From 'controllertype', default empty.
        /// </summary>
        public string ControllerType
        {
            get
            {
                return m_ControllerType;
            }
        }

        /// <summary>
        /// From 'ringbackresource', default false.
        /// </summary>
        public bool RingbackResource
        {
            get
            {
                return m_RingbackResource;
            }
        }

        /// <summary>
        /// From 'adminconnection', default empty.
        /// </summary>
        public string AdminConnection
        {
            get
            {
                return m_AdminConnection;
            }
        }

        /// <summary>
        /// From 'eventshippingtype', default empty.
        /// </summary>
        public string EventShippingType
        {
            get
            {
                return m_EventShippingType;
            }
        }

        /// <summary>
        /// Not read from the XML: returns the base class Key, so Prepare cannot change it.
        /// </summary>
        public string ServerId
        {
            get
            {
                return Key;
            }
        }

        /// <summary>
        /// From 'siteid', default empty.
        /// </summary>
        public string SiteId
        {
            get
            {
                return m_SiteId;
            }
        }

        /// <summary>
        /// From 'defaultdonewcallsuffix'. Prepare also copies this value into the AppDomain data
        /// store each time it runs.
        /// </summary>
        public string DefaultDoNewCallSuffix
        {
            get
            {
                return m_DefaultDoNewCallSuffix;
            }
        }

        /// <summary>
        /// From 'initialconnector', default empty.
        /// </summary>
        public string InitialConnector
        {
            get
            {
                return m_InitialConnector;
            }
        }

        /// <summary>
        /// From 'preconnection', default empty.
        /// </summary>
        public string PreConnection
        {
            get
            {
                return m_PreConnection;
            }
        }

        /// <summary>
        /// From 'agentconnectiontimeout', default 15000.
        /// </summary>
        public int AgentConnectionTimeout
        {
            get
            {
                return m_AgentConnectionTimeout;
            }
        }

        /// <summary>
        /// From 'generatedummyringbackdelay', default -1.
        /// </summary>
        public int GenerateDummyRingbackDelay
        {
            get
            {
                return m_GenerateDummyRingbackDelay;
            }
        }

        /// <summary>
        /// From 'mainconnectiontimeout', default 20000.
        /// </summary>
        public int MainConnectionTimeout
        {
            get
            {
                return m_MainConnectionTimeout;
            }
        }

        /// <summary>
        /// From 'minimumconnectiontimeoutbeforering', default 0.
        /// </summary>
        public int MinimumConnectionTimeoutBeforeRing
        {
            get
            {
                return m_MinimumConnectionTimeoutBeforeRing;
            }
        }


        /// <summary>
        /// Time to wait before sending a monGroup update event so that
        /// we avoid avanlanches of monGroup updates
        /// </summary>
        public int SendMonGroupDelay
        {
            // Read from 'sendmongroupdelay' with default 1000. Unlike the queue music delays it is
            // not clamped, so a negative value is returned as configured.
            get
            {
                return m_SendMonGroupDelay;
            }
        }
        /// <summary>
        /// Min duration, in seconds, of established calls 
        /// for inbound calls simply disconnected before being established
        /// </summary>
        public int MinimumRingDuration
        {
            // Read from 'minimumringduration' with default -1.
            get
            {
                return m_MinimumRingDuration;
            }
        }

        /// <summary>
        /// Raw text of 'ringtimeamd', default empty.
        /// </summary>
        public string RingTimeAmd
        {
            get
            {
                return m_RingTimeAmd;
            }
        }

        /// <summary>
        /// From 'inboundqueuemusicdelay', default 250. It is never negative after Prepare, because
        /// a configured -50 is clamped to 0.
        /// </summary>
        public int InboundQueueMusicDelay
        {
            get
            {
                return m_InboundQueueMusicDelay;
            }
        }

        /// <summary>
        /// From 'overflowdisconnectcode', held as an int with default 404.
        /// </summary>
        public int OverflowDisconnectCode
        {
            get
            {
                return m_OverflowDisconnectCode;
            }
        }

        /// <summary>
        /// From 'outboundqueuemusicdelay', default 250, clamped to 0 like the inbound delay.
        /// </summary>
        public int OutboundQueueMusicDelay
        {
            get
            {
                return m_OutboundQueueMusicDelay;
            }
        }

        /// <summary>
        /// From 'securemanualcalls', default true.
        /// </summary>
        public bool SecureManualCalls
        {
            get
            {
                return m_SecureManualCalls;
            }
        }

        /// <summary>
        /// Backed by m_SecurePersonalCalls, which Prepare reads from 'securetargetedcalls' with
        /// default true.
        /// </summary>
        public bool SecureTargetedCalls
        {
            get
            {
                return m_SecurePersonalCalls;
            }
        }

        /// <summary>
        /// From 'cachecredentials', default false.
        /// </summary>
        public bool CacheCredentials
        {
            get
            {
                return m_CacheCredentials;
            }
        }

        /// <summary>
        /// From 'hangupcausecodeheader', default empty.
        /// </summary>
        public string HangupCauseCodeHeader
        {
            get
            {
                return m_HangupCauseCodeHeader;
            }
        }

        /// <summary>
        /// From 'tracemissinghangupcausecodeheader', default false.
        /// </summary>
        public bool TraceMissingHangupCauseCodeHeader
        {
            get
            {
                return m_TraceMissingHangupCauseCodeHeader;
            }
        }

        /// <summary>
        /// From 'registrationaddress', default empty.
        /// </summary>
        public string RegistrationAddress
        {
            get
            {
                return m_RegistrationAddress;
            }
        }

        /// <summary>
        /// From 'postrecordedconversationcommand', default empty.
        /// </summary>
        public string PostRecordedConversationCommand
        {
            get
            {
                return m_PostRecordedConversationCommand;
            }
        }        

        /// <summary>
        /// From 'registrationfrequency', default 600.
        /// </summary>
        public int RegistrationFrequency
        {
            get
            {
                return m_RegistrationFrequency;
            }
        }

        /// <summary>
        /// True only when 'preferedtransfermethod' is exactly "refer". The comparison is case
        /// sensitive, so "REFER" gives false. The default "invite" also gives false.
        /// </summary>
        public bool ReferIsPrefered
        {
            get
            {
                return m_ReferIsPrefered;
            }
        }

        /// <summary>
        /// Comma-separated prefix list from 'contactreplacefornat'; NeedContactReplacement matches
        /// against it.
        /// </summary>
        public string ContactReplaceForNat
        {
            get
            {
                return m_ContactReplaceForNat;
            }
        }

        /// <summary>
        /// From 'controlledrecording', default false.
        /// </summary>
        public bool ControlledRecording
        {
            get
            {
                return m_ControlledRecording;
            }
        }

        public bool NeedContactReplacement(string contactAddress)
        {
            // An empty or unset list returns before contactAddress is touched, so no address ever
            // needs replacement.
            if (String.IsNullOrEmpty(m_ContactReplaceForNat))
                return false;
            // Dropping empty entries matters here. An empty prefix from ",," or a trailing comma
            // would make StartsWith succeed for every address.
            string[] prefixes = m_ContactReplaceForNat.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < prefixes.Length; ++i)
            {
                // Prefixes are not trimmed, so in "10., 192." the second entry keeps its leading
                // space and only matches addresses that begin with a space. The overload used
                // compares with the current culture.
                if (contactAddress.StartsWith(prefixes[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the sorted credential list into a new array on each read. Reordering or replacing
        /// array slots does not affect the list, but the elements are the same objects.
        /// </summary>
        public SipAuthenticationSettings[] AuthenticationSettings
        {
            get
            {
                return m_AuthenticationSettings.ToArray(typeof(SipAuthenticationSettings)) as SipAuthenticationSettings[];
            }
        }

        /// <summary>
        /// Copies the channel list into a new array on each read, in key order. Callers that loop
        /// over it keep a stable snapshot even if Prepare runs meanwhile.
        /// </summary>
        public ChannelSettings[] Channels
        {
            get
            {
                return m_Channels.ToArray(typeof(ChannelSettings)) as ChannelSettings[];
            }
        }
        
        /// <summary>
        /// Tells whether a sent-by value names one of this server's channels, checking the private
        /// side when IgnorePublic is set and the public side otherwise.
        /// </summary>
        public bool IsSentBy(string sentBy)
        {
            ChannelSettings[] channels = Channels;
            // IgnorePublic picks one side only. When it is set, a value equal to a channel's
            // public address never matches here.
            if (IgnorePublic)
            {
                for (int i = 0; i < channels.Length; ++i)
                    if (channels[i].PrivateSentBy == sentBy || channels[i].PrivateAddress.ToString() == sentBy && channels[i].PrivatePort == 5060)
                        return true;
            }
            else
            {
                // Same rule applied to the public sent-by, address and port.
                for (int i = 0; i < channels.Length; ++i)
                    if (channels[i].PublicSentBy == sentBy || channels[i].PublicAddress.ToString() == sentBy && channels[i].PublicPort == 5060)
                        return true;
            }
            // Reached when no channel matches, and also when there are no channels, for example
            // before Prepare.
            return false;
        }

        /// <summary>
        /// Raw text of 'sipauthentication', default empty.
        /// </summary>
        public string Authentication
        {
            get
            {
                return m_Authentication;
            }
        }

        /// <summary>
        /// From 'natmappingmode', default 0.
        /// </summary>
        public int NatMappingMode
        {
            get
            {
                return m_NatMappingMode;
            }
        }

        /// <summary>
        /// Raw trusted-peer list from 'trusted', parsed on every IsTrusted call rather than cached.
        /// </summary>
        public string Trusted
        {
            get
            {
                return m_Trusted;
            }
        }

        /// <summary>
        /// From 'agentspecialheader', default empty.
        /// </summary>
        public string AgentSpecialHeader
        {
            get
            {
                return m_AgentSpecialHeader;
            }
        }

        /// <summary>
        /// Read from the attribute 'labelacdcall', default "ACD call".
        /// </summary>
        public string ACDCallLabel
        {
            get
            {
                return m_ACDCallLabel;
            }
        }

        /// <summary>
        /// From 'maxpendingretries', default 10.
        /// </summary>
        public int MaxPendingRetries
        {
            get
            {
                return m_MaxPendingRetries;
            }
        }

        /// <summary>
        /// From 'carrieroverloadminimumdelay', default 30.
        /// </summary>
        public int CarrierOverloadMinimumDelay
        {
            get
            {
                return m_CarrierOverloadMinimumDelay;
            }
        }

        /// <summary>
        /// From 'dialrequestenqueuedbycarriers', default true.
        /// </summary>
        public bool DialRequestEnqueuedByCarriers
        {
            get
            {
                return m_DialRequestEnqueuedByCarriers;
            }
        }

        /// <summary>
        /// From 'allowdirectcalls', default true.
        /// </summary>
        public bool AllowDirectCalls
        {
            get
            {
                return m_AllowDirectCalls;
            }
        }

        /// <summary>
        /// From 'dequeueondistributednullconversation', default true.
        /// </summary>
        public bool DequeueOnDistributedNullConversation
        {
            get
            {
                return m_DequeueOnDistributedNullConversation;
            }
        }

        /// <summary>
        /// Read using the attribute name exactly as written, 'allowinboundToagentaccount' with a
        /// capital T, default false.
        /// </summary>
        public bool AllowInboundToAgentAccount
        {
            get
            {
                return m_AllowInboundToAgentAccount;
            }
        }

        /// <summary>
        /// From 'directcallsforcepause', default false.
        /// </summary>
        public bool DirectCallsForcePause
        {
            get
            {
                return m_DirectCallsForcePause;
            }
        }

        /// <summary>
        /// From 'sendmongroup', default true.
        /// </summary>
        public bool SendMonGroup
        {
            get
            {
                return m_SendMonGroup;
            }
        }

        /// <summary>
        /// From 'resourcesloadbalanced', default false.
        /// </summary>
        public bool ResourcesLoadBalanced
        {
            get
            {
                return m_ResourcesLoadBalanced;
            }
        }

        /// <summary>
        /// Read from the attribute 'resourcesloadbalancingincludesinbound', which carries an extra
        /// "s" compared with this property name; default false.
        /// </summary>
        public bool ResourcesLoadBalancingIncludeInbound
        {
            get
            {
                return m_ResourcesLoadBalancingIncludeInbound;
            }
        }

        /// <summary>
        /// From 'maxmonopartyduration', default 0.
        /// </summary>
        public int MaxMonoPartyDuration
        {
            get
            {
                return m_MaxMonoPartyDuration;
            }
        }

        /// <summary>
        /// From 'autoreadydelay', default -1.
        /// </summary>
        public int AutoReadyDelay
        {
            get
            {
                return m_AutoReadyDelay;
            }
        }

        /// <summary>
        /// From 'phonecommandsprefix', default empty.
        /// </summary>
        public string PhoneCommandsPrefix
        {
            get
            {
                return m_PhoneCommandsPrefix;
            }
        }

        /// <summary>
        /// Default "2" from 'phonecommandready'. The phone command codes are strings, so values
        /// longer than one character are kept whole.
        /// </summary>
        public string PhoneCommandReady
        {
            get
            {
                return m_PhoneCommandReady;
            }
        }

        /// <summary>
        /// Default "3" from 'phonecommandpause'.
        /// </summary>
        public string PhoneCommandPause
        {
            get
            {
                return m_PhoneCommandPause;
            }
        }

        /// <summary>
        /// Default "1" from 'phonecommandlogin'.
        /// </summary>
        public string PhoneCommandLogin
        {
            get
            {
                return m_PhoneCommandLogin;
            }
        }

        /// <summary>
        /// Default "9" from 'phonecommandlogout'.
        /// </summary>
        public string PhoneCommandLogout
        {
            get
            {
                return m_PhoneCommandLogout;
            }
        }

        /// <summary>
        /// From 'phonecommandlisten', default empty.
        /// </summary>
        public string PhoneCommandListen
        {
            get
            {
                return m_PhoneCommandListen;
            }
        }

        /// <summary>
        /// An int rather than a bool, read from 'disableagentconversationreuse' with default 1.
        /// </summary>
        public int DisableAgentConversationReuse
        {
            get
            {
                return m_DisableAgentConversationReuse;
            }
        }

        /// <summary>
        /// Kept as text, default "404", from 'clearfailedreinvite'.
        /// </summary>
        public string ClearFailedReinvite
        {
            get
            {
                return m_ClearFailedReinvite;
            }
        }

        /// <summary>
        /// From 'sipcalleridentification', default false.
        /// </summary>
        public bool SipCallerIdentification
        {
            get
            {
                return m_SipCallerIdentification;
            }
        }

        /// <summary>
        /// From 'sipcalleridentificationformat', default empty.
        /// </summary>
        public string SipCallerIdentificationFormat
        {
            get
            {
                return m_SipCallerIdentificationFormat;
            }
        }

        /// <summary>
        /// From 'targetedcallsqueued', default true.
        /// </summary>
        public bool TargetedCallsQueued
        {
            get
            {
                return m_TargetedCallsQueued;
            }
        }

        /// <summary>
        /// From 'recordingfoldername', default empty.
        /// </summary>
        public string RecordingFolderName
        {
            get
            {
                return m_RecordingFolderName;
            }
        }

        /// <summary>
        /// From 'httpserverroot', default empty.
        /// </summary>
        public string HttpServerRoot
        {
            get
            {
                return m_HttpServerRoot;
            }
        }

        /// <summary>
        /// Plain text, not compiled to a Regex. When both attribute spellings are present, Prepare
        /// lets the 'outboundoriginatorpattern' value win.
        /// </summary>
        public string OutboundOriginatorPattern
        {
            get
            {
                return m_OutboundOriginatorPattern;
            }
        }
        /// <summary>
        /// From 'resetskillsonqueueforward', default false.
        /// </summary>
        public bool ResetSkillsOnQueueForward
        {
            get
            {
                return m_ResetSkillsOnQueueForward;
            }
        }

        /// <summary>
        /// From 'resetlanguagesonqueueforward', default false.
        /// </summary>
        public bool ResetLanguagesOnQueueForward
        {
            get
            {
                return m_ResetLanguagesOnQueueForward;
            }
        }

        /// <summary>
        /// Key text from 'monitorprevious', default "*".
        /// </summary>
        public string MonitorPrevious
        {
            get
            {
                return m_MonitorPrevious;
            }
        }

        /// <summary>
        /// Key text from 'monitorwarn', default "0".
        /// </summary>
        public string MonitorWarn
        {
            get
            {
                return m_MonitorWarn;
            }
        }

        /// <summary>
        /// Key text from 'monitornext', default "#".
        /// </summary>
        public string MonitorNext
        {
            get
            {
                return m_MonitorNext;
            }
        }

        /// <summary>
        /// Key text from 'monitorwaitnext', default "8".
        /// </summary>
        public string MonitorWaitNext
        {
            get
            {
                return m_MonitorWaitNext;
            }
        }

        /// <summary>
        /// From 'broadcastdtmfs', default false.
        /// </summary>
        public bool BroadcastDTMFs
        {
            get
            {
                return m_BroadcastDTMFs;
            }
        }

        /// <summary>
        /// From 'queuestatsonimmediateoverflow', default false.
        /// </summary>
        public bool QueueStatsOnImmediateOverflow
        {
            get
            {
                return m_QueueStatsOnImmediateOverflow;
            }
        }

        /// <summary>
        /// From 'numberingrulesreplacestatdestination', default true.
        /// </summary>
        public bool NumberingRulesReplaceStatDestination
        {
            get
            {
                return m_NumberingRulesReplaceStatDestination;
            }
        }
        #endregion

        #region Access helper methods

        /// <summary>
        /// Finds a channel by exact, case-sensitive key. It scans a fresh snapshot linearly instead
        /// of binary searching, and returns null when no key matches or no channels are loaded.
        /// </summary>
        public ChannelSettings GetChannel(string channelkey)
        {
            ChannelSettings[] channels = Channels;
            for (int i = 0; i < channels.Length; ++i)
            {
                if (channels[i].Key == channelkey)
                    return channels[i];
            }
            return null;
        }

        /// <summary>
        /// From 'ignorepublic', default false. It decides which address side IsSentBy compares.
        /// </summary>
        public bool IgnorePublic
        {
            get
            {
                return m_IgnorePublic;
            }
        }

        /// <summary>
        /// From 'resourceconfig', default "Resource.config".
        /// </summary>
        public string ResourcesConfig
        {
            get
            {
                return m_ResourcesConfig;
            }
        }

        public bool IsTrusted(IPEndPoint ipep)
        {
            if (ipep == null)
                return false;
            string[] trusteds = m_Trusted.Split(new char[] { ',', ';' });
            for (int i = 0; i < trusteds.Length; ++i)
            {
                string[] parts = trusteds[i].Split(new char[] { ':' });
                // Exactly one colon means address plus port; the address must equal the endpoint's
                // textual address.
                if (parts.Length == 2)
                {
                    if (ipep.Address.ToString().Equals(parts[0]))
                    {
                        int port;
                        if (Int32.TryParse(parts[1], out port))
                        {
                            if (port == ipep.Port)
                                return true;
                        }
                    }
                }
                else if (parts.Length != 0)
                {
                    // Entries with no colon, or with more than one, compare only their text before
                    // the first colon.
                    if (ipep.Address.ToString().Equals(parts[0]))                                  
                        return true;
                }
            }
            // No entry matched, which includes an empty trusted list.
            return false;
        }
        #endregion

        #region Persistence

        /// <summary>
        /// Loads or reloads this server from its XML node and is written to run again on an object
        /// that is already loaded. The order matters: scalar attributes first, then the host,
        /// channel and credential reconciliation, whose invalidate, validate and sweep steps must
        /// run in that sequence.
        /// </summary>
        internal override void Prepare(XmlNode xmlNode)
        {
            // The base settings are read before anything here depends on them.
            base.Prepare(xmlNode);

            // 'servertype' takes precedence, and 'type' is read only when it is empty. The result
            // is used further down to resolve InstanceType.
            string type = ConfigurationHandler.AttributeValue(xmlNode, "servertype", String.Empty);
            if (String.IsNullOrEmpty(type))
                type = ConfigurationHandler.AttributeValue(xmlNode, "type", String.Empty);
            
            // Each AttributeValue call is typed by its default argument, so the default's type
            // (string, bool or int) decides how the attribute is read.
            m_ClearFailedReinvite = ConfigurationHandler.AttributeValue(xmlNode, "clearfailedreinvite", "404");
            // AutoLoad is a base property; here it defaults to true.
            AutoLoad = ConfigurationHandler.AttributeValue(xmlNode, "autoload", true);
            m_DynamicCostResetInterval = ConfigurationHandler.AttributeValue(xmlNode, "dynamiccostresetinterval", 3600);
            m_ConsultationModelIsFull = ConfigurationHandler.AttributeValue(xmlNode, "consultationmodelisfull", false);
            m_ConsultedAgentBecomesNotReady = ConfigurationHandler.AttributeValue(xmlNode, "consultedagentbecomesnotready", false);
            m_ConsultedAgentMustBeReady = ConfigurationHandler.AttributeValue(xmlNode, "consultedagentmustbeready", false);
            m_ConsultedAgentAllowedStates = ConfigurationHandler.AttributeValue(xmlNode, "consultedagentallowedstates", String.Empty);
            m_DynamicAgentStationValidator = ConfigurationHandler.AttributeValue(xmlNode, "dynamicagentstationvalidator", "ZalriRex.SipServer.DefaultAgentStationValidator, CRSipServer");
            m_UseSimpleRefer = ConfigurationHandler.AttributeValue(xmlNode, "usesimplerefer", true);
            m_DisableAgentConversationReuse = ConfigurationHandler.AttributeValue(xmlNode, "disableagentconversationreuse", 1);
            m_AllowDirectCalls = ConfigurationHandler.AttributeValue(xmlNode, "allowdirectcalls", true);
            m_DequeueOnDistributedNullConversation = ConfigurationHandler.AttributeValue(xmlNode, "dequeueondistributednullconversation", true);
            m_DialRequestEnqueuedByCarriers = ConfigurationHandler.AttributeValue(xmlNode, "dialrequestenqueuedbycarriers", true);
            m_CarrierOverloadMinimumDelay = ConfigurationHandler.AttributeValue(xmlNode, "carrieroverloadminimumdelay", 30);
            // The attribute name is passed exactly as written, with a capital T.
            m_AllowInboundToAgentAccount = ConfigurationHandler.AttributeValue(xmlNode, "allowinboundToagentaccount", false);
            m_DirectCallsForcePause = ConfigurationHandler.AttributeValue(xmlNode, "directcallsforcepause", false);
            m_SendMonGroup = ConfigurationHandler.AttributeValue(xmlNode, "sendmongroup", true);
            m_DropConnectionOnPause = ConfigurationHandler.AttributeValue(xmlNode, "dropconnectiononpause", false);
            m_StopRecordingOnExternalTransfer = ConfigurationHandler.AttributeValue(xmlNode, "stoprecordingonexternaltransfer", false);
            m_ResetSkillsOnQueueForward = ConfigurationHandler.AttributeValue(xmlNode, "resetskillsonqueueforward", false);
            m_ResetLanguagesOnQueueForward = ConfigurationHandler.AttributeValue(xmlNode, "resetlanguagesonqueueforward", false);
            m_MonitorPrevious = ConfigurationHandler.AttributeValue(xmlNode, "monitorprevious", "*");
            m_MonitorWarn = ConfigurationHandler.AttributeValue(xmlNode, "monitorwarn", "0");
            m_MonitorNext = ConfigurationHandler.AttributeValue(xmlNode, "monitornext", "#");
            m_MonitorWaitNext = ConfigurationHandler.AttributeValue(xmlNode, "monitorwaitnext", "8");
            m_BroadcastDTMFs = ConfigurationHandler.AttributeValue(xmlNode, "broadcastdtmfs", false);
            m_TraceMissingHangupCauseCodeHeader = ConfigurationHandler.AttributeValue(xmlNode, "tracemissinghangupcausecodeheader", false);
            m_ResourcesLoadBalanced = ConfigurationHandler.AttributeValue(xmlNode, "resourcesloadbalanced", false);
            // Note the 'includes' in the attribute name, which the property name lacks.
            m_ResourcesLoadBalancingIncludeInbound = ConfigurationHandler.AttributeValue(xmlNode, "resourcesloadbalancingincludesinbound", false);
            m_DoNotCheckMaxChannels = ConfigurationHandler.AttributeValue(xmlNode, "donotcheckmaxchannels", false);
            m_StickyResources = ConfigurationHandler.AttributeValue(xmlNode, "stickyresources", false);
            m_AllowDynamicCost = ConfigurationHandler.AttributeValue(xmlNode, "allowdynamiccost", true);
            m_QueueStatsOnImmediateOverflow = ConfigurationHandler.AttributeValue(xmlNode, "queuestatsonimmediateoverflow", false);
            m_NumberingRulesReplaceStatDestination = ConfigurationHandler.AttributeValue(xmlNode, "numberingrulesreplacestatdestination", true);

            // The three filter texts are read first, so each can be compared with the text kept
            // from the previous Prepare.
            string invitedelayfilter = ConfigurationHandler.AttributeValue(xmlNode, "invitedelayfilter", String.Empty);
            string byedelayfilter = ConfigurationHandler.AttributeValue(xmlNode, "byedelayfilter", String.Empty);
            string canceldelayfilter = ConfigurationHandler.AttributeValue(xmlNode, "canceldelayfilter", String.Empty);
            // Compare and clear: when the text is unchanged the compiled Regex is kept, and
            // otherwise the cache is dropped so the getter recompiles it on next read. On the
            // first Prepare the stored text is null, so Equals is false and the text is always
            // stored.
            if (!invitedelayfilter.Equals(m_InviteDelayFilter))
            {
                m_InviteDelayFilter = invitedelayfilter;
                m_InviteDelayFilterRegex = null;
            }
            if (!canceldelayfilter.Equals(m_CancelDelayFilter))
            {
                m_CancelDelayFilter = canceldelayfilter;
                m_CancelDelayFilterRegex = null;
            }
            if (!byedelayfilter.Equals(m_ByeDelayFilter))
            {
                m_ByeDelayFilter = byedelayfilter;
                m_ByeDelayFilterRegex = null;
            }

            // Defaults for the call outcome patterns. Busy, no-answer, answering-machine and
            // disturbed have anchored defaults, while e1down and congestion default to empty,
            // which makes their properties return null.
            string e1Down = ConfigurationHandler.AttributeValue(xmlNode, "e1down", String.Empty);
            string busy = ConfigurationHandler.AttributeValue(xmlNode, "busy", "^486$");
            string noanswer = ConfigurationHandler.AttributeValue(xmlNode, "noanswer", "^487$|^603$");
            string answeringmachine = ConfigurationHandler.AttributeValue(xmlNode, "answeringmachine", "^987$");
            string disturbed = ConfigurationHandler.AttributeValue(xmlNode, "disturbed", "^404$");
            string congestion = ConfigurationHandler.AttributeValue(xmlNode, "congestion", String.Empty);
            string dynamicagentstationvalidationrule = ConfigurationHandler.AttributeValue(xmlNode, "dynamicagentstationvalidationrule", String.Empty);
            // Same compare and clear rule as for the delay filters, applied to each outcome
            // pattern.
            if (!e1Down.Equals(m_E1Down))
            {
                m_E1Down = e1Down;
                m_E1DownRegex = null;
            }
            if (!busy.Equals(m_Busy))
            {
                m_Busy = busy;
                m_BusyRegex = null;
            }
            if (!noanswer.Equals(m_NoAnswer))
            {
                m_NoAnswer = noanswer;
                m_NoAnswerRegex = null;
            }
            if (!answeringmachine.Equals(m_AnsweringMachine))
            {
                m_AnsweringMachine = answeringmachine;
                m_AnsweringMachineRegex = null;
            }
            if (!disturbed.Equals(m_Disturbed))
            {
                m_Disturbed = disturbed;
                m_DisturbedRegex = null;
            }
            if (!congestion.Equals(m_Congestion))
            {
                m_Congestion = congestion;
                m_CongestionRegex = null;
            }
            if (!dynamicagentstationvalidationrule.Equals(m_DynamicAgentStationValidationRule))
            {
                m_DynamicAgentStationValidationRule = dynamicagentstationvalidationrule;
                m_DynamicAgentStationValidationRuleRegex = null;
            }

            m_HangupCauseCodeHeader = ConfigurationHandler.AttributeValue(xmlNode, "hangupcausecodeheader", String.Empty);
            m_InitialConnector = ConfigurationHandler.AttributeValue(xmlNode, "initialconnector", String.Empty);
            m_PreConnection = ConfigurationHandler.AttributeValue(xmlNode, "preconnection", String.Empty);
            m_HttpServerRoot = ConfigurationHandler.AttributeValue(xmlNode, "httpserverroot", String.Empty);
            m_MaxPendingRetries = ConfigurationHandler.AttributeValue(xmlNode, "maxpendingretries", 10);
            // The default 0 is passed through unchanged, like the other integer settings here.
            m_MaxMonoPartyDuration = ConfigurationHandler.AttributeValue(xmlNode, "maxmonopartyduration", 0);

            m_Debug = ConfigurationHandler.AttributeValue(xmlNode, "debug", 1);
            // The default -1 is returned unchanged, since no value is range checked here.
            m_PathMTU = ConfigurationHandler.AttributeValue(xmlNode, "pathmtu", -1);
            m_CheckValidDialog = ConfigurationHandler.AttributeValue(xmlNode, "validdialogcheck", 60);
            m_MaxInactiveDialogDuration = ConfigurationHandler.AttributeValue(xmlNode, "maxinactivedialogduration", 120);
            m_AgentQueuesMaxWaitOverflow = ConfigurationHandler.AttributeValue(xmlNode, "agentqueuesmaxwaitoverflow", -1);
            m_DevicesCleanUpInterval = ConfigurationHandler.AttributeValue(xmlNode, "devicescleanupinterval", 600);
            m_DevicesUnusedTime = ConfigurationHandler.AttributeValue(xmlNode, "devicesunusedtime", 3600);
            m_InviteDelay = ConfigurationHandler.AttributeValue(xmlNode, "invitedelay", 0);
            m_CancelDelay = ConfigurationHandler.AttributeValue(xmlNode, "canceldelay", 0);
            m_ByeDelay = ConfigurationHandler.AttributeValue(xmlNode, "byedelay", 0);
            // SIP timer values. Unlike the queue music delays, they are stored without validation.
            m_T1 = ConfigurationHandler.AttributeValue(xmlNode, "t1", 500);
            m_T2 = ConfigurationHandler.AttributeValue(xmlNode, "t2", 4000);
            m_T4 = ConfigurationHandler.AttributeValue(xmlNode, "t4", 5000);
            m_TimerDValue = ConfigurationHandler.AttributeValue(xmlNode, "timerd", 32000);
            m_DtmfsLength = ConfigurationHandler.AttributeValue(xmlNode, "dtmfslength", 500);
            m_DefaultRegistrarExpiration = ConfigurationHandler.AttributeValue(xmlNode, "defaultregistrarexpiration", 600);
            m_ForceRegistrarExpiration = ConfigurationHandler.AttributeValue(xmlNode, "forceregistrarexpiration", -1);
            m_RegistrarExpirationDeviation = ConfigurationHandler.AttributeValue(xmlNode, "registrarexpirationdeviation", 0);
            m_MinRegistrarExpiration = ConfigurationHandler.AttributeValue(xmlNode, "minregistrarexpiration", 10);
            m_DefaultSubscribeExpiration = ConfigurationHandler.AttributeValue(xmlNode, "defaultsubscribeexpiration", 600);
            m_MinSubscribeExpiration = ConfigurationHandler.AttributeValue(xmlNode, "minsubscribeexpiration", 10);
            m_TransportLayerSenderThreads = ConfigurationHandler.AttributeValue(xmlNode, "transportlayersenderthreads", 8);
            m_ControllerType = ConfigurationHandler.AttributeValue(xmlNode, "controllertype", String.Empty);
            m_ContactReplaceForNat = ConfigurationHandler.AttributeValue(xmlNode, "contactreplacefornat", String.Empty);
            m_AdminConnection = ConfigurationHandler.AttributeValue(xmlNode, "adminconnection", String.Empty);
            m_EventShippingType = ConfigurationHandler.AttributeValue(xmlNode, "eventshippingtype", String.Empty);
            m_SiteId = ConfigurationHandler.AttributeValue(xmlNode, "siteid", String.Empty);
            m_DefaultDoNewCallSuffix = ConfigurationHandler.AttributeValue(xmlNode, "defaultdonewcallsuffix", String.Empty);
            // Publishes the suffix process-wide in the AppDomain data store. The key is
            // Domain.DomainId joined with a fixed string, so each domain has its own slot. Every
            // Prepare overwrites that slot, including with an empty string when the attribute is
            // absent.
            System.AppDomain.CurrentDomain.SetData(Domain.DomainId + "EF17CEC6-EAD0-4C56-A64D-0AC7837A6C38", m_DefaultDoNewCallSuffix);
            m_AgentConnectionTimeout = ConfigurationHandler.AttributeValue(xmlNode, "agentconnectiontimeout", 15000);
            m_MainConnectionTimeout = ConfigurationHandler.AttributeValue(xmlNode, "mainconnectiontimeout", 20000);
            m_MinimumConnectionTimeoutBeforeRing = ConfigurationHandler.AttributeValue(xmlNode, "minimumconnectiontimeoutbeforering", 0);
            m_OverflowDisconnectCode = ConfigurationHandler.AttributeValue(xmlNode, "overflowdisconnectcode", 404);
            m_GenerateDummyRingbackDelay = ConfigurationHandler.AttributeValue(xmlNode, "generatedummyringbackdelay", -1);
            m_InboundQueueMusicDelay = ConfigurationHandler.AttributeValue(xmlNode, "inboundqueuemusicdelay", 250);
            // Negative music delays are clamped to zero; a configured -1 becomes 0.
            if (m_InboundQueueMusicDelay < 0)
                m_InboundQueueMusicDelay = 0;
            m_SendMonGroupDelay = ConfigurationHandler.AttributeValue(xmlNode, "sendmongroupdelay", 1000);
            m_MinimumRingDuration = ConfigurationHandler.AttributeValue(xmlNode, "minimumringduration", -1);
            m_RingTimeAmd = ConfigurationHandler.AttributeValue(xmlNode, "ringtimeamd", String.Empty);
            m_OutboundQueueMusicDelay = ConfigurationHandler.AttributeValue(xmlNode, "outboundqueuemusicdelay", 250);
            // Same clamp for the outbound music delay.
            if (m_OutboundQueueMusicDelay < 0)
                m_OutboundQueueMusicDelay = 0;
            m_RecordingFolderName = ConfigurationHandler.AttributeValue(xmlNode, "recordingfoldername", String.Empty);
            m_RingbackResource = ConfigurationHandler.AttributeValue(xmlNode, "ringbackresource", false);
            m_SecureManualCalls = ConfigurationHandler.AttributeValue(xmlNode, "securemanualcalls", true);
            m_SecurePersonalCalls = ConfigurationHandler.AttributeValue(xmlNode, "securetargetedcalls", true);
            m_CacheCredentials = ConfigurationHandler.AttributeValue(xmlNode, "cachecredentials", false);
            m_UnknownEndResaonIsNoAnswer = ConfigurationHandler.AttributeValue(xmlNode, "unknownendreasonisnoanswer", true);
            m_ControlledRecording = ConfigurationHandler.AttributeValue(xmlNode, "controlledrecording", false);
            m_RegistrationAddress = ConfigurationHandler.AttributeValue(xmlNode, "registrationaddress", String.Empty);
            m_PostRecordedConversationCommand = ConfigurationHandler.AttributeValue(xmlNode, "postrecordedconversationcommand", String.Empty);            
            // The 'outboundoriginatorpatern' attribute is read first. A non-empty
            // 'outboundoriginatorpattern' then replaces it, so when both are set the second one
            // wins.
            m_OutboundOriginatorPattern = ConfigurationHandler.AttributeValue(xmlNode, "outboundoriginatorpatern", String.Empty);
            string outboundoriginatorpattern = ConfigurationHandler.AttributeValue(xmlNode, "outboundoriginatorpattern", String.Empty);
            if (!String.IsNullOrEmpty(outboundoriginatorpattern))
                m_OutboundOriginatorPattern = outboundoriginatorpattern;
            m_RegistrationFrequency = ConfigurationHandler.AttributeValue(xmlNode, "registrationfrequency", 600);
            // Anything other than the exact text "refer", including "Refer", leaves invite as the
            // preferred transfer method.
            string transfermethod = ConfigurationHandler.AttributeValue(xmlNode, "preferedtransfermethod", "invite");
            m_ReferIsPrefered = transfermethod.Equals("refer");
            // The host list is only read here. It is applied after the existing hosts have been
            // invalidated below.
            string host = ConfigurationHandler.AttributeValue(xmlNode, "host", String.Empty);
            m_ResourcesConfig = ConfigurationHandler.AttributeValue(xmlNode, "resourceconfig", "Resource.config");
            m_Authentication = ConfigurationHandler.AttributeValue(xmlNode, "sipauthentication", String.Empty);
            m_NatMappingMode = ConfigurationHandler.AttributeValue(xmlNode, "natmappingmode", 0);            
            m_IgnorePublic = ConfigurationHandler.AttributeValue(xmlNode, "ignorepublic", false);
            m_Trusted = ConfigurationHandler.AttributeValue(xmlNode, "trusted", String.Empty);            
            m_PhoneCommandLogin = ConfigurationHandler.AttributeValue(xmlNode, "phonecommandlogin", "1");
            m_PhoneCommandLogout = ConfigurationHandler.AttributeValue(xmlNode, "phonecommandlogout", "9");
            m_PhoneCommandListen = ConfigurationHandler.AttributeValue(xmlNode, "phonecommandlisten", String.Empty);
            m_PhoneCommandReady = ConfigurationHandler.AttributeValue(xmlNode, "phonecommandready", "2");
            m_PhoneCommandPause = ConfigurationHandler.AttributeValue(xmlNode, "phonecommandpause", "3");
            m_PhoneCommandsPrefix = ConfigurationHandler.AttributeValue(xmlNode, "phonecommandsprefix", String.Empty);
            m_AutoReadyDelay = ConfigurationHandler.AttributeValue(xmlNode, "autoreadydelay", -1);
            m_AgentSpecialHeader = ConfigurationHandler.AttributeValue(xmlNode, "agentspecialheader", String.Empty);
            m_ACDCallLabel = ConfigurationHandler.AttributeValue(xmlNode, "labelacdcall", "ACD call");
            m_MapExtToAgtForBlind = ConfigurationHandler.AttributeValue(xmlNode, "mapexttoagtforblind", false);
            m_InboundAffectAssociationId = ConfigurationHandler.AttributeValue(xmlNode, "inboundaffectassociationid", false);
            m_SipCallerIdentification = ConfigurationHandler.AttributeValue(xmlNode, "sipcalleridentification", false);
            m_SipCallerIdentificationFormat = ConfigurationHandler.AttributeValue(xmlNode, "sipcalleridentificationformat", String.Empty);
            m_TargetedCallsQueued = ConfigurationHandler.AttributeValue(xmlNode, "targetedcallsqueued", true);            

            // An empty pattern clears the Regex outright. A non-empty one is compiled immediately
            // instead of on first read.
            string hiddenanipattern = ConfigurationHandler.AttributeValue(xmlNode, "hiddenanipattern", String.Empty);
            if (String.IsNullOrEmpty(hiddenanipattern))
            {
                m_HiddenAniPattern = null;
            }
            else
            {
                try
                {
                    // If compilation throws, the empty catch leaves the previous Regex in place.
                    m_HiddenAniPattern = new Regex(hiddenanipattern);
                }
                catch { }
            }

            try
            {
                // The application server is taken from the AppDomain data store. If it is missing,
                // "as" yields null and the next call throws. The empty catch then leaves
                // InstanceType at its previous value, which is also what happens when the type
                // factory lookup fails.
                IApplicationServer appServer = System.AppDomain.CurrentDomain.GetData("ApplicationServer") as IApplicationServer;
                InstanceType = appServer.GetTypeFactory(type).GetRealType();
            }
            catch { }

            // Invalidate everything
            // We will remove what is not updated and add new items
            foreach (ChannelSettings channel in m_Channels)
            {
                // Clearing each Valid flag first lets the later sweep remove any channel the new
                // XML no longer mentions or confirms.
                channel.Invalidate();
            }
            foreach (SipAuthenticationSettings sipAuth in m_AuthenticationSettings)
            {
                sipAuth.Invalidate();
            }
            // Hosts follow the same mark and sweep through the base helpers: invalidate all,
            // validate each configured name, then remove what stayed invalid. Validating before
            // invalidating would drop every host.
            InvalidateHosts();

            // The default is String.Empty rather than null, so with no 'host' attribute this
            // branch still runs with a single empty name.
            if (host != null)
            {
                // Names are lowercased and split on comma or semicolon without trimming. "A, B"
                // gives "a" and " b", with the leading space kept.
                string[] hostNames = host.ToLowerInvariant().Split(new char[] { ',', ';' });
                m_FredOutgoingHostName = hostNames[0];
                foreach (string hostName in hostNames)
                {
                    ValidateHost(hostName);
                }
            }
            // Drops every host that ValidateHost did not confirm in the loop above.
            RemoveInvalidHosts();

            // Update existing channel settings (all images current items)
            // or add/remove items
            foreach (XmlNode childNode in xmlNode.ChildNodes)
            {
                // Credential entries are owned by this class: they are created here when new, and
                // reused by key when already present.
                if (childNode.Name == "sipcredentials")
                {
                    string key = ConfigurationHandler.AttributeValue(childNode, "key", String.Empty);
                    // A node without a key is skipped. Any existing entry it stood for stays
                    // invalid and is swept below.
                    if (key.Length > 0)
                    {
                        // BinarySearch requires the list to stay sorted by key; a negative result
                        // means the key is absent.
                        int index = m_AuthenticationSettings.BinarySearch(key);
                        SipAuthenticationSettings sipAuth = null;
                        if (index >= 0)
                        {
                            sipAuth = m_AuthenticationSettings[index] as SipAuthenticationSettings;
                        }
                        else
                        {
                            // A new entry is created for this server and key, then the list is
                            // sorted again right away so the next BinarySearch in this loop still
                            // works.
                            sipAuth = new SipAuthenticationSettings(this, key);
                            m_AuthenticationSettings.Add(sipAuth);
                            m_AuthenticationSettings.Sort();
                        }
                        // The second argument is true only for an entry created just above.
                        sipAuth.Load(childNode, (index < 0));
                        // An entry still invalid after loading is removed at once without Unload,
                        // so the sweep below never sees it.
                        if (!sipAuth.Valid)
						{
							m_AuthenticationSettings.Remove(sipAuth);
						}
                    }
                }
                else if (childNode.Name == "channel")
                {
                    // Channels are not built here. They are obtained from the shared container,
                    // and an existing one is kept only while the container still has it.
                    string key = ConfigurationHandler.AttributeValue(childNode, "key", String.Empty);
                    if (key.Length > 0)
                    {
                        int index = m_Channels.BinarySearch(key);
                        ChannelSettings channel = null;
                        if (index >= 0)
                        {
                            // A known key that the container no longer returns is dropped from the
                            // list directly, without Unload.
                            if (m_ChanContainer.GetChannelByKey(key) == null)
                            {
                                // The channel setting was not loaded dynamically but statically and has been removed
                                m_Channels.RemoveAt(index);
                            }
                            else
                            {
                                channel = m_Channels[index] as ChannelSettings;
                                // Validate marks the channel as kept, so the sweep below leaves
                                // it.
                                channel.Validate();
                            }
                        }
                        else
                        {
							// Check in the channels container if this channel
							// has been made available
							try
							{
								// A failing lookup is treated like a missing channel, so the node
								// is skipped and nothing is added.
								channel = m_ChanContainer.GetChannelByKey(key);
							}
							catch{}
                            if (channel != null)                                 
                            {
                                // A newly found channel is validated before insertion, then the
                                // list is sorted again to keep BinarySearch correct for later
                                // nodes.
                                channel.Validate();
                                m_Channels.Add(channel);
                                m_Channels.Sort();
                            }
						}
                    }
                }
            }

            // Sweeps unconfirmed credentials, unloading each before removal. RemoveAt(i--) steps
            // back so the element shifted into slot i is checked too: with [A invalid, B invalid],
            // A is removed, i returns to 0, and B is examined next.
            for (int i = 0; i < m_AuthenticationSettings.Count; ++i)
            {
                SipAuthenticationSettings sipAuth = m_AuthenticationSettings[i] as SipAuthenticationSettings;
                if (!sipAuth.Valid)
                {
                    sipAuth.Unload();
                    m_AuthenticationSettings.RemoveAt(i--);
                }
            }
            // Same sweep for channels, with the same index step back after each removal.
            for (int i = 0; i < m_Channels.Count; ++i)
            {
                ChannelSettings channel = m_Channels[i] as ChannelSettings;
                if (!channel.Valid)
                {
                    channel.Unload();
                    m_Channels.RemoveAt(i--);
                }
            }
        }

        /// <summary>
        /// Drains the credential list from the front, unloading each entry before removing it, and
        /// only then lets the base class unload.
        /// </summary>
        internal override void Unload()
        {
            while (m_AuthenticationSettings.Count > 0)
            {
                SipAuthenticationSettings sipAuth = m_AuthenticationSettings[0] as SipAuthenticationSettings;
                sipAuth.Unload();
                m_AuthenticationSettings.RemoveAt(0);
            }
            base.Unload();
        }
        #endregion

        /// <summary>
        /// Renders every public property as a name and value row of an HTML table, sorted by name.
        /// </summary>
        public string ToHTMLString()
        {
            try
            {
                Type type = this.GetType();
                // GetProperties returns the public properties, including inherited ones, so base
                // class settings appear in the table too.
                PropertyInfo[] propInfos = type.GetProperties();
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("<H1>SIP settings</H1>");
                stringBuilder.Append("<TABLE>");
                stringBuilder.Append("<TR><TH>Name</TH><TH>Value</TH></TR>");
                // The sort uses string.CompareTo, which compares with the current culture, so row
                // order can depend on the culture.
                Array.Sort(propInfos, (PropertyInfo a, PropertyInfo b) => a.Name.CompareTo(b.Name));
                foreach (PropertyInfo prop in propInfos)
                {
                    // A null value renders as an empty cell, a Regex shows its pattern, and an
                    // array shows only its type name. A getter that throws, such as a pattern the
                    // Regex constructor rejects, aborts the whole table.
                    stringBuilder.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD></TR>", prop.Name, prop.GetValue(this, null));
                }
                stringBuilder.Append("</TABLE>");
                return stringBuilder.ToString();
            }
            catch (Exception e)
            {
                // On any failure the exception text is returned in place of a partial table.
                return e.ToString();
            }
        }

        public static long IpDistance(IPAddress addr1, IPAddress addr2)
        {
            byte[] partsAddr1 = addr1.GetAddressBytes();
            long part1 = 0;
            long part2 = 0;
            // Each byte shifts the running total left by eight bits before being added, so the
            // first byte ends up most significant.
            for (int i = 0; i < partsAddr1.Length; ++i)
            {
                part1 <<= 8;
                part1 += partsAddr1[i];
            }
            byte[] partsAddr2 = addr2.GetAddressBytes();
            for (int i = 0; i < partsAddr2.Length; ++i)
            {
                part2 <<= 8;
                part2 += partsAddr2[i];
            }
            // Taking the absolute value makes the result the same whichever address comes first.
            long distance = Math.Abs(part1 - part2);
            return distance;
        }

        #region Properties

        /// <summary>
        /// Stored as text, default "404".
        /// </summary>
        private string  m_ClearFailedReinvite;
        private int m_Debug;
        /// <summary>
        /// Sorted by key for BinarySearch in Prepare. Its elements come from m_ChanContainer and
        /// are not created by this class.
        /// </summary>
        private ArrayList m_Channels = new ArrayList();
        /// <summary>
        /// Sorted by key and filled with SipAuthenticationSettings objects created in Prepare.
        /// </summary>
        private ArrayList m_AuthenticationSettings = new ArrayList();
        /// <summary>
        /// Each pattern text field is paired with a Regex cache field below. Prepare compares the
        /// new text with this one and clears the cache only when they differ.
        /// </summary>
        private string m_Busy;
        private string m_NoAnswer;
        private string m_Disturbed;
        private string m_AnsweringMachine;
        private string m_E1Down;
        private string m_Congestion;
        private string m_DynamicAgentStationValidator;
        private string m_DynamicAgentStationValidationRule;
        /// <summary>
        /// The lazy Regex caches; null means either not built yet or an empty pattern.
        /// </summary>
        private Regex m_DynamicAgentStationValidationRuleRegex;
        private Regex m_BusyRegex;
        private Regex m_NoAnswerRegex;
        private Regex m_DisturbedRegex;
        private Regex m_AnsweringMachineRegex;
        private Regex m_E1DownRegex;
        private Regex m_CongestionRegex;
        /// <summary>
        /// Texts of the delay filters, with their Regex caches just below.
        /// </summary>
        private string m_InviteDelayFilter;
        private string m_ByeDelayFilter;
        private string m_CancelDelayFilter;
        private Regex m_InviteDelayFilterRegex;
        private Regex m_ByeDelayFilterRegex;
        private Regex m_CancelDelayFilterRegex;
        private int m_CheckValidDialog;
        private int m_MaxInactiveDialogDuration;
        private int m_AgentQueuesMaxWaitOverflow;
        private int m_DevicesCleanUpInterval;
        private int m_DevicesUnusedTime;
        private int m_T1;
        private int m_T2;
        private int m_T4;
        private int m_TimerDValue;
        private int m_PathMTU;
        private int m_DtmfsLength;
        private int m_InviteDelay;
        private int m_ByeDelay;
        private int m_CancelDelay;
        private bool m_ConsultationModelIsFull;
        private bool m_ConsultedAgentBecomesNotReady;
        private bool m_ConsultedAgentMustBeReady;
        private string m_ConsultedAgentAllowedStates;
        private bool m_DoNotCheckMaxChannels;
        private bool m_StickyResources;
        private int m_DefaultRegistrarExpiration;
        private int m_ForceRegistrarExpiration;
        private int m_RegistrarExpirationDeviation;
        private int m_MinRegistrarExpiration;
        private int m_DefaultSubscribeExpiration;
        private int m_MinSubscribeExpiration;
        private int m_TransportLayerSenderThreads;
        private string m_ControllerType;
        private bool m_RingbackResource;
        private string m_AdminConnection;
        private string m_EventShippingType;
        private string m_SiteId;
        private string m_DefaultDoNewCallSuffix;
        private bool m_SecureManualCalls;
        /// <summary>
        /// Backs SecureTargetedCalls and is read from 'securetargetedcalls'.
        /// </summary>
        private bool m_SecurePersonalCalls;
        private bool m_CacheCredentials;
        private int m_AgentConnectionTimeout;
        private int m_MainConnectionTimeout;
        private int m_MinimumConnectionTimeoutBeforeRing;
        private int m_OverflowDisconnectCode;
        private int m_SendMonGroupDelay;
        private int m_MinimumRingDuration;
        private string m_RingTimeAmd;
        private int m_InboundQueueMusicDelay;
        private int m_OutboundQueueMusicDelay;
        private string m_RegistrationAddress;
        private string m_PostRecordedConversationCommand;        
        private string m_InitialConnector;
        private string m_PreConnection;
        private int m_RegistrationFrequency;
        private bool m_ReferIsPrefered;
        private string m_ContactReplaceForNat;
        private bool m_ControlledRecording;
        private string m_ResourcesConfig;
        private string m_Authentication;
        private int m_NatMappingMode;
        private bool m_IgnorePublic;
        private string m_Trusted;
        private string m_AgentSpecialHeader;
        private string m_ACDCallLabel;
        private bool m_UseSimpleRefer;
        private int m_MaxPendingRetries;
        private bool m_AllowDirectCalls;
        private bool m_DequeueOnDistributedNullConversation;
        private int m_CarrierOverloadMinimumDelay;
        private bool m_DialRequestEnqueuedByCarriers;
        private bool m_AllowInboundToAgentAccount;
        private bool m_DirectCallsForcePause;
        private bool m_SendMonGroup;
        private int m_MaxMonoPartyDuration;
        private int m_AutoReadyDelay;
        private string m_HangupCauseCodeHeader;       
        private string m_PhoneCommandsPrefix;
        private string m_PhoneCommandReady;
        private string m_PhoneCommandPause;
        private string m_PhoneCommandLogin;
        private string m_PhoneCommandLogout;
        private string m_PhoneCommandListen;
        private int m_DisableAgentConversationReuse;        
		/// <summary>
		/// Set only inside the host branch of Prepare.
		/// </summary>
		private string m_FredOutgoingHostName;
        private int m_DynamicCostResetInterval;
        private bool m_MapExtToAgtForBlind;
        private bool m_InboundAffectAssociationId;
        /// <summary>
        /// Compiled in Prepare, not lazily, and kept when a new pattern fails to compile.
        /// </summary>
        private Regex m_HiddenAniPattern;
        private bool m_SipCallerIdentification;
        private string m_SipCallerIdentificationFormat;
        private bool m_TargetedCallsQueued;
        private string m_RecordingFolderName;
        private string m_HttpServerRoot;
        private string m_OutboundOriginatorPattern;
        private bool m_ResourcesLoadBalanced;
        private bool m_ResourcesLoadBalancingIncludeInbound;
        private bool m_UnknownEndResaonIsNoAnswer;
        private bool m_TraceMissingHangupCauseCodeHeader;
        private bool m_AllowDynamicCost;
        private bool m_ResetSkillsOnQueueForward;
        private bool m_ResetLanguagesOnQueueForward;
        private bool m_DropConnectionOnPause;
        private bool m_StopRecordingOnExternalTransfer;
        private int m_GenerateDummyRingbackDelay;
        private string m_MonitorPrevious;
        private string m_MonitorWarn;
        private string m_MonitorNext;
        private string m_MonitorWaitNext;
        private bool m_BroadcastDTMFs;
        private bool m_QueueStatsOnImmediateOverflow;
        private bool m_NumberingRulesReplaceStatDestination;
        #endregion

        #region Accessors 
        /// <summary>
        /// Resolves channel keys during Prepare; set once by the constructor.
        /// </summary>
        private ChannelSettingsContainer m_ChanContainer = null;
        #endregion
    }
}
