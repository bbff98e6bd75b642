/*
 * Agent extension that looks up the object a_.GetAppointmentsMember gives for the first argument
 * and passes it, with the date from the second argument, to AgendaServer.GetMemberCalendar.
 */
namespace A
{
    using System;

    using ZalriRex.ApplicationServer;
    using Belnolia.Applications.AgentExtensions;

    internal class PK : IK
    {
        private AgendaServer application;
        private PK()
            : base(AL.A(68974))
        { }
        internal PK(AgendaServer application)
            : this()
        {
            this.application = application;
        }

        public override object Invoke(IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
        {
            base.Invoke(session, agentInfo, parameters);
            // The date is read from index 1 and the member id from index 0, matching Parameters,
            // although GetMemberCalendar takes the date first.
            return this.application.GetMemberCalendar((DateTime)parameters[1], this.application.a_.GetAppointmentsMember((string)parameters[0]));
        }

        public override ExtensionParameter[] Parameters
        {
            get
            {
                return new ExtensionParameter[] { new ExtensionParameter(SimpleDataType.Text, AL.A(624)), new ExtensionParameter(SimpleDataType.DateTime, AL.A(43111)) };
            }
        }
    }
}
