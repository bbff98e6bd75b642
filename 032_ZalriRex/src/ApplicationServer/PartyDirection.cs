namespace ZalriRex.ApplicationServer
{
	public enum PartyDirection
	{
		Unknown,
		Inbound,
		Outbound,
		Internal,

		In = Inbound, CTI_PARTY_DIRECTION_INBOUND = Inbound,
	}
}
