namespace Belnolia.Client.Admin
{
    public class Campaign : AdminObject
    {
        internal Campaign(AdminObject parent)
            : base(parent)
        {
        }
    }
}
