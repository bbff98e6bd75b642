/*
 * Base for applications that handle the concrete HttpRequest: the interface-level ProcessRequest
 * casts the request and passes it to the abstract overload that subclasses implement.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.ObjectDirectory.Security;
using ZalriRex.ApplicationServer.CommonApi;

namespace ZalriRex.HttpServer
{
	public abstract class HttpApplication : ZalriRex.ApplicationServer.BaseApplication
	{
		protected HttpApplication()
		{
		}

	    public override void ProcessRequest(IHttpRequest request)
		{
			// The cast throws InvalidCastException for any other IHttpRequest implementation.
			this.ProcessRequest((HttpRequest)request);
		}


        public abstract  void ProcessRequest(HttpRequest request);

    }
}
