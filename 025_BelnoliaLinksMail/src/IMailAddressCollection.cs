using System.Collections.Generic;

namespace Belnolia.Links.Mail
{
	/// <summary />
	public interface IMailAddressCollection : IList<IMailAddress>
	{
	}
}
