/*
 * Agent extension that forwards a text item id and a text area id to AgendaServer.R. R logs and
 * returns an empty string when the item's activity, campaign or appointments context is missing.
 */
namespace A
{
    using ZalriRex.ApplicationServer;
    using Belnolia.Applications.AgentExtensions;

    internal class NK : IK
    {
        private AgendaServer application;
        private NK()
            : base(AL.A(68913))
        { }
        internal NK(AgendaServer application)
            : this()
        {
            this.application = application;
        }

        public override object Invoke(IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            base.Invoke(session, agentInfo, parameters);
            // A null second argument makes R take the zone from the dialing item instead.
            return this.application.R((string)parameters[0], (string)parameters[1]);
        }

        public override ExtensionParameter[] Parameters
        {
            get
            {
                return new ExtensionParameter[] { new ExtensionParameter(SimpleDataType.Text, AL.A(46192)), new ExtensionParameter(SimpleDataType.Text, AL.A(46183)) };
            }
        }
    }
}
