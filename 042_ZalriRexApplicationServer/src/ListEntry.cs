/*
 * Holds an id, an entry id and a description as settable strings.
 */
namespace ZalriRex.ApplicationServer
{
    public class ListEntry
    {        
        public string id { get; set; }
        public string entryId { get; set; }
        public string description { get; set; }
    }
}
