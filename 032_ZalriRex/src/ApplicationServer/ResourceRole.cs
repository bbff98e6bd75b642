namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The media resources a SIP domain lists in its resources configuration, and the names the
	/// controller asks them by.
	/// </summary>
	public enum ResourceRole
	{
		AnsweringMachineDetector,
		ConferenceMedia,
		HoldMedia,
		IvrMedia,
		Monitoring,
		OutboundGateway,
		QueueMedia,
		Recording,
		RecordingMedia,
		RingTone,
		Announcer,

		AmdServer = AnsweringMachineDetector,
		Bridged = ConferenceMedia, SupervisorPoint = ConferenceMedia,
		Held = HoldMedia,
		IVR = IvrMedia, Preprocessor = IvrMedia,
		MonitoringPoint = Monitoring, MonitoringServer = Monitoring,
		Gateway = OutboundGateway, Device = OutboundGateway, SatDevice = OutboundGateway,
		Calling = OutboundGateway, Called = OutboundGateway, Forward = OutboundGateway,
		Regular = QueueMedia, Waiting = QueueMedia, QueueServer = QueueMedia, CTI_RESOURCE_PROCESSOR = QueueMedia, Fallback = QueueMedia,
		Recorder = Recording, RecordingServer = Recording, RecordingPoint = Recording,
		PlaybackPoint = RecordingMedia,
		Ringing = RingTone,
	}
}
