namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Browsers told apart by the static and dynamic file processors (&lt;!IS_BROWSER IE,NN,AVANT,FIREFOX,OPERA&gt;)
    /// </summary>
    public enum BrowserVariants
    {
        Unknown = 0,
        IE,
        NN,
        Avant,
        Firefox,
        Opera
    }
}
