/*
 * Adapters that let the application server build HTTP processors, requests and responses by the
 * names registered in OnLoad, with constructor arguments passed as an untyped object array. Each
 * factory reports its concrete type and maps array positions to constructor parameters. The as
 * casts turn an element of the wrong type into null instead of throwing.
 */
using System;
using ZalriRex.ApplicationServer;

namespace ZalriRex.HttpServer
{
	#region HttpProcessor

	public class HttpProcessorTypeFactory : IApplicationServerTypeFactory
	{
		public HttpProcessorTypeFactory()
		{
		}

		#region IApplicationServerTypeFactory Members

		public Type GetRealType()
		{
			return typeof( HttpProcessor );
		}

		public object CreateInstance( object[] activationData )
		{
			return
				new HttpProcessor(
					activationData[0] as IDomain,
					activationData[1] as ApplicationServer.Configuration.HttpDomainSettings );
		}

		#endregion
	}

	#endregion HttpProcessor

	#region HttpRequest

	public class HttpRequestTypeFactory : IApplicationServerTypeFactory
	{
		public HttpRequestTypeFactory()
		{
		}

		#region IApplicationServerTypeFactory Members

		public Type GetRealType()
		{
			return typeof( HttpRequest );
		}

		public object CreateInstance( object[] activationData )
		{
			return
				new HttpRequest(
					activationData[0] as IClientChannel,
					activationData[1] as IDomainTypeProvider );
		}

		#endregion
	}

	#endregion HttpRequest

	#region HttpResponse

	public class HttpResponseTypeFactory : IApplicationServerTypeFactory
	{
		public HttpResponseTypeFactory()
		{
		}

		#region IApplicationServerTypeFactory Members

		public Type GetRealType()
		{
			return typeof( HttpResponse );
		}

		public object CreateInstance( object[] activationData )
		{
			// The response constructor is picked by the array's shape: a channel first means a
			// channel and type provider. Otherwise the first element is a request, and a second
			// element, such as "404" or 404, goes through Convert.ToInt32 to give 404. The length
			// check keeps a one-element array from being indexed past its end.
			if ( activationData[0] is IClientChannel )
				return new HttpResponse( activationData[0] as IClientChannel, activationData[1] as IDomainTypeProvider );
			else if ( activationData.Length > 1 )
				return new HttpResponse( activationData[0] as HttpRequest, Convert.ToInt32( activationData[1] ) );
			else
				return new HttpResponse( activationData[0] as HttpRequest );
		}

		#endregion
	}

	#endregion
}
