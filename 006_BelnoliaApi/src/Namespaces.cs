// Namespaces that this part names in using directives but from which it uses no type: declared
// here so that those directives resolve.
namespace Belnolia.Client.Accounting { }
namespace Belnolia.Client.Security { }
namespace Belnolia.Api.Routing { }
namespace Belnolia.Api.Extensions { }
namespace Belnolia.Api.Models.Extensions { }
namespace Belnolia.Api.Filters { }
namespace Belnolia.Application.DirectData { }
namespace Api.Extensions { }
