/*
 * Lists mail addresses; ToString joins entries with "; ", first turning any ';' inside an entry
 * into ',' so entries stay separable.
 */
using System;
using System.Collections.Generic;

namespace Belnolia.Links.Mail
{
	/// <summary />
	public class BaseMailAddressCollection : List<IMailAddress>, IMailAddressCollection
	{
		/// <summary />
		public override string ToString()
		{
			string[] items = new string[Count];
			for (int i = 0; i < items.Length; i++)
				items[i] = this[i].ToString().Replace(';', ',');
			return string.Join("; ", items);
		}
	}
}
