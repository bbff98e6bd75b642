/*
 * Contracts for mail providers and their callbacks. A provider exposes Load, Start, Poll and
 * Unload, returns contexts by id and sends messages. It reports item changes and sent messages
 * through events, and asks handlers through bool-returning events whether an item exists.
 * IMailProvider2 and IMailProvider3 add id-based existence checks, loading a message by file
 * pattern, and per-account loading from an XML node; IMailTransformer returns a bool from changing
 * an item with a settings string.
 */
using System.Text;
using System.Xml;
using System.Net.Mail;
using System.Collections.Specialized;

namespace Belnolia.Links.Mail
{
	/// <summary />
	public delegate void MailItemDelegate(IMailContext context, IMailItem item);

	/// <summary />
	public delegate bool MailItemExistsDelegate(IMailContext context, IMailItem item);

	public delegate bool MailIdExistsDelegate(IMailContext context, string id);

	public delegate void MailItemSentDelegate(IMailContext context, MailMessage item);

	/// <summary />
	public interface IMailProvider
	{
		/// <summary />
		string ProviderId
		{
			get;
		}

		/// <summary />
		event MailItemDelegate MailItemAdded;

		/// <summary />
		event MailItemDelegate MailItemUpdated;

		/// <summary />
		event MailItemDelegate MailItemRemoved;

		/// <summary />
		event MailItemExistsDelegate MailItemExists;

		event MailItemSentDelegate MailItemSent;

		/// <summary />
		NameValueCollection GlobalSettings
		{
			get;
		}

		/// <summary />
		bool Debug
		{
			get;
			set;
		}

		/// <summary />
		bool Load(string configFile);

		/// <summary />
		bool Start();

		/// <summary />
		void Unload();

		/// <summary />
		void Poll();

		/// <summary />
		IMailContext GetContext(string contextId);

		/// <summary />
		void SendMessage(MailMessage message);

		void DumpHtmlStatus(StringBuilder sb);
	}

	public interface IMailProvider2 : IMailProvider
	{
		event MailIdExistsDelegate MailIdExists;

		IMailItem LoadMessage(IMailContext context, string filePattern);
	}

	public interface IMailProvider3 : IMailProvider2
	{
		bool LoadAccount(XmlNode accountNode, string accountId);
		void UnloadAccount(string accountId);
	}

	public interface IMailTransformer
	{
		bool TransformMailItem(IMailItem item, string settings);
	}
}
