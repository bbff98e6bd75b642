using System;
using Belnolia.Applications.AgentExtensions;
using ZalriRex.ApplicationServer;
using ZalriRex.ContextData;

namespace Belnolia.Client
{
    /// <summary>
    /// Base of the agent client applications: publishes the application's extension registrar
    /// to the domain ("AgentExtensions") and reaches the domain's context data ("ContextData")
    /// </summary>
    public abstract class ClientBaseApplication : BaseApplication
    {
        protected bool BaseLoad(string appID, IApplicationDefinition appDefinition)
        {
            if (Domain == null)
                return false;
            if (this is IAgentExtensionRegistrar && Domain["AgentExtensions"] == null)
                Domain.Add("AgentExtensions", this);
            return true;
        }

        protected bool BaseStart()
        {
            return Domain != null;
        }

        protected void BaseUnload()
        {
            if (Domain != null && Domain["AgentExtensions"] == this)
                Domain["AgentExtensions"] = null;
        }

        /// <summary>
        /// The context data of the contacts, when the domain has a context data application
        /// </summary>
        protected IContextDataAccessor ContextData
        {
            get { return Domain == null ? null : Domain["ContextData"] as IContextDataAccessor; }
        }
    }
}
