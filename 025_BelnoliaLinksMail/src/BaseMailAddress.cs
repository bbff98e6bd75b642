/*
 * Keeps a mail address as a name and an address, and converts the pair to and from one string.
 * Setting FullName splits at the first '<', or at the first '[' when there is no '<'. The text
 * before that bracket is the name, and the text up to the closer, or to the end if there is none,
 * is the address. With no bracket the whole value is the address. Reading FullName gives "name
 * <address>", or just the address when the name is empty.
 */
using System;

namespace Belnolia.Links.Mail
{
	/// <summary />
	public class BaseMailAddress : IMailAddress
	{
		string m_Name;
		string m_Address;

		/// <summary />
		public BaseMailAddress()
		{
		}

		/// <summary />
		public BaseMailAddress(string address) : this()
		{
			FullName = address;
		}

		/// <summary />
		public string Name
		{
			get
			{
				return m_Name;
			}
			set
			{
				m_Name = value;
			}
		}

		/// <summary />
		public string Address
		{
			get
			{
				return m_Address;
			}
			set
			{
				m_Address = value;
			}
		}

		/// <summary />
		public string FullName
		{
			get
			{
				if (string.IsNullOrEmpty(m_Name))
				{
					return m_Address;
				}
				else
					return m_Name + " <" + m_Address + ">";
			}
			set
			{
				int pos = value.IndexOf('<');
				if (pos >= 0)
				{
					int endPos = value.IndexOf('>', pos); 
					if (endPos >= 0) 
						m_Address = value.Substring(pos + 1, endPos - (pos + 1));
					else
						m_Address = value.Substring(pos + 1);
					// The name keeps its trailing space, so "Ann <a@b>" stores "Ann " and reads
					// back as "Ann  <a@b>".
					m_Name = value.Substring(0, pos);
				}
				else
				{
					pos = value.IndexOf('[');
					if (pos >= 0)
					{
						int endPos = value.IndexOf(']', pos); 
						if (endPos >= 0) 
							m_Address = value.Substring(pos + 1, endPos - (pos + 1));
						else
							m_Address = value.Substring(pos + 1);
						m_Name = value.Substring(0, pos);
					}
					else
					{
						m_Name = string.Empty;
						m_Address = value;
					}
				}
			}
		}

		/// <summary />
		public override string ToString()
		{
			return FullName;
		}

	}
}
