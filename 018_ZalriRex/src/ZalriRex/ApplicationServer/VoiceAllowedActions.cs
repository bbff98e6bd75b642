using System;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The voice actions an agent's client may offer on a contact; sent to the dispatcher as
	/// the integer value of the flags.
	/// </summary>
	[Flags]
	public enum VoiceAllowedActions
	{
		INDONOTHING = 0,
		AcceptDistribution = 0x1,
		Drop = 0x2,
		HoldIsAllowed = 0x4,
		AcceptorMergeIsAllowed = 0x8,
		MakeConferenceIsAllowed = 0x10,
		TransferConsult = 0x20,
		BlindTransfer = 0x40,
		DisconnectAfterHold = 0x80,
	}
}
