namespace Belnolia.DispatcherWellKnown.Service
{
	/// <summary>
	/// Service items with a fixed id, and what can be executed on them.
	/// </summary>
	public static class WellKnown
	{
		public static class Sip
		{
			/// <summary>The CTI service item the SIP call controller adds to the dispatcher.</summary>
			public const string ServiceId = "Sip";

			public static class Execute
			{
				/// <summary>Returns the contact id of the conversation holding a SIP call id.</summary>
				public const string GetContactId = "@@GetContactId";
			}
		}
	}
}
