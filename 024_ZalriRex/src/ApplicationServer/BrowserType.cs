using System;
using System.Text.RegularExpressions;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The browser of a session, from the User-Agent of its first request
    /// </summary>
    public class BrowserType
    {
        private static readonly Regex VersionRegex = new Regex(@"(?:NCS|MSIE|Firefox|Opera|Netscape6?|Version|rv)[/ :](\d+)", RegexOptions.IgnoreCase);

        public BrowserType(string userAgent)
        {
            userAgent = userAgent ?? string.Empty;
            if (userAgent.StartsWith("NCS", StringComparison.OrdinalIgnoreCase))
            {
                Family = Browser.Browsers.Custom;
            }
            else if (userAgent.IndexOf("Opera", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Family = Browser.Browsers.Opera;
                Variant = BrowserVariants.Opera;
            }
            else if (userAgent.IndexOf("MSIE", StringComparison.OrdinalIgnoreCase) >= 0 || userAgent.IndexOf("Trident/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Family = Browser.Browsers.IE;
                Variant = userAgent.IndexOf("Avant", StringComparison.OrdinalIgnoreCase) >= 0 ? BrowserVariants.Avant : BrowserVariants.IE;
            }
            else if (userAgent.IndexOf("Firefox", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Family = Browser.Browsers.Mozilla;
                Variant = BrowserVariants.Firefox;
            }
            else if (userAgent.IndexOf("Netscape", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Family = Browser.Browsers.Mozilla;
                Variant = BrowserVariants.NN;
            }
            else if (userAgent.StartsWith("Mozilla", StringComparison.OrdinalIgnoreCase))
            {
                Family = Browser.Browsers.Mozilla;
            }
            Match m = VersionRegex.Match(userAgent);
            if (m.Success) Version = int.Parse(m.Groups[1].Value);
        }

        public Browser.Browsers Family { get; private set; }

        public BrowserVariants Variant { get; private set; }

        /// <summary>
        /// Major version, 0 when unknown
        /// </summary>
        public int Version { get; private set; }
    }
}
