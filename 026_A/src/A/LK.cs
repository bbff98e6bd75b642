/*
 * Agent extension that forwards a text item id and a text appointment id to AgendaServer.P. P
 * resolves the item's appointments context and runs the appointment command there.
 */
namespace A
{
    using ZalriRex.ApplicationServer;
    using Belnolia.Applications.AgentExtensions;

    internal class LK : IK
    {
        private AgendaServer application;
        private LK()
            : base(AL.A(68812))
        { }
        internal LK(AgendaServer application)
            : this()
        {
            this.application = application;
        }

        public override object Invoke(IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            base.Invoke(session, agentInfo, parameters);
            return this.application.P((string)parameters[0], (string)parameters[1]);
        }

        public override ExtensionParameter[] Parameters
        {
            get
            {
                // The two definitions label the arguments in the base trace, in the same order
                // that Invoke reads them.
                return new ExtensionParameter[] { new ExtensionParameter(SimpleDataType.Text, AL.A(46192)), new ExtensionParameter(SimpleDataType.Text, AL.A(68789)) };
            }
        }
    }
}
