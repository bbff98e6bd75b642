/*
 * Contracts for pre-processing one mail item with processing data and an untyped admin-access
 * object; IMailPreProcessor also accepts context and item ids in place of objects.
 */
namespace Belnolia.Links.Mail
{
    public interface IMailPreProcessor
	{
		void PreProcessMailItem(IMailContext context, IMailItem item, MailProcessingData data, object adminAccess);
		void PreProcessMailItem(string contextId, string itemId, MailProcessingData data, object adminAccess);
	}

	public interface IMailPreProcessor2
	{
		void PreProcessMailItem(IMailContext context, IMailItem item, MailProcessingData data, object adminAccess);
	}

}
