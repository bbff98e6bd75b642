/*
 * Gives the Allow-Events header its full and compact names and leaves all value handling to
 * BaseHeader, which every constructor calls.
 */
namespace ZalriRex.ApplicationServer
{
    public class AllowEventsHeader : BaseHeader
    {
        public static string HeaderName = "Allow-Events";
        public static string CompactHeaderName = "u";

        public AllowEventsHeader() {}

        public AllowEventsHeader(IHttpHeader header) : base(header) { }

        public AllowEventsHeader(string rawstring)
            : base(new HttpHeader(HeaderName, rawstring))
        { }
    }
}
