namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// Tells whether a phone may be used as an agent station; created by type name from the SIP
	/// domain's settings.
	/// </summary>
	public interface IAgentStationValidator
	{
		void Init(ICtiSettings settings);
		bool Validate(string phone);
	}
}
