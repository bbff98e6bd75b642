namespace Belnolia.Client.Admin
{
    public class OutboundActivity : AdminObject
    {
        internal OutboundActivity(AdminObject parent)
            : base(parent)
        {
        }
    }
}
