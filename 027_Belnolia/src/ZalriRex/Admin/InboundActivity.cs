using System;
using ZalriRex.Data;
using System.Collections.Generic;
using System.Xml;

namespace ZalriRex.Admin
{
    /// <summary>
    /// An inbound activity (admin table InboundActivities)
    /// </summary>
    [DBSerializable(Description = "An inbound activity", TableName = "InboundActivities")]
    public class InboundActivity : AdminObject, IActivity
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
        private string m_ShortCode;
        private bool m_Reject;
        private bool m_Ring;
        private int m_InitialProfit;
        private int m_AlternateInitialProfit;
        private string m_AlternateInitialProfitRule;
        private string m_CallbackActivityId;
        private string m_VoicemailActivityId;
        private bool m_AbandonsAreCalledBack;
        private string m_AbandonsCallbackActivityId;
        private bool m_PreprocessorReplacesSkills;
        private bool m_PreprocessorReplacesLanguages;
        private int m_OverflowActionType;
        private string m_OverflowParam;
        private string m_OverflowRerouteParam;
        private string m_OverflowActiveDTMFs;
        private bool m_PromptForOverflow;
        private string m_OverflowPrompt;
        private int m_OverflowPromptStartingLoop;
        private int m_WaitMusicLength;
        private int m_EWTTransmit;
        private int m_PositionTransmit;
        private int m_SlaMode;
        private int m_SlaTime;
        private int m_SlaPercentageToHandle;
        private int m_SlaPercentageHandledInTime;
        private bool m_SlaIncludeOverflow;
        private string m_Destination;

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

        [DBSerializableField(Length = 50)]
        public string ShortCode
        {
            get { return m_ShortCode; }
            set { m_ShortCode = value; }
        }

        [DBSerializableField()]
        public bool Reject
        {
            get { return m_Reject; }
            set { m_Reject = value; }
        }

        [DBSerializableField()]
        public bool Ring
        {
            get { return m_Ring; }
            set { m_Ring = value; }
        }

        [DBSerializableField()]
        public int InitialProfit
        {
            get { return m_InitialProfit; }
            set { m_InitialProfit = value; }
        }

        [DBSerializableField()]
        public int AlternateInitialProfit
        {
            get { return m_AlternateInitialProfit; }
            set { m_AlternateInitialProfit = value; }
        }

