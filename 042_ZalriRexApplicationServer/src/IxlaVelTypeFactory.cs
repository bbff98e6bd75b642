using System;

using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Community;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
    #region IxlaVelTypeFactory class
    /// <summary>
    /// Builds IxlaVelHttpApplication objects for the "IxlaVelApp" factory name registered by the
    /// add-on.
    /// </summary>
    public class IxlaVelTypeFactory : IApplicationServerTypeFactory
    {
        /// <summary>
        /// Determines real type
        /// </summary>
        /// <returns>Real type or null</returns>
        public Type GetRealType()
        {
            // Must name the same type that CreateInstance constructs.
            return typeof(IxlaVelHttpApplication);
        }

        /// <summary>
        /// Constructs an object with the specified arguments
        /// </summary>
        /// <param name="activationData">Activation data</param>
        /// <returns>Constructed object</returns>
        public object CreateInstance(object[] activationData)
        {
            // Create instance of extendet class
            return new IxlaVelHttpApplication(activationData[0] as IDomain, activationData[1] as HttpDomainSettings);
        }
    }
    #endregion IxlaVelTypeFactory class
}
