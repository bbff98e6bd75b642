using System;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// A party of a CTI conversation (a phone, agent, customer or media resource), as the
	/// controller sees and drives it.
	/// </summary>
	public interface ICtiParty
	{
		string ID { get; }
		ICtiConversation Conversation { get; }
		PartyRole Role { get; set; }
		PartyState State { get; }
		PartyState PreviousState { get; }
		PartyDirection Direction { get; }
		ProgressStep ProgressState { get; }
		DateTime LastProgress { get; }

		string Address { get; set; }
		string Location { get; set; }
		string DeviceDescription { get; }
		string ResourceId { get; }
		string MonitorId { get; }
		string HeldByAssociationId { get; set; }
		int SequenceNumber { get; }
		int PublicSequenceNumber { get; }

		string ANI { get; }
		string ShortANI { get; }
		string RestrictedShortANI { get; }
		string DNIS { get; }
		string ShortDNIS { get; }

		bool IsRoleUnknown { get; }
		bool IsRoleAgent { get; }
		bool IsRoleConsultedAgent { get; }
		bool IsRoleCustomer { get; }
		bool IsRoleHoldServer { get; }
		bool IsRoleQueueServer { get; }
		bool IsRolePreprocessor { get; }
		bool IsRoleConferenceBridge { get; }
		bool IsRoleAmdServer { get; }
		bool IsRoleMonitoringServer { get; }
		bool IsRoleAnnouncer { get; }

		void Ring();
		void SendDtmf(string dtmf);
		void SendCustomInfo();
		void SendCustomInfo(string data);
		void Kill();
		void Clear();
		void Clear(int reason);
		string EnsureAgent(string associationId, string monitoringUniqueId);
	}
}
