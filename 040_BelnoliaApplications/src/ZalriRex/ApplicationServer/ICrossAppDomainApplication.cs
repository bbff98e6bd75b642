namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// An application that runs in an AppDomain of its own and is driven from the HTTP
    /// application that created that domain, through a remoting proxy.
    /// </summary>
    public interface ICrossAppDomainApplication
    {
        bool Load(string appID, IApplicationDefinition appDefinition);

        bool Start();

        void Stop();

        bool Unload();

        void SettingsChanged(IApplicationDefinition settings);
    }
}
