using System;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The role a party plays in a conversation: a set of flags, tested with (role &amp; X) == X.
	/// The first bits (Caller to OnHold) pick the resource format of a destination; a server role
	/// that takes its resource from a queue or supervision point carries that bit as well.
	/// Other spellings used by callers are listed with the value of the role they name.
	/// </summary>
	[Flags]
	public enum PartyRole
	{
		None = 0,
		Unknown = 0x1,
		Caller = 0x2,
		Called = 0x4,
		Ringing = 0x8,
		Forward = 0x10,
		Bridged = 0x20,
		OnHold = 0x40,
		Customer = 0x80,
		Agent = 0x100,
		ConsultedAgent = 0x200,
		Supervisor = 0x400,
		Queue = 0x800,
		IVR = 0x1000,
		Announcer = 0x2000,
		AmdServer = 0x4000,
		Preprocessor = 0x8000,
		QueueServer = 0x10000,
		RecordingServer = 0x20000,
		MonitoringServer = 0x40000,
		/// <summary>Ringback tone: the ringing resource played to a waiting party.</summary>
		Ringer = 0x80000 | Ringing,
		StaticAnnouncer = 0x100000,
		Consultation = 0x200000,
		Waiting = 0x400000,
		MonitoringTarget = 0x1000000,
		BlindTransferTarget = 0x2000000,
		BlindTransferOriginal = 0x4000000,
		Cable = 0x8000000,
		/// <summary>Hold music: the queue resource played to a held party.</summary>
		HoldServer = 0x10000000 | Queue | OnHold,
		/// <summary>Conference mixer: the supervision point the parties are bridged to.</summary>
		ConferenceBridge = 0x20000000 | Supervisor | Bridged,
		SystemHold = HoldServer,
		CallProgress = Ringer,

		CLIENT = Customer, CTI_ROLE_CUSTOMER = Customer, Contact = Customer, Campaign = Preprocessor,
		CTI_ROLE_AGENT = Agent, FutureAgent = Agent,
		CTI_ROLE_CONSULTED_AGENT = ConsultedAgent,
		Ivr = IVR, IVR_Client = IVR, Server = IVR,
		CTI_ROLE_PREPROCESSOR = Preprocessor,
		CTI_ROLE_QUEUE_SERVER = QueueServer,
		CTI_ROLE_ANNOUNCER = Announcer, CTI_ROLE_INTERNAL_ANNOUNCER = Announcer, AnnouncerConnected = Announcer,
		CTI_ROLE_EXTERNAL_ANNOUNCER = StaticAnnouncer,
		CTI_ROLE_AMD_SERVER = AmdServer,
		Recording = RecordingServer,
		Tap = MonitoringServer,
	}
}
