/*
 * Agent extension with one text argument that traces the call through the base class and returns
 * whatever AgendaServer.F returns for that argument.
 */
namespace A
{
    using ZalriRex.ApplicationServer;
    using Belnolia.Applications.AgentExtensions;

    internal class MK : IK
    {
        private AgendaServer application;
        private MK()
            : base(AL.A(68876))
        { }
        internal MK(AgendaServer application)
            : this()
        {
            this.application = application;
        }

        public override object Invoke(IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            base.Invoke(session, agentInfo, parameters);
            return this.application.F((string)parameters[0]);
        }

        public override ExtensionParameter[] Parameters
        {
            get
            {
                // The single definition labels the argument in the base trace.
                return new ExtensionParameter[] { new ExtensionParameter(SimpleDataType.Text, AL.A(68865)) };
            }
        }
    }
}
