/*
 * Agent extension that forwards its three arguments to AgendaServer.GetActivityCalendar, in order
 * text, date-time and text, with false as the final flag, after the base class traces the call.
 */
namespace A
{
    using System;

    using ZalriRex.ApplicationServer;
    using Belnolia.Applications.AgentExtensions;

    internal class JK : IK
    {
        private AgendaServer application;
        private JK()
            : base(AL.A(68701))
        { }
        internal JK(AgendaServer application)
            : this()
        {
            this.application = application;
        }

        public override object Invoke(IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            base.Invoke(session, agentInfo, parameters);
            // Arguments are cast by position to match Parameters, and a null second argument
            // throws when it is unboxed to DateTime.
            return this.application.GetActivityCalendar((string)parameters[0], (DateTime)parameters[1], (string)parameters[2], false);
        }

        public override ExtensionParameter[] Parameters
        {
            get
            {
                return new ExtensionParameter[] { new ExtensionParameter(SimpleDataType.Text, AL.A(46192)), new ExtensionParameter(SimpleDataType.DateTime, AL.A(43111)), new ExtensionParameter(SimpleDataType.Text, AL.A(46183)) };
            }
        }
    }
}
