namespace ZalriRex.ApplicationServer
{
	/// <summary>One address of record and its contact bindings, as a registrar keeps them.</summary>
	public interface IRegistration
	{
		string AddressOfRecord { get; }
		int Count { get; }
		string this[int index] { get; }
	}
}
