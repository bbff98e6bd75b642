namespace Belnolia.Client.Admin
{
    public class InboundActivity : AdminObject
    {
        internal InboundActivity(AdminObject parent)
            : base(parent)
        {
        }
    }
}
