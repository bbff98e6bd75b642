/*
 * Declares two internal category enums, one detailed and one simple, for agents, inbounds,
 * outbounds, queues, campaigns and teams. It also declares a delegate that computes one object
 * from field helpers and raw values, and a flags enum of dialing remarks.
 */
using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer
{
	internal enum IxlaVelCategory
	{
		Agents,
		AgentsRealTime,
		AgentsHistory,
		AgentsProduction,
		Inbounds,
		InboundsRealTime,
		InboundsHistory,
		InboundsProduction,
		Outbounds,
		OutboundsContactListInfo,
		OutboundsRemarks,
		OutboundsRealTime,
		OutboundsHistory,
		OutboundsProduction,
		Queues,
		QueuesRealTime,
		QueuesHistory,
		QueuesAdmin,
		Campaigns,
		CampaignsProduction,
		CampaignsContactListInfo,
		Teams,
	}

	internal enum IxlaVelSimpleCategory
	{
		/// <summary>
		/// None is the enum's zero, and so its default value.
		/// </summary>
		None,
		Agent,
		Inbound,
		Outbound,
		Queue,
		Campaign,
		Team,
	}
    
    public delegate object ComputeDelegate(FieldHelper[] fields, object[] rawValues);

    /// <summary>
    /// Each remark is its own bit, so remarks combine. For example, Paused | AbandonRateLimit is
    /// 0x0A, and None (0) means no bit is set.
    /// </summary>
    [Flags]
    public enum DialRemark
    {
        None = 0,

        UpAndRunning = 0x01,

        Paused = 0x02,

        NoDialingGroup = 0x04,

        AbandonRateLimit = 0x08,

        MaxDialPerAgentLimit = 0x10,

        LinesRestrictionLimit = 0x20,

        DialiableRecordsLimit = 0x40,

        HighCongestionRatio = 0x80,

        CongestionRatioPreventsDialing = 0x100,

        MoreLockedCallsThanLockedAgents = 0x200,
    }
}
