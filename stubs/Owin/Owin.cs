// Stands in for Microsoft.Owin.Security.OAuth (Katana OWIN middleware, not served here): the Web
// API is hosted in memory by ApiApplication, and the code only names this namespace in a using
// directive.
namespace Microsoft.Owin.Security.OAuth { }
