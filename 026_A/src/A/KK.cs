/*
 * Agent extension that passes five arguments to AgendaServer.AddActivityAppointment and returns
 * its result after the base class traces the call. The arguments are read in the same order as its
 * Parameters list.
 */
namespace A
{
    using System;

    using ZalriRex.ApplicationServer;
    using Belnolia.Applications.AgentExtensions;

    internal class KK : IK
    {
        private AgendaServer application;
        private KK()
            : base(AL.A(68738))
        { }
        internal KK(AgendaServer application)
            : this()
        {
            this.application = application;
        }

        public override object Invoke(IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            base.Invoke(session, agentInfo, parameters);
            // The Number argument is unboxed straight to int, so it must arrive boxed as an int,
            // because unboxing does not convert a boxed double or long.
            return this.application.AddActivityAppointment((string)parameters[0], (DateTime)parameters[1], (int)parameters[2], (string)parameters[3], (string)parameters[4]);
        }

        public override ExtensionParameter[] Parameters
        {
            get
            {
                return new ExtensionParameter[] { new ExtensionParameter(SimpleDataType.Text, AL.A(46192)), new ExtensionParameter(SimpleDataType.DateTime, AL.A(43111)), new ExtensionParameter(SimpleDataType.Number, AL.A(46149)), new ExtensionParameter(SimpleDataType.Text, AL.A(14200)), new ExtensionParameter(SimpleDataType.Text, AL.A(46183)) };
            }
        }
    }
}
