// Namespaces that the parts name in using directives but from which they use no type: declared
// here so that those directives resolve.
namespace ZENDAVO.Core { }
namespace ZalriRex.Core { }
namespace ZalriRex.Communication.Xml { }
namespace ZalriRex.ApplicationServer.Addons { }
namespace NCS.Core.Sip.Configuration { }
namespace NCS.Server { }
namespace NCS.Security { }
