namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// Created by type name from the SIP domain's controller setting: gets the settings, then
	/// the core, and hands out the controller of each conversation.
	/// </summary>
	public interface ICtiControllerMaster
	{
		ICtiSettings Settings { get; set; }
		ICtiCore Core { get; set; }
		ICtiController GetController(ICtiConversation conversation);
		ICtiController[] Controllers { get; }
	}
}
