/*
 * Holds a contact-list total; the field starts as a new instance, so the property reads non-null
 * until null is assigned.
 */
using BelnoliaClientLink.Commons;
namespace Belnolia.ClientV2
{
  public class CampaignTotal
  {
    public ContactListInfoTotal ContactListInfo
    {
      get { return m_ContactListInfo; }
      set { m_ContactListInfo = value; }
    }
    private ContactListInfoTotal m_ContactListInfo = new ContactListInfoTotal();

    public CampaignTotal() { }
  }
}
