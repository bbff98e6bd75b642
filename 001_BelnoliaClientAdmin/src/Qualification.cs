namespace Belnolia.Client.Admin
{
    public class Qualification : AdminObject
    {
        internal Qualification(AdminObject parent)
            : base(parent)
        {
        }
    }
}
