using System;
using System.Text.RegularExpressions;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The settings of a CTI server domain as its call controller and agent station validator
	/// read them (implemented by the SIP server settings).
	/// </summary>
	public interface ICtiSettings
	{
		string ServerId { get; }
		string SiteId { get; }
		IDomain Domain { get; }
		int Debug { get; }

		string HttpServerRoot { get; }
		string RecordingFolderName { get; }
		string PostRecordedConversationCommand { get; }
		bool ControlledRecording { get; }
		bool StopRecordingOnExternalTransfer { get; }

		string AgentSpecialHeader { get; }
		bool SipCallerIdentification { get; }
		string SipCallerIdentificationFormat { get; }
		string OutboundOriginatorPattern { get; }
		string DefaultDoNewCallSuffix { get; }
		string InitialConnector { get; }
		string PreConnection { get; }
		bool RingbackResource { get; }
		string RingTimeAmd { get; }

		Regex E1Down { get; }
		Regex Busy { get; }
		Regex Congestion { get; }
		Regex AnsweringMachine { get; }
		Regex NoAnswer { get; }
		Regex Disturbed { get; }
		Regex DynamicAgentStationValidationRule { get; }
		bool UnknownEndResaonIsNoAnswer { get; }

		int AgentConnectionTimeout { get; }
		int MainConnectionTimeout { get; }
		int MinimumConnectionTimeoutBeforeRing { get; }
		int GenerateDummyRingbackDelay { get; }
		int MinimumRingDuration { get; }
		int OverflowDisconnectCode { get; }
		int AgentQueuesMaxWaitOverflow { get; }
		int AutoReadyDelay { get; }
		int InboundQueueMusicDelay { get; }
		int OutboundQueueMusicDelay { get; }

		bool DialRequestEnqueuedByCarriers { get; }
		int CarrierOverloadMinimumDelay { get; }

		bool SendMonGroup { get; }
		int SendMonGroupDelay { get; }

		bool ConsultationModelIsFull { get; }
		bool ConsultedAgentBecomesNotReady { get; }
		bool MapExtToAgtForBlind { get; }
		bool ResetSkillsOnQueueForward { get; }
		bool ResetLanguagesOnQueueForward { get; }
		bool AllowDirectCalls { get; }
		bool DirectCallsForcePause { get; }
		bool AllowInboundToAgentAccount { get; }
		bool TargetedCallsQueued { get; }
		bool DropConnectionOnPause { get; }
		bool QueueStatsOnImmediateOverflow { get; }
		bool NumberingRulesReplaceStatDestination { get; }
		bool BroadcastDTMFs { get; }

		string PhoneCommandsPrefix { get; }
		string PhoneCommandReady { get; }
		string PhoneCommandPause { get; }
		string PhoneCommandLogin { get; }
		string PhoneCommandLogout { get; }
		string PhoneCommandListen { get; }

		string MonitorPrevious { get; }
		string MonitorWarn { get; }
		string MonitorNext { get; }
		string MonitorWaitNext { get; }
	}
}
