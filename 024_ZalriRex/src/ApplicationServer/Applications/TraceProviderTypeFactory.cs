/*
 * Builds TraceProvider instances. CreateInstance expects the domain at index 0 of activationData
 * and the HttpDomainSettings at index 1. MustPreload returns true.
 */
using System;

using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer.Applications
{
    public class TraceProviderTypeFactory : IApplicationServerTypeFactory2
    {
        #region IApplicationServerTypeFactory Members

        public TraceProviderTypeFactory()
        {
        }

        public Type GetRealType()
        {
            return typeof(TraceProvider);
        }

        public object CreateInstance(object[] activationData)
        {
            // An "as" cast yields null on a wrong type, but an array shorter than two elements
            // throws IndexOutOfRangeException.
            return new TraceProvider(activationData[0] as IDomain, activationData[1] as HttpDomainSettings);
        }

        /// <summary>
        /// The register and unregister hooks do nothing.
        /// </summary>
        public void OnRegister()
        {
        }

        public void OnUnregister()
        {
        }

        public bool MustPreload
        {
            get
            {
                return true;
            }
        }
        #endregion
    }
}
