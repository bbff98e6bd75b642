using System;
using System.Collections;
using System.Linq;
using System.Net.Http.Formatting;
using System.Runtime.Serialization;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;

namespace Belnolia.Api
{
    /// <summary>
    /// Hosts the Belnolia Web API in the HTTP server: builds the Web API configuration from the
    /// controllers' attribute routes under this application's path, and hands each request to it
    /// in memory. The controllers find this application in the configuration's properties
    /// ("ApiApplication"); the other applications find its ApiManager in the domain.
    /// Settings: "token.&lt;token&gt;" = user name of a bearer token; any other key may be an
    /// API key (BelnoliaAuthorize's ApiKeys) whose value is the key's bearer token.
    /// </summary>
    public class ApiApplication : BaseApplication
    {
        private HttpDomainSettings m_DomainSettings;
        private IApplicationDefinition m_ApplicationDefinition;
        private HttpConfiguration m_Configuration;
        private HttpMessageInvoker m_Invoker;
        private ApiManager m_ApiManager;
        private AdminAccess m_AdminAccess;
        private IDispatcher m_Dispatcher;

        public ApiApplication(IDomain domain, HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }

        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            m_ApplicationDefinition = appDefinition;
            if (!base.Load(appID, appDefinition))
                return false;

            m_ApiManager = new ApiManager(this);
            if (Domain != null)
                Domain["ApiManager"] = m_ApiManager;

            m_Configuration = new HttpConfiguration(new HttpRouteCollection("/" + appID));
            m_Configuration.Properties["ApiApplication"] = this;
            m_Configuration.MapHttpAttributeRoutes();
            m_Configuration.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new DataContractListResolver(m_Configuration.Formatters.JsonFormatter);
            m_Configuration.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new TrackModifiedPropertiesConverter());
            m_Configuration.EnsureInitialized();
            m_Invoker = new HttpMessageInvoker(new HttpServer(m_Configuration));

            // Registers the workflow engines, which the other applications invoke by id.
            try { BelnoliaWorkflowEngine.GetEngine(this, null); }
            catch (Exception x) { Monitoring.Log(x, appID); }
            return true;
        }

        public override bool Unload()
        {
            if (m_Invoker != null)
                m_Invoker.Dispose();
            return base.Unload();
        }

        public IApiManager ApiManager
        {
            get { return m_ApiManager; }
        }

        /// <summary>
        /// The domain's AdminAccess, else one of its own on the "adminConnection" database.
        /// </summary>
        public AdminAccess AdminAccess
        {
            get
            {
                if (m_AdminAccess == null)
                {
                    lock (this)
                    {
                        if (m_AdminAccess == null && Domain != null)
                            m_AdminAccess = Domain["AdminAccess"] as AdminAccess;
                        if (m_AdminAccess == null)
                        {
                            AdminAccess adminAccess = new AdminAccess(DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, "adminConnection"));
                            adminAccess.Start(true);
                            m_AdminAccess = adminAccess;
                        }
                    }
                }
                return m_AdminAccess;
            }
        }

        /// <summary>
        /// The admin database ("adminConnection"), which the administration API writes to.
        /// </summary>
        public DBConnectionProperties AdminConnectionProperties
        {
            get { return DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, "adminConnection"); }
        }

        public IDispatcher Dispatcher
        {
            get
            {
                if (m_Dispatcher == null && Domain != null)
                    m_Dispatcher = Domain["Dispatcher"] as IDispatcher;
                return m_Dispatcher;
            }
        }

        /// <summary>
        /// The user a bearer token was given to, or null.
        /// </summary>
        public string GetTokenUser(string token)
        {
            return m_Settings["token." + token];
        }

        public bool CheckApiKey(string apiKey, string token)
        {
            return !string.IsNullOrEmpty(apiKey) && m_Settings[apiKey] != null && m_Settings[apiKey] == token;
        }

        public override void ProcessRequest(IHttpRequest request)
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(request.Verb), request.Url);
            byte[] body = request.WaitForCompletion(10000) ? request.RawData : null;
            if (body != null && body.Length > 0)
                message.Content = new ByteArrayContent(body);
            for (int i = 0; i < request.Headers.Count; i++)
            {
                IHttpHeader header = request.Headers[i];
                if (!message.Headers.TryAddWithoutValidation(header.Name, header.Value) && message.Content != null)
                    message.Content.Headers.TryAddWithoutValidation(header.Name, header.Value);
            }

            HttpResponseMessage response;
            byte[] responseBody = new byte[0];
            try
            {
                response = m_Invoker.SendAsync(message, CancellationToken.None).Result;
                if (response.Content != null)
                    responseBody = response.Content.ReadAsByteArrayAsync().Result;
            }
            catch (Exception x)
            {
                Monitoring.Log(x, ApplicationID);
                request.Reject(500);
                return;
            }

            request.Response.StatusCode = (int)response.StatusCode;
            foreach (var header in response.Headers)
                request.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
            if (response.Content != null)
            {
                foreach (var header in response.Content.Headers.Where(h => !"Content-Length".Equals(h.Key, StringComparison.OrdinalIgnoreCase)))
                    request.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
            }
            request.Response.SendBuffer(responseBody);
        }

        /// <summary>
        /// Writes the data contracts that are also sequences (Models.List) as the objects their
        /// data members describe.
        /// </summary>
        private class DataContractListResolver : JsonContractResolver
        {
            public DataContractListResolver(MediaTypeFormatter formatter)
                : base(formatter)
            {
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType.IsDefined(typeof(DataContractAttribute), false) && typeof(IEnumerable).IsAssignableFrom(objectType))
                    return CreateObjectContract(objectType);
                return base.CreateContract(objectType);
            }
        }

        /// <summary>
        /// Reads the payloads marked TrackModifiedProperties, recording (ApiHelper) the members
        /// the request body gave.
        /// </summary>
        private class TrackModifiedPropertiesConverter : JsonConverter
        {
            public override bool CanWrite
            {
                get { return false; }
            }

            public override bool CanConvert(Type objectType)
            {
                TrackModifiedPropertiesAttribute track = (TrackModifiedPropertiesAttribute)Attribute.GetCustomAttribute(objectType, typeof(TrackModifiedPropertiesAttribute));
                return track != null && track.Track;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                JObject body = JObject.Load(reader);
                object target = Activator.CreateInstance(objectType);
                serializer.Populate(body.CreateReader(), target);
                ApiHelper.AddModifiedProperties(target, objectType.GetProperties()
                    .Where(p => body.Properties().Any(b => string.Equals(b.Name, p.Name, StringComparison.OrdinalIgnoreCase)))
                    .Select(p => p.Name).ToList());
                return target;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
