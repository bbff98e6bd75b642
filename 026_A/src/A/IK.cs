/*
 * Base for agent extension functions. Each subclass supplies its name through the constructor and
 * its parameter definitions through Parameters. Its Invoke override calls this Invoke first to
 * trace the call, then forwards the arguments to AgendaServer.
 */
namespace A
{
    using System;
    using System.Text;

    using Belnolia.Applications.AgentExtensions;
    using System.Diagnostics;
    using ZalriRex.ApplicationServer;

    internal abstract class IK : IExtensionFunction
    {
        public abstract ExtensionParameter[] Parameters { get; }

        private string name;

        protected IK(string name)
        {
            this.name = name;
        }

        public virtual object Invoke(IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            try
            {
                StringBuilder message = new StringBuilder();
                ExtensionParameter[] definitions = Parameters;
                message.Append(AL.A(68662)).Append(Name).Append(AL.A(68677));
                // Each argument is labelled with the name of its matching definition, or with its
                // position when more arguments arrive than there are definitions.
                for (Int32 i = 0; i < parameters.Length; i++)
                {
                    if (i > 0) message.Append(AL.A(68680));
                    if (i < definitions.Length)
                        message.Append(definitions[i].Name);
                    else
                        message.Append(i);
                    message.Append(AL.A(68685)).Append(parameters[i] == null ? AL.A(68688) : parameters[i].ToString());
                }
                Trace.WriteLine(message.ToString(), AL.A(45209));
            }
            catch (Exception ex)
            {
                // Failures while building the trace are caught here and only traced, and the base
                // Invoke returns null either way.
                Trace.WriteLine(ex.ToString(), AL.A(45209));
            }
            return null;
        }

        public virtual string Name
        {
            get { return name; }
        }
    }
}
