using Belnolia.Api.Admin;
using Belnolia.Api.ContextData;
using Belnolia.Api.Realtime;

namespace Belnolia.Api
{
    /// <summary>
    /// The APIs of an ApiApplication, published in the domain as "ApiManager". The context data
    /// application publishes itself in the domain as "ContextData".
    /// </summary>
    public class ApiManager : IApiManager
    {
        private ApiApplication m_ApiApp;
        private IAdminApi m_AdminApi;
        private IDynamicParametersApi m_DynamicParamsApi;

        public ApiManager(ApiApplication apiApplication)
        {
            m_ApiApp = apiApplication;
        }

        public IBelnoliaDirectDataApi DirectDataApi
        {
            get { return m_ApiApp.Domain == null ? null : m_ApiApp.Domain["ContextData"] as IBelnoliaDirectDataApi; }
        }

        public IContextDataApi ContextDataApi
        {
            get { return m_ApiApp.Domain == null ? null : m_ApiApp.Domain["ContextData"] as IContextDataApi; }
        }

        public IWorkflowController WorkflowController
        {
            get { return new WorkflowController(); }
        }

        public IDynamicParametersApi DynamicParamsApi
        {
            get { return m_DynamicParamsApi ?? (m_DynamicParamsApi = new DynamicParametersApi(m_ApiApp)); }
        }

        public IRealtimeContactApi RealtimeContactApi
        {
            get { return new RealtimeContactApi(m_ApiApp); }
        }

        public IRealtimeObjectsApi RealtimeObjectsApi
        {
            get { return new RealtimeObjectsApi(m_ApiApp); }
        }

        public IAdminApi AdminApi
        {
            get { return m_AdminApi ?? (m_AdminApi = new AdminApi(m_ApiApp)); }
        }
    }
}
