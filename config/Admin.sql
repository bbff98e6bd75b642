-- The admin database that AdminAccess reads (027 ZalriRex.Admin): one table per admin class,
-- its columns from the class's DB attributes as DataManager maps them. Nothing in the program
-- creates it; no rows ship.
CREATE DATABASE Admin
GO
USE Admin
GO

CREATE TABLE Agents (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Account NVarChar(50) NULL,
    Password NVarChar(50) NULL,
    PassKey NVarChar(100) NULL,
    FirstName NVarChar(50) NULL,
    LastName NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    TeamId NVarChar(50) NULL,
    GroupKey NVarChar(50) NULL,
    SupGroupKey NVarChar(50) NULL,
    SupervisorRights Int NULL,
    PhoneId NVarChar(50) NULL,
    CallerIdentification NVarChar(50) NULL,
    ExternalEmployeeId NVarChar(50) NULL,
    CustomerVisibilityLevel Int NULL,
    State Int NULL,
    AllowedPostWrapup Int NULL,
    DeniedPostWrapup Int NULL,
    WrapupTime Int NULL,
    WrapupExtendable Bit NULL,
    AutoReadyDelay Int NULL
)
GO

CREATE TABLE Users (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Login NVarChar(50) NULL,
    Password NVarChar(50) NULL,
    FirstName NVarChar(50) NULL,
    LastName NVarChar(50) NULL,
    ProfileId NVarChar(50) NULL,
    State Int NULL
)
GO

CREATE TABLE Teams (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    GroupKey NVarChar(50) NULL,
    State Int NULL,
    AllowedPostWrapup Int NULL,
    DeniedPostWrapup Int NULL,
    WrapupTime Int NULL,
    WrapupExtendable Bit NULL,
    AutoReadyDelay Int NULL
)
GO

CREATE TABLE Queues (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    CampaignId NVarChar(50) NULL,
    ShortCode NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    GroupKey NVarChar(50) NULL,
    WaitResource NVarChar(200) NULL,
    OverflowConditionType Int NULL,
    OverflowConditionParam Float NULL,
    OverflowActionType Int NULL,
    OverflowParam NVarChar(500) NULL,
    OverflowRerouteParam NVarChar(500) NULL,
    State Int NULL,
    PickupAllowed Bit NULL
)
GO

CREATE TABLE Campaigns (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    ConnectionString NVarChar(500) NULL,
    UserTable NVarChar(50) NULL,
    SystemTable NVarChar(50) NULL,
    GroupKey NVarChar(50) NULL,
    State Int NULL,
    Qualification NVarChar(50) NULL,
    NumberFormat NVarChar(50) NULL,
    WorkflowId NVarChar(50) NULL,
    AppointmentsContext NVarChar(50) NULL,
    FieldsConfig Xml NULL,
    ExternalData Xml NULL,
    QuotasTable NVarChar(50) NULL,
    QuotasTimeRelatedField NVarChar(50) NULL,
    QuotasTimeRelatedFieldIsNow Bit NULL,
    QuotasGranularity Int NULL,
    QuotasMinimumDelay Int NULL,
    QuotasMaximumDelay Int NULL
)
GO

