namespace ZalriRex.ApplicationServer
{
	/// <summary>A registrar: its registrations by position or by address of record.</summary>
	public interface IRegistrationHandler
	{
		int Count { get; }
		IRegistration this[int index] { get; }
		IRegistration this[string key] { get; }
	}
}
