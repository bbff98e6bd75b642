using System;
using System.Text;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The body of a SIP INFO of type application/dtmf-relay: "Signal=5\r\nDuration=160\r\n".
	/// </summary>
	public class DtmfRelay
	{
		public const string MimeType = "application/dtmf-relay";

		private string m_Signal = string.Empty;
		private int m_Duration;

		/// <summary>Reads a received body; lines other than Signal and Duration are skipped.</summary>
		public DtmfRelay(byte[] body)
		{
			if (body == null)
				return;
			foreach (string line in Encoding.ASCII.GetString(body).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int index = line.IndexOf('=');
				if (index <= 0)
					continue;
				string name = line.Substring(0, index).Trim();
				string value = line.Substring(index + 1).Trim();
				if (name.Equals("Signal", StringComparison.OrdinalIgnoreCase))
					m_Signal = value;
				else if (name.Equals("Duration", StringComparison.OrdinalIgnoreCase))
					int.TryParse(value, out m_Duration);
			}
		}

		public DtmfRelay(string signal, int duration)
		{
			m_Signal = signal;
			m_Duration = duration;
		}

		public string Signal
		{
			get { return m_Signal; }
		}

		public int Duration
		{
			get { return m_Duration; }
		}

		public byte[] ToBytes()
		{
			return Encoding.ASCII.GetBytes(string.Format("Signal={0}\r\nDuration={1}\r\n", m_Signal, m_Duration));
		}
	}
}
