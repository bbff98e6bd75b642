namespace ZalriRex.Statistics
{
    public class TeamDescription { }
    public class CampaignDescription { }
    public class AgentSupervisionHistory { }
    public class AgentStateMediaItem { public AgentStateMediaItem(MediaType m) { } }
    public class AgentGlobalInformation { }
    public class RelationshipItem { }
    public class RN { public RN(string p) { } }
}
namespace ZalriRex.Supervision
{
    public class DispatcherPublisher { public DispatcherPublisher(ZalriRex.Dispatcher.IDispatcherClient c) { } }
}
