namespace Belnolia.Client.Admin
{
    public class Agent : AdminObject
    {
        internal Agent(AdminObject parent)
            : base(parent)
        {
        }
    }
}
