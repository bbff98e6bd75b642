using System;
using ZalriRex.ApplicationServer;

namespace Belnolia.Api.ApiAddOn
{
    /// <summary>
    /// Logs the Web API's errors to the server's monitoring.
    /// </summary>
    public static class Monitoring
    {
        public static void Log(Exception x, string context)
        {
            if (BaseApplication.Monitoring != null)
                BaseApplication.Monitoring.Log(x, context);
        }
    }
}
