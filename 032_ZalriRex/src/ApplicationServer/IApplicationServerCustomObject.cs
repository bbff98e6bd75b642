namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// An object an add-on's type factory builds for another add-on (a recorder manager for the
	/// SIP server): called by method name.
	/// </summary>
	public interface IApplicationServerCustomObject
	{
		object Invoke(string method, object[] parameters);
	}
}
