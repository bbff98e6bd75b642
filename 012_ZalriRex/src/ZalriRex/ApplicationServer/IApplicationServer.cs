using System;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The application server as add-ons and settings see it (AppDomain data "ApplicationServer"):
    /// a registry of type factories by case-insensitive name.
    /// </summary>
    public interface IApplicationServer
    {
        void RegisterTypeFactory(string typeName, IApplicationServerTypeFactory typeFactory);

        void UnregisterTypeFactory(string typeName);

        IApplicationServerTypeFactory GetTypeFactory(string typeName);

        bool AddAddOn(string typeName, object settings, object domainSettings);
    }
}
