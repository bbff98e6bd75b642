namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// Where a controller asks a call to go: the raw URI or number, the role the reached party
	/// takes, and the address (agent, device or resource label) it is known by.
	/// </summary>
	public class Destination
	{
		private string m_RawValue;
		private PartyRole m_Role = PartyRole.None;
		private string m_Address;
		private bool m_UseCarrier = true;
		private bool m_AutoAnswer = true;

		public Destination(string rawValue, string address)
			: this(rawValue, PartyRole.None, address)
		{
		}

		public Destination(string rawValue, PartyRole role, string address)
		{
			m_RawValue = rawValue;
			m_Role = role;
			m_Address = address;
		}

		public Destination(string rawValue, PartyRole role, string address, bool autoAnswer)
			: this(rawValue, role, address)
		{
			m_AutoAnswer = autoAnswer;
		}

		public string RawValue
		{
			get { return m_RawValue; }
			set { m_RawValue = value; }
		}

		public PartyRole Role
		{
			get { return m_Role; }
			set { m_Role = value; }
		}

		public string Address
		{
			get { return m_Address; }
			set { m_Address = value; }
		}

		/// <summary>True until the controller has resolved the destination itself (a registered phone).</summary>
		public bool UseCarrier
		{
			get { return m_UseCarrier; }
			set { m_UseCarrier = value; }
		}

		public bool AutoAnswer
		{
			get { return m_AutoAnswer; }
			set { m_AutoAnswer = value; }
		}

		public bool ExternalLine { get; set; }

		public bool DialerRequest { get; set; }

		public bool DialerRequestFlagged { get; set; }

		public bool Hidden { get; set; }

		/// <summary>The gateway resource whose outbound channel counter the call takes.</summary>
		public string ResourceId { get; set; }
	}
}