CREATE TABLE InboundActivities (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    CampaignId NVarChar(50) NULL,
    QueueId NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    GroupKey NVarChar(50) NULL,
    State Int NULL,
    Media Int NULL,
    QualificationId NVarChar(50) NULL,
    QualificationRequired Bit NULL,
    DisableManualQualification Int NULL,
    PreprocessorId NVarChar(50) NULL,
    PostprocessorId NVarChar(50) NULL,
    PredefinedScriptId NVarChar(50) NULL,
    Script NVarChar(500) NULL,
    ScriptParams NVarChar(500) NULL,
    PluginId NVarChar(50) NULL,
    WorkflowId NVarChar(50) NULL,
    HoldPrompt NVarChar(200) NULL,
    MusicPrompt NVarChar(200) NULL,
    WaitResource NVarChar(200) NULL,
    ListenAllowed Bit NULL,
    IsCallbackNumberReadOnly Bit NULL,
    RecordingPlaybackLevel Int NULL,
    Recorded Bit NULL,
    StatsOptions NVarChar(200) NULL,
    DataSources NVarChar(1000) NULL,
    ProviderConfigSettings Xml NULL,
    Lines Int NULL,
    ShortCode NVarChar(50) NULL,
    Reject Bit NULL,
    Ring Bit NULL,
    InitialProfit Int NULL,
    AlternateInitialProfit Int NULL,
    AlternateInitialProfitRule NVarChar(200) NULL,
    CallbackActivityId NVarChar(50) NULL,
    VoicemailActivityId NVarChar(50) NULL,
    AbandonsAreCalledBack Bit NULL,
    AbandonsCallbackActivityId NVarChar(50) NULL,
    PreprocessorReplacesSkills Bit NULL,
    PreprocessorReplacesLanguages Bit NULL,
    OverflowActionType Int NULL,
    OverflowParam NVarChar(500) NULL,
    OverflowRerouteParam NVarChar(500) NULL,
    OverflowActiveDTMFs NVarChar(50) NULL,
    PromptForOverflow Bit NULL,
    OverflowPrompt NVarChar(200) NULL,
    OverflowPromptStartingLoop Int NULL,
    WaitMusicLength Int NULL,
    EWTTransmit Int NULL,
    PositionTransmit Int NULL,
    SlaMode Int NULL,
    SlaTime Int NULL,
    SlaPercentageToHandle Int NULL,
    SlaPercentageHandledInTime Int NULL,
    SlaIncludeOverflow Bit NULL,
    Destination NVarChar(50) NULL,
    AllowedPostWrapup Int NULL,
    DeniedPostWrapup Int NULL,
    WrapupTime Int NULL,
    WrapupExtendable Bit NULL,
    AutoReadyDelay Int NULL
)
GO

CREATE TABLE OutboundActivities (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    CampaignId NVarChar(50) NULL,
    QueueId NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    GroupKey NVarChar(50) NULL,
    State Int NULL,
    Media Int NULL,
    QualificationId NVarChar(50) NULL,
    QualificationRequired Bit NULL,
    DisableManualQualification Int NULL,
    PreprocessorId NVarChar(50) NULL,
    PostprocessorId NVarChar(50) NULL,
    PredefinedScriptId NVarChar(50) NULL,
    Script NVarChar(500) NULL,
    ScriptParams NVarChar(500) NULL,
    PluginId NVarChar(50) NULL,
    WorkflowId NVarChar(50) NULL,
    HoldPrompt NVarChar(200) NULL,
    MusicPrompt NVarChar(200) NULL,
    WaitResource NVarChar(200) NULL,
    ListenAllowed Bit NULL,
    IsCallbackNumberReadOnly Bit NULL,
    RecordingPlaybackLevel Int NULL,
    Recorded Bit NULL,
    StatsOptions NVarChar(200) NULL,
    DataSources NVarChar(1000) NULL,
    ProviderConfigSettings Xml NULL,
    Lines Int NULL,
    DialMode Int NULL,
    Paused Bit NULL,
    OutboundModeId Int NULL,
    LocationId NVarChar(50) NULL,
    CarrierId NVarChar(50) NULL,
    Originator NVarChar(200) NULL,
    CallbackActivityId NVarChar(50) NULL,
    RingTime Int NULL,
    AutoDialDelay Int NULL,
    AutoDialDelayExtendable Bit NULL,
    EnqueueCallbacks Bit NULL,
    TargetedCallbackNeverPaused Bit NULL,
    InformationalLanguage NVarChar(50) NULL,
    MaxDialPerAgent Int NULL,
    DialPerAgent Int NULL,
    AbandonRate Int NULL,
    MaxAbandons Int NULL,
    TargetAbandons Int NULL,
    AmdSettingsId NVarChar(50) NULL,
    AmdPrompt NVarChar(200) NULL,
    CallbackRuleId NVarChar(50) NULL,
    BlackListProvider Xml NULL,
    BlackListCategory Int NULL,
    BlackListIdentifier NVarChar(50) NULL,
    PreviewDestinationRestrictedToList Bit NULL,
    AllowedPostWrapup Int NULL,
    DeniedPostWrapup Int NULL,
    WrapupTime Int NULL,
    WrapupExtendable Bit NULL,
    AutoReadyDelay Int NULL
)
GO

