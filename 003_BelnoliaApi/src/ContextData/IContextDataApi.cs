/*
 * Searches, adds and updates data records within a context. Records hold user data and optional
 * system data, and a search returns both by default.
 */
using Belnolia.Api.ContextData.Models;
namespace Belnolia.Api.ContextData
{
    public interface IContextDataApi
    {
        SearchResult Search(string contextId, SearchFilter filter, DataOptions options = DataOptions.User | DataOptions.System);
        DataRecord Add(string contextId, object userData, object systemData = null);
        DataRecord Update(string contextId, string internalId, object userData, object systemData = null);
    }
}
