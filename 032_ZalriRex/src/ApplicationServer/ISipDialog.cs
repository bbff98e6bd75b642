using System;

namespace ZalriRex.ApplicationServer
{
	/// <summary>A SIP dialog as a message sees it (RFC 3261 section 12).</summary>
	public interface ISipDialog
	{
		string DomainType { get; }
		string Key { get; }
		int RemoteSeq { get; set; }
		bool IsEarly { get; }
		bool AckSent { get; }
		DateTime LastRealActivity { get; set; }
	}
}