CREATE TABLE Qualifications (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ParentId NVarChar(50) NULL,
    ShortCode NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    Positive Int NULL,
    PositiveUpdatable Bit NULL,
    Argued Bit NULL,
    Exportable Bit NULL,
    GroupKey NVarChar(50) NULL,
    Active Bit NULL,
    DisplayOrder Int NULL,
    Action Int NULL,
    ActionParameters NVarChar(500) NULL,
    Delay Int NULL,
    NewActivity NVarChar(50) NULL,
    SystemMapping Int NULL,
    CustomValue NVarChar(500) NULL,
    TriggerHangup Bit NULL,
    KeepRecording Bit NULL,
    IgnoreMaxDialAttempts Bit NULL,
    WorkflowId NVarChar(50) NULL,
    AllowedPostWrapup Int NULL,
    DeniedPostWrapup Int NULL,
    WrapupTime Int NULL,
    WrapupExtendable Bit NULL,
    AutoReadyDelay Int NULL
)
GO

CREATE TABLE Phones (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Code NVarChar(50) NULL,
    ShortCode NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    Address NVarChar(200) NULL,
    UserAgent NVarChar(200) NULL,
    LocationId NVarChar(50) NULL,
    ResourceId NVarChar(50) NULL,
    AgentAssociation NVarChar(50) NULL,
    CallerIdentification NVarChar(50) NULL,
    Register Bit NULL,
    KeepConnected Bit NULL,
    AutoAnswer Bit NULL,
    AutoAnswerDelay Int NULL,
    IntegratedSoftphone Bit NULL,
    ExternalLine Bit NULL,
    GroupKey NVarChar(50) NULL,
    State Int NULL
)
GO

CREATE TABLE Resources (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    BaseUri NVarChar(200) NULL,
    LocationId NVarChar(50) NULL,
    UserAgent NVarChar(200) NULL,
    Cost Float NULL,
    MaxLines Int NULL,
    MaxInLines Int NULL,
    MaxOutLines Int NULL,
    OutboundGateway NVarChar(200) NULL,
    Announcer NVarChar(200) NULL,
    AnsweringMachineDetector NVarChar(200) NULL,
    ConferenceBridge NVarChar(200) NULL,
    HoldMusicPlayer NVarChar(200) NULL,
    IvrPlayer NVarChar(200) NULL,
    QueueLoopPlayer NVarChar(200) NULL,
    Monitoring NVarChar(200) NULL,
    Recording NVarChar(200) NULL,
    RecordingPlayer NVarChar(200) NULL,
    Ringer NVarChar(200) NULL,
    SSHSettings NVarChar(500) NULL,
    GroupKey NVarChar(50) NULL,
    State Int NULL
)
GO

CREATE TABLE Settings (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Value NVarChar(500) NULL
)
GO

CREATE TABLE Pauses (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    TeamId NVarChar(50) NULL,
    PauseGroupId NVarChar(50) NULL,
    GroupKey NVarChar(50) NULL,
    Active Bit NULL
)
GO

CREATE TABLE PauseGroups (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    GroupKey NVarChar(50) NULL,
    Active Bit NULL
)
GO

