namespace ZalriRex.ApplicationServer.Applications
{
    using System;
    

    /// <summary>
    /// Type factory for the BlackListProvider
    /// </summary>
    public class BlackListProviderTypeFactory : IApplicationServerTypeFactory2
    {
        #region Construction
        public BlackListProviderTypeFactory()
        {
        }
        #endregion

        #region IApplicationServerTypeFactory Members
        /// <summary>
        /// Returns the actual type
        /// </summary>
        /// <returns>BlackListProvider</returns>
        public Type GetRealType()
        {
            return typeof(BlackListProvider);
        }

        /// <summary>
        /// Creates the instance
        /// </summary>
        /// <param name="activationData">IDomain and HttpDomainSettings</param>
        /// <returns>New instance of BlackListProvider</returns>
        public object CreateInstance(object[] activationData)
        {
            // The expected order is an IDomain, then HttpDomainSettings. A wrong type passes null
            // to the provider, and an array shorter than two elements throws.
            return new BlackListProvider(activationData[0] as IDomain,
                activationData[1] as Configuration.HttpDomainSettings);
        }

        /// <summary>
        /// No specific logic to execute on the event
        /// </summary>
        public void OnRegister() // ignored
        {
        }

        /// <summary>
        /// No specific logic to execute on the event
        /// </summary>
        public void OnUnregister() // ignored
        {
        }

        /// <summary>
        /// BlackListProvider represents a cache of black list items, therefore MustPreload is true
        /// </summary>
        public bool MustPreload
        {
            // True, so the provider's black list cache is created in advance rather than on first
            // use.
            get { return true; }
        }
        #endregion
    }
}
