// Namespaces that this part names in using directives but from which it uses no type: declared
// here so that those directives resolve.
namespace ZalriRex.ApplicationServer.SignalingProtocol { }
namespace ZalriRex.ApplicationServer.ScriptEngine { }
namespace ZalriRex.ApplicationServer.Remoting { }
namespace ZalriRex.ApplicationServer.Configuration.Advanced { }
namespace ZalriRex.ChannelLib.Tools { }
namespace ZalriRex.DomainManagementLib { }
namespace ZalriRex.TerminalProviders.Sip.Protocol.RequestResponse.Headers.Value { }
namespace ZalriRex.TerminalProviders.Sip.Presentity.Pidf.Elements.Prc { }
namespace ZalriRex.Communications.Sockets { }
namespace ZalriRex.Utils { }
