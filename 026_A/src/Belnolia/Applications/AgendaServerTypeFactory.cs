/*
 * Tells the application server that AgendaServer is the hosted type and builds it from activation
 * data. The first two items are cast with as, so an item of the wrong type arrives as null.
 */
using System;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace Belnolia.Applications
{
    using A;

    public class AgendaServerTypeFactory : IApplicationServerTypeFactory
    {
        #region IApplicationServerTypeFactory Members

        public Type GetRealType()
        {
            return typeof(AgendaServer);
        }

        public object CreateInstance(object[] activationData)
        {
            return new AgendaServer(activationData[0] as IDomain, activationData[1] as HttpDomainSettings);
        }

        #endregion
    }
}
