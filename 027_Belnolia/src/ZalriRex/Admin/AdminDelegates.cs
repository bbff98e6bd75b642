using System;

namespace ZalriRex.Admin
{
    public delegate void InitializedDelegate();
    public delegate void AgentTeamChangedDelegate(Agent oldValue, Agent newValue);

    public delegate void AgentAddedDelegate(Agent added);
    public delegate void AgentDeletedDelegate(Agent removed);
    public delegate void AgentUpdatedDelegate(Agent previous, Agent current);
    public delegate void TeamAddedDelegate(Team added);
    public delegate void TeamDeletedDelegate(Team removed);
    public delegate void TeamUpdatedDelegate(Team previous, Team current);
    public delegate void QueueAddedDelegate(Queue added);
    public delegate void QueueDeletedDelegate(Queue removed);
    public delegate void QueueUpdatedDelegate(Queue previous, Queue current);
    public delegate void CampaignAddedDelegate(Campaign added);
    public delegate void CampaignDeletedDelegate(Campaign removed);
    public delegate void CampaignUpdatedDelegate(Campaign previous, Campaign current);
    public delegate void InboundActivityAddedDelegate(InboundActivity added);
    public delegate void InboundActivityDeletedDelegate(InboundActivity removed);
    public delegate void InboundActivityUpdatedDelegate(InboundActivity previous, InboundActivity current);
    public delegate void OutboundActivityAddedDelegate(OutboundActivity added);
    public delegate void OutboundActivityDeletedDelegate(OutboundActivity removed);
    public delegate void OutboundActivityUpdatedDelegate(OutboundActivity previous, OutboundActivity current);
    public delegate void QualificationAddedDelegate(Qualification added);
    public delegate void QualificationDeletedDelegate(Qualification removed);
    public delegate void QualificationUpdatedDelegate(Qualification previous, Qualification current);
    public delegate void PhoneAddedDelegate(Phone added);
    public delegate void PhoneDeletedDelegate(Phone removed);
    public delegate void PhoneUpdatedDelegate(Phone previous, Phone current);
    public delegate void ResourceAddedDelegate(Resource added);
    public delegate void ResourceDeletedDelegate(Resource removed);
    public delegate void ResourceUpdatedDelegate(Resource previous, Resource current);
    public delegate void SettingAddedDelegate(Setting added);
    public delegate void SettingDeletedDelegate(Setting removed);
    public delegate void SettingUpdatedDelegate(Setting previous, Setting current);
}
