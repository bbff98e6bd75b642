/*
 * The contract for a service extension: it is loaded with admin access and the main dispatcher,
 * unloaded, and told of agent logins and logouts.
 */
using ZalriRex.Admin;
using ZalriRex.Dispatcher;

namespace Belnolia.Applications
{
    public interface IBelnoliaClientServiceExtension
    {
        bool Load(AdminAccess adminAccess, IDispatcher mainDispatcher);
        void Unload();

        void AgentLogin(Agent agent, string extension);
        void AgentLogout(Agent agent);
    }
}
