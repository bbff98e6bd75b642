/*
 * Defines twenty supervision categories numbered 0 to 19, grouped by a base category (Agents,
 * Inbounds, Outbounds, Queues, Campaigns), each followed by its real-time, history, production,
 * contact-list or remarks variants.
 */
namespace ZalriRex.ApplicationServer
{
    internal enum SupervisionCategory
    {
        Agents = 0,
        AgentsRealTime = 1,
        AgentsHistory = 2,
        AgentsProduction = 3,
        Inbounds = 4,
        InboundsRealTime = 5,
        InboundsHistory = 6,
        InboundsProduction = 7,
        Outbounds = 8,
        OutboundsContactListInfo = 9,
        OutboundsRemarks = 10,
        OutboundsRealTime = 11,
        OutboundsHistory = 12,
        OutboundsProduction = 13,
        Queues = 14,
        QueuesRealTime = 15,
        QueuesHistory = 16,
        Campaigns = 17,
        CampaignsProduction = 18,
        CampaignsContactListInfo = 19
    }
}
