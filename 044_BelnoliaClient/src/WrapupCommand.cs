/*
 * A command tied to an HttpLink that the base class builds with the Extend command code.
 */
namespace Belnolia.Client
{
    public class WrapupCommand : BaseCommand
    {
        public WrapupCommand(HttpLink link)
            : base(link, CommandCodes.Extend)
        {
        }
    }
}