CREATE TABLE Prompts (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ShortCode NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    Language NVarChar(10) NULL,
    Path NVarChar(500) NULL,
    RelativePath NVarChar(500) NULL,
    MohClass NVarChar(50) NULL,
    Active Bit NULL
)
GO

CREATE TABLE Preprocessors (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    Resource NVarChar(200) NULL,
    Address NVarChar(200) NULL,
    DeviceDescription NVarChar(500) NULL,
    SendDtmf Bit NULL,
    DropAfter Bit NULL,
    EditorUrl NVarChar(500) NULL,
    EditorParams NVarChar(500) NULL,
    Active Bit NULL
)
GO

CREATE TABLE Locations (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    NumberFormat NVarChar(50) NULL,
    MaxLines Int NULL,
    MaxOutLines Int NULL
)
GO

CREATE TABLE Carriers (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    Code NVarChar(50) NULL,
    Prefix NVarChar(50) NULL,
    DefaultOriginator NVarChar(200) NULL
)
GO

CREATE TABLE NumberFormats (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    CountryCode NVarChar(10) NULL,
    NationalPrefix NVarChar(10) NULL,
    InternationalPrefix NVarChar(10) NULL
)
GO

CREATE TABLE Plannings (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL
)
GO

CREATE TABLE PlanningPeriods (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    PlanningId NVarChar(50) NULL,
    Date DateTime NULL,
    DayOfWeek Int NULL,
    StartMinute Int NULL,
    EndMinute Int NULL,
    ClosedReasonId NVarChar(50) NULL
)
GO

CREATE TABLE AmdSettings (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ServerUrl NVarChar(200) NULL,
    InitialSilence Int NULL,
    Greeting Int NULL,
    AfterGreetingSilence Int NULL,
    TotalAnalysisTime Int NULL,
    MinimumWordLength Int NULL,
    BetweenWordsSilence Int NULL,
    MaximumNumberOfWords Int NULL,
    SilenceTreshold Int NULL,
    RingDuration Int NULL,
    DropMachine Bit NULL,
    DropHuman Bit NULL,
    DropUnsure Bit NULL,
    PromptMachine Bit NULL,
    PromptHuman Bit NULL,
    PromptUnsure Bit NULL
)
GO

CREATE TABLE CallbackRules (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    MaxDialAttempts Int NULL,
    CallbackValidity Int NULL
)
GO

CREATE TABLE CallbackRuleActions (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    CallbackRuleId NVarChar(50) NULL,
    Rank Int NULL,
    Reason Int NULL,
    MinConsecutive Int NULL,
    MaxTotalDialed Int NULL,
    ForCallbacks Bit NULL,
    Action Int NULL,
    LooseTarget Bit NULL,
    RelativeDelay Int NULL,
    Validity Int NULL,
    DialingModeOverride Int NULL
)
GO

CREATE TABLE Plugins (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    Icon VarBinary(MAX) NULL,
    CapabilityFlags Int NULL
)
GO

CREATE TABLE AppointmentsContexts (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL,
    PlanningId NVarChar(50) NULL,
    DatabaseName NVarChar(128) NULL,
    StartTime NVarChar(10) NULL,
    EndTime NVarChar(10) NULL,
    Granularity Int NULL,
    DefaultAppointmentDuration Int NULL,
    InitialDelay Int NULL
)
GO

CREATE TABLE AppointmentsMembers (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Context NVarChar(50) NULL,
    AreaId NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    MailboxId NVarChar(200) NULL,
    Password NVarChar(100) NULL,
    PlanningId NVarChar(50) NULL
)
GO

CREATE TABLE AppointmentsAreas (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Context NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    Condition NVarChar(1000) NULL,
    MaxAppointments Int NULL,
    MaxConcurentAppointments Int NULL
)
GO

CREATE TABLE NumberingRules (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    LocationId NVarChar(50) NULL,
    Rank Int NULL,
    CallTypes Int NULL,
    SourcePattern NVarChar(200) NULL,
    DestinationPattern NVarChar(200) NULL,
    Allowed Bit NULL,
    CarrierSelection NVarChar(50) NULL,
    SourceReplace NVarChar(200) NULL,
    DestinationReplace NVarChar(200) NULL
)
GO

