using System;
using System.Collections.Generic;
using ZalriRex.Data;
using System.Xml;

namespace ZalriRex.Admin
{
    /// <summary>
    /// An outbound activity (admin table OutboundActivities)
    /// </summary>
    [DBSerializable(Description = "An outbound activity", TableName = "OutboundActivities")]
    public class OutboundActivity : AdminObject, IActivity
    {
        private string m_Id;
        private string m_CampaignId;
        private string m_QueueId;
        private string m_Description;
        private string m_GroupKey;
        private int m_State;
        private int m_Media;
        private string m_QualificationId;
        private bool m_QualificationRequired;
        private int m_DisableManualQualification;
        private string m_PreprocessorId;
        private string m_PostprocessorId;
        private string m_PredefinedScriptId;
        private string m_Script;
        private string m_ScriptParams;
        private string m_PluginId;
        private string m_WorkflowId;
        private string m_HoldPrompt;
        private string m_MusicPrompt;
        private string m_WaitResource;
        private bool m_ListenAllowed;
        private bool m_IsCallbackNumberReadOnly;
        private int m_RecordingPlaybackLevel;
        private bool m_Recorded;
        private string m_StatsOptions;
        private string m_DataSources;
        private XmlDocument m_ProviderConfigSettings;
        private int m_Lines;
        private int m_DialMode;
        private bool m_Paused;
        private int m_OutboundModeId;
        private string m_LocationId;
        private string m_CarrierId;
        private string m_Originator;
        private string m_CallbackActivityId;
        private int m_RingTime;
        private int m_AutoDialDelay;
        private bool m_AutoDialDelayExtendable;
        private bool m_EnqueueCallbacks;
        private bool m_TargetedCallbackNeverPaused;
        private string m_InformationalLanguage;
        private int m_MaxDialPerAgent;
        private int m_DialPerAgent;
        private int m_AbandonRate;
        private int m_MaxAbandons;
        private int m_TargetAbandons;
        private string m_AmdSettingsId;
        private string m_AmdPrompt;
        private string m_CallbackRuleId;
        private XmlDocument m_BlackListProvider;
        private int m_BlackListCategory;
        private string m_BlackListIdentifier;
        private bool m_PreviewDestinationRestrictedToList;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public override string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CampaignId
        {
            get { return m_CampaignId; }
            set { m_CampaignId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string QueueId
        {
            get { return m_QueueId; }
            set { m_QueueId = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 50)]
        public override string GroupKey
        {
            get { return m_GroupKey; }
            set { m_GroupKey = value; }
        }

        [DBSerializableField()]
        public int State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        [DBSerializableField()]
        public int Media
        {
            get { return m_Media; }
            set { m_Media = value; }
        }

        [DBSerializableField(Length = 50)]
        public string QualificationId
        {
            get { return m_QualificationId; }
            set { m_QualificationId = value; }
        }

        [DBSerializableField()]
        public bool QualificationRequired
        {
            get { return m_QualificationRequired; }
            set { m_QualificationRequired = value; }
        }

        [DBSerializableField()]
        public int DisableManualQualification
        {
            get { return m_DisableManualQualification; }
            set { m_DisableManualQualification = value; }
        }

        [DBSerializableField(Length = 50)]
        public string PreprocessorId
        {
            get { return m_PreprocessorId; }
            set { m_PreprocessorId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string PostprocessorId
        {
            get { return m_PostprocessorId; }
            set { m_PostprocessorId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string PredefinedScriptId
        {
            get { return m_PredefinedScriptId; }
            set { m_PredefinedScriptId = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Script
        {
            get { return m_Script; }
            set { m_Script = value; }
        }

        [DBSerializableField(Length = 500)]
        public string ScriptParams
        {
            get { return m_ScriptParams; }
            set { m_ScriptParams = value; }
        }

        [DBSerializableField(Length = 50)]
        public string PluginId
        {
            get { return m_PluginId; }
            set { m_PluginId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string WorkflowId
        {
            get { return m_WorkflowId; }
            set { m_WorkflowId = value; }
        }

        [DBSerializableField(Length = 200)]
        public string HoldPrompt
        {
            get { return m_HoldPrompt; }
            set { m_HoldPrompt = value; }
        }

        [DBSerializableField(Length = 200)]
        public string MusicPrompt
        {
            get { return m_MusicPrompt; }
            set { m_MusicPrompt = value; }
        }

        [DBSerializableField(Length = 200)]
        public string WaitResource
        {
            get { return m_WaitResource; }
            set { m_WaitResource = value; }
        }

        [DBSerializableField()]
        public bool ListenAllowed
        {
            get { return m_ListenAllowed; }
            set { m_ListenAllowed = value; }
        }

        [DBSerializableField()]
        public bool IsCallbackNumberReadOnly
        {
            get { return m_IsCallbackNumberReadOnly; }
            set { m_IsCallbackNumberReadOnly = value; }
        }

        [DBSerializableField()]
        public int RecordingPlaybackLevel
        {
            get { return m_RecordingPlaybackLevel; }
            set { m_RecordingPlaybackLevel = value; }
        }

        [DBSerializableField()]
        public bool Recorded
        {
            get { return m_Recorded; }
            set { m_Recorded = value; }
        }

        [DBSerializableField(Length = 200)]
        public string StatsOptions
        {
            get { return m_StatsOptions; }
            set { m_StatsOptions = value; }
        }

        [DBSerializableField(Length = 1000)]
        public string DataSources
        {
            get { return m_DataSources; }
            set { m_DataSources = value; }
        }

        [DBSerializableField()]
        public XmlDocument ProviderConfigSettings
        {
            get { return m_ProviderConfigSettings; }
            set { m_ProviderConfigSettings = value; }
        }

        [DBSerializableField()]
        public int Lines
        {
            get { return m_Lines; }
            set { m_Lines = value; }
        }

        [DBSerializableField()]
        public int DialMode
        {
            get { return m_DialMode; }
            set { m_DialMode = value; }
        }

        [DBSerializableField()]
        public bool Paused
        {
            get { return m_Paused; }
            set { m_Paused = value; }
        }

        [DBSerializableField()]
        public int OutboundModeId
        {
            get { return m_OutboundModeId; }
            set { m_OutboundModeId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string LocationId
        {
            get { return m_LocationId; }
            set { m_LocationId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CarrierId
        {
            get { return m_CarrierId; }
            set { m_CarrierId = value; }
        }

        [DBSerializableField(Length = 200)]
        public string Originator
        {
            get { return m_Originator; }
            set { m_Originator = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CallbackActivityId
        {
            get { return m_CallbackActivityId; }
            set { m_CallbackActivityId = value; }
        }

        [DBSerializableField()]
        public int RingTime
        {
            get { return m_RingTime; }
            set { m_RingTime = value; }
        }

        [DBSerializableField()]
        public int AutoDialDelay
        {
            get { return m_AutoDialDelay; }
            set { m_AutoDialDelay = value; }
        }

        [DBSerializableField()]
        public bool AutoDialDelayExtendable
        {
            get { return m_AutoDialDelayExtendable; }
            set { m_AutoDialDelayExtendable = value; }
        }

        [DBSerializableField()]
        public bool EnqueueCallbacks
        {
            get { return m_EnqueueCallbacks; }
            set { m_EnqueueCallbacks = value; }
        }

        [DBSerializableField()]
        public bool TargetedCallbackNeverPaused
        {
            get { return m_TargetedCallbackNeverPaused; }
            set { m_TargetedCallbackNeverPaused = value; }
        }

        [DBSerializableField(Length = 50)]
        public string InformationalLanguage
        {
            get { return m_InformationalLanguage; }
            set { m_InformationalLanguage = value; }
        }

        [DBSerializableField()]
        public int MaxDialPerAgent
        {
            get { return m_MaxDialPerAgent; }
            set { m_MaxDialPerAgent = value; }
        }

        [DBSerializableField()]
        public int DialPerAgent
        {
            get { return m_DialPerAgent; }
            set { m_DialPerAgent = value; }
        }

        [DBSerializableField()]
        public int AbandonRate
        {
            get { return m_AbandonRate; }
            set { m_AbandonRate = value; }
        }

        [DBSerializableField()]
        public int MaxAbandons
        {
            get { return m_MaxAbandons; }
            set { m_MaxAbandons = value; }
        }

        [DBSerializableField()]
        public int TargetAbandons
        {
            get { return m_TargetAbandons; }
            set { m_TargetAbandons = value; }
        }

        [DBSerializableField(Length = 50)]
        public string AmdSettingsId
        {
            get { return m_AmdSettingsId; }
            set { m_AmdSettingsId = value; }
        }

        [DBSerializableField(Length = 200)]
        public string AmdPrompt
        {
            get { return m_AmdPrompt; }
            set { m_AmdPrompt = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CallbackRuleId
        {
            get { return m_CallbackRuleId; }
            set { m_CallbackRuleId = value; }
        }

        [DBSerializableField()]
        public XmlDocument BlackListProvider
        {
            get { return m_BlackListProvider; }
            set { m_BlackListProvider = value; }
        }

        [DBSerializableField()]
        public int BlackListCategory
        {
            get { return m_BlackListCategory; }
            set { m_BlackListCategory = value; }
        }

        [DBSerializableField(Length = 50)]
        public string BlackListIdentifier
        {
            get { return m_BlackListIdentifier; }
            set { m_BlackListIdentifier = value; }
        }

        /// <summary>
        /// In preview, the agent may only dial the destinations listed for the contact
        /// </summary>
        [DBSerializableField()]
        public bool PreviewDestinationRestrictedToList
        {
            get { return m_PreviewDestinationRestrictedToList; }
            set { m_PreviewDestinationRestrictedToList = value; }
        }

        private int m_AllowedPostWrapup;
        private int m_DeniedPostWrapup;
        private int m_WrapupTime;
        private bool? m_WrapupExtendable;
        private int m_AutoReadyDelay;

        [DBSerializableField()]
        public int AllowedPostWrapup
        {
            get { return m_AllowedPostWrapup; }
            set { m_AllowedPostWrapup = value; }
        }

        [DBSerializableField()]
        public int DeniedPostWrapup
        {
            get { return m_DeniedPostWrapup; }
            set { m_DeniedPostWrapup = value; }
        }

        /// <summary>
        /// Wrap-up time, in seconds, added, taken off or set as AllowedPostWrapupOptions tell
        /// </summary>
        [DBSerializableField()]
        public int WrapupTime
        {
            get { return m_WrapupTime; }
            set { m_WrapupTime = value; }
        }

        [DBSerializableField()]
        public bool? WrapupExtendable
        {
            get { return m_WrapupExtendable; }
            set { m_WrapupExtendable = value; }
        }

        [DBSerializableField()]
        public int AutoReadyDelay
        {
            get { return m_AutoReadyDelay; }
            set { m_AutoReadyDelay = value; }
        }

        public PostWrapupOption AllowedPostWrapupOptions
        {
            get { return (PostWrapupOption)m_AllowedPostWrapup; }
        }

        public PostWrapupOption DeniedPostWrapupOptions
        {
            get { return (PostWrapupOption)m_DeniedPostWrapup; }
        }
        /// <summary>
        /// Active when State is above 0
        /// </summary>
        public bool Active
        {
            get { return m_State > 0; }
        }

        internal AdminAccess m_Admin;
        private List<ClosedAction> m_ClosedActions = new List<ClosedAction>();

        /// <summary>
        /// What to do when a planning of the activity is closed (admin table ClosedActions), set by
        /// AdminAccess
        /// </summary>
        public List<ClosedAction> ClosedActions
        {
            get { return m_ClosedActions; }
            internal set { m_ClosedActions = value; }
        }

        /// <summary>
        /// The queue of QueueId
        /// </summary>
        public Queue Queue
        {
            get { return m_Admin != null ? m_Admin.GetQueue(m_QueueId) : null; }
        }

        /// <summary>
        /// The root qualification of QualificationId
        /// </summary>
        public Qualification Qualification
        {
            get { return m_Admin != null ? m_Admin.GetQualification(m_QualificationId) : null; }
        }

        /// <summary>
        /// The preprocessor of PreprocessorId
        /// </summary>
        public Preprocessor Preprocessor
        {
            get { return m_Admin != null ? m_Admin.GetPreprocessor(m_PreprocessorId) : null; }
        }

        public Preprocessor Postprocessor
        {
            get { return m_Admin != null ? m_Admin.GetPreprocessor(m_PostprocessorId) : null; }
        }

        public Preprocessor PredefinedScript
        {
            get { return m_Admin != null ? m_Admin.GetPreprocessor(m_PredefinedScriptId) : null; }
        }

        public MediaType MediaType
        {
            get { return (MediaType)m_Media; }
        }

        public MediaType Type
        {
            get { return (MediaType)m_Media; }
        }

        public bool IsInbound
        {
            get { return false; }
        }

        public DialingMode Mode
        {
            get { return (DialingMode)m_DialMode; }
        }

        public OutboundMode OutboundMode
        {
            get { return (OutboundMode)m_OutboundModeId; }
        }

        public ZalriRex.AbandonRateMode AbandonRateInterpretation
        {
            get { return (ZalriRex.AbandonRateMode)m_AbandonRate; }
        }

        public string BestCallbackActivity
        {
            get { return !string.IsNullOrEmpty(m_CallbackActivityId) ? m_CallbackActivityId : m_Id; }
        }

        public Location Location
        {
            get { return m_Admin != null ? m_Admin.GetLocation(m_LocationId) : null; }
        }

        public AmdSettings AmdSettings
        {
            get { return m_Admin != null ? m_Admin.GetAmdSettings(m_AmdSettingsId) : null; }
        }

        public CallbackRule CallbackRule
        {
            get { return m_Admin != null ? m_Admin.GetCallbackRule(m_CallbackRuleId) : null; }
        }
    }
}
