namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// An application that is asked before a request body is received
    /// </summary>
    public interface IApplication2 : IApplication
    {
        /// <summary>
        /// Called for a request with a body, before the body is received
        /// </summary>
        /// <returns>False to refuse the body transfer</returns>
        bool AcceptBodyTransfer(IHttpRequest request);
    }
}
