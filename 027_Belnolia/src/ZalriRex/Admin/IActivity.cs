using System;
using System.Xml;

namespace ZalriRex.Admin
{
    /// <summary>
    /// An activity, inbound or outbound
    /// </summary>
    public interface IActivity
    {
        string Id { get; }
        string CampaignId { get; }
        string QueueId { get; }
        string Description { get; }
        string GroupKey { get; }
        bool Active { get; }
        bool IsInbound { get; }
        Queue Queue { get; }
        MediaType MediaType { get; }
        MediaType Type { get; }
        Qualification Qualification { get; }
        bool QualificationRequired { get; }
        int DisableManualQualification { get; }
        Preprocessor Postprocessor { get; }
        Preprocessor PredefinedScript { get; }
        string Script { get; }
        string ScriptParams { get; }
        string PluginId { get; }
        string WorkflowId { get; }
        string HoldPrompt { get; }
        string MusicPrompt { get; }
        string WaitResource { get; }
        bool ListenAllowed { get; }
        bool IsCallbackNumberReadOnly { get; }
        int RecordingPlaybackLevel { get; }
        string StatsOptions { get; }
        string DataSources { get; }
        XmlDocument ProviderConfigSettings { get; }
        string BestCallbackActivity { get; }
        PostWrapupOption AllowedPostWrapupOptions { get; }
        PostWrapupOption DeniedPostWrapupOptions { get; }
        int WrapupTime { get; }
        bool? WrapupExtendable { get; }
        int AutoReadyDelay { get; }
    }
}
