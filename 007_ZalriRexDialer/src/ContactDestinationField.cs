/*
 * Holds a contact destination field's name, meaning, integer value and sequence number; the
 * constructor sets each once and the properties only read them back.
 */
namespace ZalriRex.Dialer
{
	public class ContactDestinationField
	{
		private string m_Name;
		private global::ZalriRex.Dialer.DestinationFieldMeaning m_Meaning;
		private int m_Value;
		private int m_Sequence;

		/// <summary>
		/// No argument is checked, so a null name or any integer value or sequence is stored
		/// exactly as passed.
		/// </summary>
		public ContactDestinationField(string name, global::ZalriRex.Dialer.DestinationFieldMeaning meaning, int value, int sequence)
		{
			this.m_Name = name;
			this.m_Meaning = meaning;
			this.m_Sequence = sequence;
			this.m_Value = value;
		}

		public global::ZalriRex.Dialer.DestinationFieldMeaning Meaning => this.m_Meaning;

		public int Value => this.m_Value;

		public int Sequence => this.m_Sequence;

		public string Name => this.m_Name;
	}
}