        [DBSerializableField(Length = 200)]
        public string AlternateInitialProfitRule
        {
            get { return m_AlternateInitialProfitRule; }
            set { m_AlternateInitialProfitRule = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CallbackActivityId
        {
            get { return m_CallbackActivityId; }
            set { m_CallbackActivityId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string VoicemailActivityId
        {
            get { return m_VoicemailActivityId; }
            set { m_VoicemailActivityId = value; }
        }

        [DBSerializableField()]
        public bool AbandonsAreCalledBack
        {
            get { return m_AbandonsAreCalledBack; }
            set { m_AbandonsAreCalledBack = value; }
        }

        [DBSerializableField(Length = 50)]
        public string AbandonsCallbackActivityId
        {
            get { return m_AbandonsCallbackActivityId; }
            set { m_AbandonsCallbackActivityId = value; }
        }

        [DBSerializableField()]
        public bool PreprocessorReplacesSkills
        {
            get { return m_PreprocessorReplacesSkills; }
            set { m_PreprocessorReplacesSkills = value; }
        }

        [DBSerializableField()]
        public bool PreprocessorReplacesLanguages
        {
            get { return m_PreprocessorReplacesLanguages; }
            set { m_PreprocessorReplacesLanguages = value; }
        }

        [DBSerializableField()]
        public int OverflowActionType
        {
            get { return m_OverflowActionType; }
            set { m_OverflowActionType = value; }
        }

        [DBSerializableField(Length = 500)]
        public string OverflowParam
        {
            get { return m_OverflowParam; }
            set { m_OverflowParam = value; }
        }

        [DBSerializableField(Length = 500)]
        public string OverflowRerouteParam
        {
            get { return m_OverflowRerouteParam; }
            set { m_OverflowRerouteParam = value; }
        }

        [DBSerializableField(Length = 50)]
        public string OverflowActiveDTMFs
        {
            get { return m_OverflowActiveDTMFs; }
            set { m_OverflowActiveDTMFs = value; }
        }

        [DBSerializableField()]
        public bool PromptForOverflow
        {
            get { return m_PromptForOverflow; }
            set { m_PromptForOverflow = value; }
        }

        [DBSerializableField(Length = 200)]
        public string OverflowPrompt
        {
            get { return m_OverflowPrompt; }
            set { m_OverflowPrompt = value; }
        }

        [DBSerializableField()]
        public int OverflowPromptStartingLoop
        {
            get { return m_OverflowPromptStartingLoop; }
            set { m_OverflowPromptStartingLoop = value; }
        }

        [DBSerializableField()]
        public int WaitMusicLength
        {
            get { return m_WaitMusicLength; }
            set { m_WaitMusicLength = value; }
        }

        [DBSerializableField()]
        public int EWTTransmit
        {
            get { return m_EWTTransmit; }
            set { m_EWTTransmit = value; }
        }

        [DBSerializableField()]
        public int PositionTransmit
        {
            get { return m_PositionTransmit; }
            set { m_PositionTransmit = value; }
        }

        [DBSerializableField()]
        public int SlaMode
        {
            get { return m_SlaMode; }
            set { m_SlaMode = value; }
        }

        [DBSerializableField()]
        public int SlaTime
        {
            get { return m_SlaTime; }
            set { m_SlaTime = value; }
        }

        [DBSerializableField()]
        public int SlaPercentageToHandle
        {
            get { return m_SlaPercentageToHandle; }
            set { m_SlaPercentageToHandle = value; }
        }

        [DBSerializableField()]
        public int SlaPercentageHandledInTime
        {
            get { return m_SlaPercentageHandledInTime; }
            set { m_SlaPercentageHandledInTime = value; }
        }

        [DBSerializableField()]
        public bool SlaIncludeOverflow
        {
            get { return m_SlaIncludeOverflow; }
            set { m_SlaIncludeOverflow = value; }
        }

        /// <summary>
        /// The numbering plan entry the activity is reached on
        /// </summary>
        [DBSerializableField(Length = 50)]
        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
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
            get { return true; }
        }

        public OverflowAction OverflowActionTypeValue
        {
            get { return (OverflowAction)m_OverflowActionType; }
        }

        public Frequency EWTTransmitFrequency
        {
            get { return (Frequency)m_EWTTransmit; }
        }

        public Frequency PositionTransmitFrequency
        {
            get { return (Frequency)m_PositionTransmit; }
        }

        /// <summary>
        /// The callback activity of the abandoned calls: AbandonsCallbackActivityId, else
        /// CallbackActivityId
        /// </summary>
        public string BestAbandonsCallbackActivity
        {
            get { return !string.IsNullOrEmpty(m_AbandonsCallbackActivityId) ? m_AbandonsCallbackActivityId : m_CallbackActivityId; }
        }

        public string BestCallbackActivity
        {
            get { return m_CallbackActivityId; }
        }

        private List<ClosedAction> m_ClosedActions = new List<ClosedAction>();
        private List<ActivityQueue> m_ActivityQueues = new List<ActivityQueue>();
        private List<ActivitySkill> m_ActivitySkills = new List<ActivitySkill>();
        private List<ActivityLanguage> m_ActivityLanguages = new List<ActivityLanguage>();

        /// <summary>
        /// What to do when a planning of the activity is closed (admin table ClosedActions), set by
        /// AdminAccess
        /// </summary>
        public List<ClosedAction> ClosedActions
        {
            get { return m_ClosedActions; }
            internal set { m_ClosedActions = value; }
        }

        public List<ActivityQueue> ActivityQueues
        {
            get { return m_ActivityQueues; }
            internal set { m_ActivityQueues = value; }
        }

        public List<ActivitySkill> ActivitySkills
        {
            get { return m_ActivitySkills; }
            internal set { m_ActivitySkills = value; }
        }

        public List<ActivityLanguage> ActivityLanguages
        {
            get { return m_ActivityLanguages; }
            internal set { m_ActivityLanguages = value; }
        }
    }
}
