// Namespaces that this part names in using directives but from which it uses no type: declared
// here so that those directives resolve.
namespace ZalriRex.ApiBackend { }
namespace ZalriRex.ApiModel { }
namespace ZalriRex.BelnoliaApplication { }
namespace ZalriRex.CallProcessing { }
namespace ZalriRex.ContactCenter.ApplicationCore { }
namespace ZalriRex.ContextData.Helpers { }
namespace ZalriRex.ContextData.Storages { }
namespace ZalriRex.ApplicationServer.Services { }
