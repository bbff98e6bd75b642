using System;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Builds the contact lists (data sources) of one activity. A provider type named in the
    /// dialer settings (ContactsProviderType) is created with the arguments of
    /// DBContactsProvider's constructor.
    /// </summary>
    public interface IContactsProvider : IDisposable
    {
        IMonitoring Monitoring { get; set; }

        IContactsDataSource[] DataSources { get; }
    }
}
