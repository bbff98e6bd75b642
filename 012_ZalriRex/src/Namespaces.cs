// Namespaces that the parts name in using directives but from which they use no type: declared
// here so that those directives resolve.
namespace ZENDAVO.Core { }
namespace ZalriRex.Core { }
namespace ZalriRex.Communication.Xml { }
namespace ZalriRex.ApplicationServer.Addons { }
namespace NCS.Core.Sip.Configuration { }
namespace NCS.Server { }
namespace NCS.Security { }
namespace ZalriRex.ApplicationServer.Classification { }
namespace ZalriRex.ApplicationServer.Archive { }
namespace ZalriRex.ApplicationServer.DbTransactionLogObject { }
namespace ZalriRex.ApplicationServer.ClientSessionObject { }
namespace ZalriRex.ApplicationServer.Threading { }
namespace ZalriRex.ApplicationServer.IO { }
namespace ZalriRex.ApplicationServer.CommonApi { }
namespace ZalriRex.ApplicationServer.Routing { }
namespace ZalriRex.ApplicationServer.ObjectDirectory.Security { }
namespace ZalriRex.Recording { }
namespace Belnolia.ApplicationServer.IO { }
namespace Belnolia.ServerAppUtilities { }
namespace NCS.ClientChannels { }
namespace ZalriRex.Dispatcher.Controls { }
