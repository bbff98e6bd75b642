namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Browser families of <see cref="BrowserType"/>
    /// </summary>
    public static class Browser
    {
        public enum Browsers
        {
            Unknown = 0,
            IE,
            Mozilla,
            Opera,
            /// <summary>The product's own clients (User-Agent "NCS/version")</summary>
            Custom
        }
    }
}
