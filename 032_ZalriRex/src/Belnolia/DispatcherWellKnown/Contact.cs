namespace Belnolia.DispatcherWellKnown
{
	/// <summary>
	/// Names with a fixed meaning on dispatcher contact items.
	/// </summary>
	public static class Contact
	{
		public static class Triggers
		{
			/// <summary>Merges the given properties into the contact's conversation.</summary>
			public const string MergeProperties = "@@MergeProperties";
		}

		public static class Data
		{
			/// <summary>The conversation properties of the contact, as a NameValueCollection.</summary>
			public const string Properties = "@@Properties";
		}
	}
}
