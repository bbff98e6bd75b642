// Namespaces that this part names in using directives but from which it uses no type: declared
// here so that those directives resolve.
namespace Net.Calrinia.WCF.ServiceCatalogs { }
namespace Net.Calrinia.ServiceIntegration { }
namespace SDNDateServices { }
namespace ZalriRex.Db { }
namespace ZalriRex.DbSqlProvider { }
namespace ZalriRex.Dialer.DataLogger { }
namespace ZalriRex.Dialer.ContactsProvider.Fields { }
