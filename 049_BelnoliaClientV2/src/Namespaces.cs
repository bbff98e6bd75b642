// Namespaces that this part names in using directives but from which it uses no type: declared
// here so that those directives resolve.
namespace BelnoliaClientLink.Commons { }
namespace BelnoliaComLink { }
namespace BelnoliaServerLib { }
namespace BelnoliaServerLib.Collections { }
namespace BelnoliaServerLib.Type { }
namespace BelnoliaWpfControls { }
namespace NCSLib { }
namespace Belnolia.Client { }
namespace System.Windows.Threading { }
