/*
 * Reads a contact's dynamic parameter values: all of them, those under one parent, or a single one
 * by parent, optionally with its children.
 */
using Belnolia.Api.Realtime.Models;
using System.Collections.Generic;
namespace Belnolia.Api.Realtime
{
    public interface IDynamicParametersApi
    {
        IEnumerable<DynamicParameterValue> ListContactDynamicParameters(string contactId);
        IEnumerable<DynamicParameterValue> ListContactDynamicParameters(string contactId, string parentId, bool includeChildren = false);
        DynamicParameterValue GetContactDynamicParameter(string contactId, string parentId, bool includeChildren = false);
    }
}
