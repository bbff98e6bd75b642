using System;
using ZalriRex.ApplicationServer;

namespace Belnolia.Client
{
    public abstract class ClientBaseApplication : BaseApplication
    {
    }
}
