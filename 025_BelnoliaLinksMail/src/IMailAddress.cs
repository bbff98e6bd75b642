/*
 * Contract for a mail address exposed as name, address and combined full name.
 */
namespace Belnolia.Links.Mail
{
	/// <summary />
	public interface IMailAddress
	{
		/// <summary />
		string Name
		{
			get;
			set;
		}
		/// <summary />
		string Address
		{
			get;
			set;
		}
		/// <summary />
		string FullName
		{
			get;
			set;
		}
	}
}
