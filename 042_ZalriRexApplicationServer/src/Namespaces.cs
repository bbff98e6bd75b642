// Namespaces that this part names in using directives but from which it uses no type: declared
// here so that those directives resolve.
namespace ZalriRex.ApplicationServer.Community { }
