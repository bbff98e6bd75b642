using System.Runtime.Serialization;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// AdminQueue
    /// </summary>
    public class AdminQueue
    {
        /// <summary>
        /// Queue shortcode
        /// </summary>
        [DataMember(Order = 0)]
        public string ShortCode { get; set; }
        /// <summary>
        /// Team names
        /// </summary>
        [DataMember(Order = 1)]
        public string[] Teams { get; set; }
    }
}
