using System.Collections.Specialized;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The configured definition of an application (id, name, domain and settings)
    /// </summary>
    public interface IApplicationDefinition
    {
        string ApplicationID { get; }

        string Name { get; }

        IDomain Domain { get; }

        NameValueCollection Settings { get; }
    }
}
