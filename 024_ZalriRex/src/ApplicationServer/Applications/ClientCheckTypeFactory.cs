/*
 * Reports ClientCheck as the real type and creates a fresh ClientCheck on each CreateInstance
 * call, ignoring any activation data.
 */
using System;

namespace ZalriRex.ApplicationServer.Applications
{
    public class ClientCheckTypeFactory : IApplicationServerTypeFactory
    {
        public ClientCheckTypeFactory()
        {
        }

        public Type GetRealType()
        {
            return typeof(ClientCheck);
        }

        public object CreateInstance(object[] activationData)
        {
            return new ClientCheck();
        }
    }
}