CREATE TABLE NumberingPlan (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Entry NVarChar(100) NULL
)
GO

CREATE TABLE LocationCosts (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    FromLocationId NVarChar(50) NULL,
    ToLocationId NVarChar(50) NULL,
    Cost Int NULL
)
GO

CREATE TABLE ViewRestrictions (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    UserId NVarChar(50) NULL,
    TargetType Int NULL,
    TargetId NVarChar(50) NULL,
    IncludeChildren Bit NULL,
    Allowed Bit NULL,
    InformationLevel Int NULL
)
GO

CREATE TABLE ClosedActions (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ActivityId NVarChar(50) NULL,
    PlanningId NVarChar(50) NULL,
    ClosedReasonId NVarChar(50) NULL,
    ActionType Int NULL,
    Param NVarChar(500) NULL,
    RerouteParam NVarChar(500) NULL,
    OutboundClosingAction Int NULL
)
GO

CREATE TABLE DynamicParameterRules (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ParameterId NVarChar(50) NULL,
    LocationId NVarChar(50) NULL,
    ActivityId NVarChar(50) NULL,
    Value NVarChar(1000) NULL
)
GO

CREATE TABLE AgentTeams (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    AgentId NVarChar(50) NULL,
    TeamId NVarChar(50) NULL,
    BaseLevel Int NULL
)
GO

CREATE TABLE AgentSkills (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    AgentId NVarChar(50) NULL,
    SkillId NVarChar(50) NULL,
    Level Int NULL
)
GO

CREATE TABLE TeamCrossPoints (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    TeamId NVarChar(50) NULL,
    QueueId NVarChar(50) NULL,
    BaseLevel Int NULL,
    State Int NULL
)
GO

CREATE TABLE ResourceCarriers (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ResourceId NVarChar(50) NULL,
    CarrierId NVarChar(50) NULL
)
GO

CREATE TABLE ActivityQueues (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ActivityId NVarChar(50) NULL,
    QueueId NVarChar(50) NULL
)
GO

CREATE TABLE ActivitySkills (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ActivityId NVarChar(50) NULL,
    SkillId NVarChar(50) NULL,
    Level Int NULL,
    MinLevel Int NULL,
    DecreaseDuration Int NULL
)
GO

CREATE TABLE ActivityLanguages (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    ActivityId NVarChar(50) NULL,
    LanguageId NVarChar(50) NULL,
    Level Int NULL,
    MinLevel Int NULL,
    DecreaseDuration Int NULL
)
GO

CREATE TABLE Skills (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    Description NVarChar(500) NULL
)
GO

CREATE TABLE Attachments (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    CampaignId NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    Language NVarChar(50) NULL,
    CompatibleMedias Int NULL
)
GO

CREATE TABLE PredefinedTexts (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    CampaignId NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    Language NVarChar(50) NULL,
    CompatibleMedias Int NULL,
    TextContent NVarChar(MAX) NULL,
    HtmlContent NVarChar(MAX) NULL
)
GO

CREATE TABLE AddressBookEntries (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    AddressBookId NVarChar(50) NULL,
    Type Int NULL,
    Target NVarChar(50) NULL,
    ShortCode NVarChar(50) NULL,
    Description NVarChar(500) NULL,
    Category NVarChar(100) NULL,
    Phone NVarChar(100) NULL,
    Email NVarChar(200) NULL,
    IMAddress NVarChar(200) NULL,
    Goals Int NULL
)
GO

CREATE TABLE AddressBookSettings (
    Id NVarChar(50) NOT NULL PRIMARY KEY,
    OwnerId NVarChar(50) NULL,
    AddressBookId NVarChar(50) NULL,
    Action Int NULL
)
GO
