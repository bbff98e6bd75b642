namespace ZalriRex.ApplicationServer.Configuration
{
	/// <summary>
	/// Settings of an HTTP application added to a domain by a plugin rather than read from
	/// http.config (see HttpDomainSettings.AddOrUpdateApplication); the defaults are those of the
	/// application element's attributes
	/// </summary>
	public abstract class HttpApplicationCommonSettings
	{
		/// <summary>
		/// Type name of the application handler (as the application element's "type")
		/// </summary>
		public abstract string GetPluginType();

		public string Id { get; set; }

		public int Debug { get; set; }

		public bool SessionLess { get; set; }

		public string RedirectOnSessionExpired { get; set; } = "";

		public bool Preload { get; set; }

		public string SessionKey { get; set; } = "";

		public bool ReuseSessionId { get; set; }

		public bool Shared { get; set; }

		public AuthenticationMode? Authentication { get; set; }

		public string ServiceId { get; set; } = "";

		public string ServiceClientType { get; set; } = "";

		/// <summary>
		/// Session timeout in seconds; the domain's when not set
		/// </summary>
		public int? SessionTimeout { get; set; }

		public string AllowedVerbs { get; set; } = "GET;POST";

		public string MatchRefererOnVerbs { get; set; } = "";

		public string AllowedOrigins { get; set; } = "";

		public string AllowedHeaders { get; set; } = "*";
	}
}
