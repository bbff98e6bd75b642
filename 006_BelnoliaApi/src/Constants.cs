namespace Belnolia.Api
{
    /// <summary>
    /// Constants shared inside this assembly.
    /// </summary>
    internal static class Constants
    {
        // Identifies the authentication middleware responsible for generating auth tokens
        internal const string DefaultAuthenticationType = "Belnolia";
    }
}
