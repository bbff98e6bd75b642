/*
 * The contract through which extension function instances are registered, unregistered and checked
 * for registration.
 */
using Belnolia.Applications.AgentExtensions;

namespace Belnolia.Applications.AgentExtensions
{
    public interface IAgentExtensionRegistrar
    {
        void RegisterExtensionFunction(IExtensionFunction extensionFunction);
        void UnregisterExtensionFunction(IExtensionFunction extensionFunction);

        bool IsExtensionFunctionRegistered(IExtensionFunction extensionFunction);
    }    
}
