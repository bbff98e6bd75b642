// Namespaces under ZalriRex.Admin that the parts name in using directives but from which they use
// no type: declared here so that those directives resolve.
namespace ZalriRex.Admin.Api { }
namespace ZalriRex.Admin.BelnoliaPackage { }
namespace ZalriRex.Admin.Events.Modules { }
namespace ZalriRex.Admin.ModuleHandling { }
namespace ZalriRex.Admin.SearchCriterias { }
namespace ZalriRex.Admin.Security { }
