/*
 * Turns free-form address text into System.Net.Mail addresses with a character scanner.
 * Double-quoted runs go into the display name, with a doubled quote kept as one. Text inside
 * '<...>' or '[...]' becomes the address, and all other characters go to the name. FromStringList
 * scans a whole list the same way and splits it into entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;

namespace Belnolia.Links.Mail
{
	public static class TestMailAddress
	{
		public static MailAddress FromString(string fullName)
		{
			// strip out the address inside <> or []
			string realAddress = null;
			bool inName = false;

			StringBuilder displayName = new StringBuilder(100);
			for (int i = 0; i < fullName.Length; i++)
			{
				if (inName)
				{
					if (fullName[i] == '"')
					{
						// The bounds check guards the look-ahead; a doubled quote inside quotes
						// adds one quote and skips its twin.
						if (i < fullName.Length - 1 && fullName[i + 1] == '"')
						{
							displayName.Append(fullName[i]);
							i++; // skip quote
						}
						else
						{
							inName = false;
						}
					}
					else
					{
						displayName.Append(fullName[i]);
					}
				}
				else
				{
					if (fullName[i] == '"')
					{
						inName = true;
					}
					else if (fullName[i] == '<' || fullName[i] == '[')
					{
						// An opener with no closer is ignored and the rest joins the name, so "Ann
						// <a@b" passes "Ann a@b" to MailAddress; a later bracket pair replaces an
						// earlier address.
						int endPos = fullName.IndexOf(fullName[i] == '<' ? '>' : ']', i);
						if (endPos >= 0)
						{
							realAddress = fullName.Substring(i + 1, endPos - (i + 1));
							i = endPos;
						}
					}
					else
					{
						displayName.Append(fullName[i]);
					}
				}
			}

			// Without a bracketed address the collected text must itself parse as an address;
			// MailAddress throws otherwise, and nothing here catches it.
			if (realAddress == null)
			    return new MailAddress(displayName.ToString().Trim());

			if (displayName.Length == 0)
				return new MailAddress(realAddress.Trim());

			return new MailAddress(realAddress, displayName.ToString().Trim());
		}

		/// <summary>
		/// Parses a list split on ',' or ';'; a separator counts only once the pending text holds
		/// an '@' or a bracketed address was read, so "Doe, John &lt;j@x&gt;" stays one entry.
		/// </summary>
		public static MailAddressCollection FromStringList(string fullName)
		{
			string realAddress = null;
			bool inName = false;

			StringBuilder displayName = new StringBuilder(100);
			MailAddressCollection addresses = new MailAddressCollection();
			for (int i = 0; i < fullName.Length; i++)
			{
				if (inName)
				{
					if (fullName[i] == '"')
					{
						if (i < fullName.Length - 1 && fullName[i + 1] == '"')
						{
							displayName.Append(fullName[i]);
							i++; // skip quote
						}
						else
						{
							inName = false;
						}
					}
					else
					{
						displayName.Append(fullName[i]);
					}
				}
				else
				{
					if (fullName[i] == '"')
					{
						inName = true;
					}
					else if (fullName[i] == ',' || fullName[i] == ';')
					{
						if (displayName.ToString().IndexOf('@') < 0 && realAddress == null)
						{
							displayName.Append(fullName[i]);
						}
						else
						{
							// An entry MailAddress rejects is left out by the empty catch, and
							// both buffers are cleared either way.
							try 
							{
								if (realAddress == null)
									addresses.Add(new MailAddress(displayName.ToString().Trim()));
								else if (displayName.Length == 0)
									addresses.Add(new MailAddress(realAddress.Trim()));
								else
									addresses.Add(new MailAddress(realAddress, displayName.ToString().Trim()));
							}
							catch {}
							// realAddress is reset, so it does not carry over into the next entry.
							realAddress = null;
							displayName.Remove(0, displayName.Length);
						}
					}
					else if (fullName[i] == '<' || fullName[i] == '[')
					{
						int endPos = fullName.IndexOf(fullName[i] == '<' ? '>' : ']', i);
						if (endPos >= 0)
						{
							realAddress = fullName.Substring(i + 1, endPos - (i + 1));
							i = endPos;
						}
					}
					else
					{
						displayName.Append(fullName[i]);
					}
				}
			}

			// The text after the last separator is added the same way; an empty tail, e.g. after a
			// trailing ';', fails MailAddress and adds nothing.
			try
			{
				if (realAddress == null)
					addresses.Add(new MailAddress(displayName.ToString().Trim()));
				else if (displayName.Length == 0)
					addresses.Add(new MailAddress(realAddress.Trim()));
				else
					addresses.Add(new MailAddress(realAddress, displayName.ToString().Trim()));
			}
			catch {}

			return addresses;
		}

	}
}
