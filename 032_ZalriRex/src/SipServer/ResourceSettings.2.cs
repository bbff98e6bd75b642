namespace ZalriRex.SipServer
{
	using System.Security.Cryptography;
	using ZalriRex.ApplicationServer;

	/// <summary>
	/// Raised with the settings object whose resource configuration changed.
	/// </summary>
	public delegate void ResourceModifiedDelegate(ResourceSettings res);
}
