/*
 * Gathers the separate API surfaces, namely direct data, context data, workflow, dynamic
 * parameters, realtime contacts, realtime objects and administration, as read-only properties of
 * one interface.
 */
using Belnolia.Api;
using Belnolia.Api.Admin;
using Belnolia.Api.Realtime;
using Belnolia.Api.ContextData;
using Belnolia.Api.Channels;
namespace Belnolia.Api
{
    public interface IApiManager
    {
        IBelnoliaDirectDataApi DirectDataApi { get; }
        IContextDataApi ContextDataApi { get; }
        IWorkflowController WorkflowController { get; }
        IDynamicParametersApi DynamicParamsApi { get; }
        IRealtimeContactApi RealtimeContactApi { get; }
        IRealtimeObjectsApi RealtimeObjectsApi { get; }
        IAdminApi AdminApi { get; }
    }
}
