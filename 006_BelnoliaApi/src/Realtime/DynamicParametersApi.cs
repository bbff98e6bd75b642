/*
 * Reads a call's dynamic parameter collection and language from the dispatcher and turns requested
 * entries into DynamicParameterValue objects, using definitions fetched from the admin API. Each
 * public method fetches the call data, and every lookup passes through LoadDefinitions first so
 * the Definitions cache holds the collection's keys before the indexer reads them. Child
 * parameters are found by scanning the whole cache rather than the current collection. Path and
 * planning values are transformed; other types keep their raw text.
 */
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Diagnostics;
using Belnolia.Api.Realtime.Models;
using Belnolia.Client.Admin;
using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System;
using System.Diagnostics;

namespace Belnolia.Api.Realtime
{
    public class DynamicParametersApi : IDynamicParametersApi
    {

        /// <summary>
        /// Source of the admin API, the AdminAccess helper and the dispatcher used by every method
        /// here.
        /// </summary>
        protected ApiApplication m_ApiApp;
        /// <summary>
        /// Cache filled on the first call, extended with new keys on later calls, and reused by
        /// every later call on this instance, even for other contacts.
        /// </summary>
        protected Dictionary<string, DynamicParameterDefinition> Definitions;

        public DynamicParametersApi(ApiApplication apiApplication)
        {
            m_ApiApp = apiApplication;
        }

        /// <summary>
        /// Builds the definition cache on first use and adds any keys of later parameter sets not yet cached.
        /// Keys unknown to the admin API get a placeholder definition holding just the id.
        /// </summary>
        private void LoadDefinitions(NameValueCollection parameters)
        {

            IAdminApi adminApi = m_ApiApp.ApiManager.AdminApi;

            if (Definitions == null)
            {
                Definitions = new Dictionary<string, DynamicParameterDefinition>(parameters.Count);
            }

            foreach (string key in parameters.AllKeys)
            {
                if (Definitions.ContainsKey(key))
                    continue;
                System.Diagnostics.Trace.WriteLine("Loading defintion " + key, "API trace");
                // One admin API round trip per key not yet cached, so a key is queried at most
                // once per instance, whether or not a definition is found.
                DynamicParameterDefinition def = adminApi.GetDynamicParameterDefinition(key);
                if (def == null)
                {
                    
                    System.Diagnostics.Trace.WriteLine("Defintion is null", "API trace");
                    // The placeholder keeps an unknown key cached so it is not queried again and
                    // later indexer lookups find an entry.
                    def = new DynamicParameterDefinition();
                    def.Id = key;
                }
                System.Diagnostics.Trace.WriteLine("Definition code " + def.ShortCode, "API trace");
                // Add throws on a duplicate key; cached keys are skipped and
                // NameValueCollection.AllKeys holds each key once, so this pass has no duplicates.
                Definitions.Add(key, def);
            }
        }

        /// <summary>
        /// Returns null when the id is absent from the collection even after remapping, or when its
        /// definition names a parent that is not a key of the collection; otherwise it builds the
        /// value and, if asked, the values of its child definitions recursively.
        /// </summary>
        private DynamicParameterValue GetDynamicParameterValue(NameValueCollection parameters, string parameterId, string language, bool includeChildren)
        {
            DynamicParameterValue value = null;

            // Must run before the Definitions indexer further down, which throws
            // KeyNotFoundException for a key not yet cached.
            LoadDefinitions(parameters);

            // If the parameter value is not present let's check for potential remapping
            if (parameters[parameterId] == null)
            {
                // The admin API may return a definition whose Id differs from the requested one:
                // asking for "A" where the definition's Id is "B" continues the lookup with "B".
                DynamicParameterDefinition def = m_ApiApp.ApiManager.AdminApi.GetDynamicParameterDefinition(parameterId: parameterId);

                if (def != null)
                {
                    // Replace the parameter with the remapped ID
                    parameterId = def.Id;

                    if(!Definitions.ContainsKey(parameterId))
                        Definitions.Add(parameterId, def);
                }
            }

            // When neither the requested nor the remapped id is a key of the collection, the
            // method returns null.
            if (parameters[parameterId] != null)
            {
                AdminAccess accessApi = m_ApiApp.AdminAccess;
                DynamicParameterDefinition definitions = Definitions[parameterId];
                string parameterValue = (parameters[parameterId] ?? "").ToString();

                if (definitions == null)
                {
                    System.Diagnostics.Trace.WriteLine("Definition is not found", "API trace");
                    value = new DynamicParameterValue
                    {
                        ParameterId = parameterId,
                        ParameterRawValue = parameterValue,
                        ParameterValue = parameterValue
                    };
                }
                else
                {
                    // A parameter under a parent is returned only while the parent's key is
                    // present in the same collection; otherwise value stays null.
                    if (string.IsNullOrWhiteSpace(definitions.ParentId) ||
                        parameters.AllKeys.Contains(definitions.ParentId))
                    {
                        // Path values are replaced by the result of AdminAccess.CheckPath with the
                        // contact's language; ParameterRawValue still holds the original text.
                        if (definitions.Type == DynamicParameterType.Path)

                            parameterValue = m_ApiApp.AdminAccess.CheckPath(parameterValue, language);

                        else if (definitions.Type == DynamicParameterType.Planning)
                        {
                            // Planning uses the current local time and inverts presence: a null
                            // result from CheckPlanning gives "1", any other result gives "0".
                            var present = m_ApiApp.AdminAccess.CheckPlanning(parameterValue, DateTime.Now);
                            if (present == null)
                            {
                                parameterValue = "1";
                            }
                            else
                            {
                                parameterValue = "0";
                            }
                        }

                        // Return the parameter
                        value = new DynamicParameterValue
                        {
                            ParameterId = parameterId,
                            ParameterCode = definitions.ShortCode ?? "",
                            ParameterName = definitions.Name,
                            ParameterType = definitions.Type,
                            ParameterRawValue = (parameters[parameterId] ?? "").ToString(),
                            ParameterValue = parameterValue
                        };

                        // Children are all cached definitions whose ParentId equals this id,
                        // including ones cached for other contacts; each is resolved with
                        // includeChildren true, so the whole subtree is walked, and a child
                        // missing from this collection adds a null entry.
                        if (includeChildren)
                        {
                            List<DynamicParameterValue> details = new List<DynamicParameterValue>(10);

                            foreach (string child in this.Definitions.Select(d => d.Value.ParentId == parameterId ? d.Key : null))
                            {
                                if (child != null)
                                    details.Add(GetDynamicParameterValue(parameters, child, language, true));
                            }

                            // ParameterDetails stays unset rather than empty when no child
                            // definition exists.
                            if (details.Count > 0)
                                value.ParameterDetails = details;
                        }
                    }
                }
            }

            return value;
        }


        /// <summary>
        /// The parentId argument is the id of the parameter to return. Null dispatcher data, or a
        /// first field that is not a NameValueCollection, yields null, which the contacts
        /// controller answers with 404.
        /// </summary>
        public DynamicParameterValue GetContactDynamicParameter(string contactId, string parentId, bool includeChildren)
        {
            // Requests two fields of the call item; the results are read in the same order, the
            // collection first and the language second.
            var objectdata = m_ApiApp.Dispatcher.GetItemData(DispatcherItemTypes.Call, contactId, new string[] { "@@DynamicParameters", "@@Language" });
            if (objectdata==null)
            {
                Diagnostics.Tracers.RealtimeContacts.TraceEvent(TraceEventType.Warning, Events.KeyNotFound, "Contact {0} not found", contactId);
                return null;
            }
            NameValueCollection input = objectdata[0] as NameValueCollection;
            // Only the first space-separated token is kept, so "en extra" becomes "en"; a null
            // language stays null through the ?. operator.
            string language = objectdata[1]?.ToString().Split(' ')[0];

            if (input == null)
                return null;

            DynamicParameterValue value = GetDynamicParameterValue(input, parentId, language, includeChildren);
            Diagnostics.Tracers.RealtimeContacts.TraceData(TraceEventType.Information, Events.DataRetrieved, contactId, value);
            return value;
        }

        /// <summary>
        /// Returns one entry per key in AllKeys order, without children; entries whose definition
        /// points at a missing parent are null in the list.
        /// </summary>
        public IEnumerable<DynamicParameterValue> ListContactDynamicParameters(string contactId)
        {
            var objectdata = m_ApiApp.Dispatcher.GetItemData(DispatcherItemTypes.Call, contactId, new string[] { "@@DynamicParameters", "@@Language" });
            if (objectdata == null)
            {
                Diagnostics.Tracers.RealtimeContacts.TraceEvent(TraceEventType.Warning, Events.KeyNotFound, "Contact {0} not found", contactId);
                return null;
            }
            NameValueCollection input = objectdata[0] as NameValueCollection;
            string language = objectdata[1]?.ToString().Split(' ')[0];

            if (input == null)
                return null;

            List<DynamicParameterValue> values = new List<DynamicParameterValue>(input.Count);

            foreach (string parameterId in input.AllKeys)
            {
                values.Add(GetDynamicParameterValue(input, parameterId, language, false));
            }
            Diagnostics.Tracers.RealtimeContacts.TraceData(TraceEventType.Information, Events.DataRetrieved, contactId, values);
            return values;
        }


        /// <summary>
        /// Returns the direct children of parentId found in the whole definition cache, each
        /// resolved with the given includeChildren flag; keys cached for other contacts but absent
        /// here give null entries. An id with no child definitions gives an empty list, not null,
        /// so the caller answers 200 rather than 404.
        /// </summary>
        public IEnumerable<DynamicParameterValue> ListContactDynamicParameters(string contactId, string parentId, bool includeChildren)
        {
            var objectdata = m_ApiApp.Dispatcher.GetItemData(DispatcherItemTypes.Call, contactId, new string[] { "@@DynamicParameters", "@@Language" });
            if (objectdata == null)
            {
                Diagnostics.Tracers.RealtimeContacts.TraceEvent(TraceEventType.Warning, Events.KeyNotFound, "Contact {0} not found", contactId);
                return null;
            }
            NameValueCollection input = objectdata[0] as NameValueCollection;
            string language = objectdata[1]?.ToString().Split(' ')[0];

            if (input == null)
                return null;

            List<DynamicParameterValue> values = new List<DynamicParameterValue>(input.Count);

            // Loaded before the scan below so this call's keys are in the cache when children are
            // selected.
            LoadDefinitions(input);

            // If the parameter value is not present let's check for potential remapping
            if (input[parentId] == null)
            {
                DynamicParameterDefinition def = m_ApiApp.ApiManager.AdminApi.GetDynamicParameterDefinition(parameterId: parentId);

                if (def != null)
                {
                    // Replace the parameter with the remapped ID
                    parentId = def.Id;

                    if (!Definitions.ContainsKey(parentId))
                        Definitions.Add(parentId, def);
                }
            }
            foreach (string parameter in from D in this.Definitions where D.Value.ParentId == parentId && D.Key != null select D.Key)
            {
                values.Add(GetDynamicParameterValue(input, parameter, language, includeChildren));
            }
            Diagnostics.Tracers.RealtimeContacts.TraceData(TraceEventType.Information, Events.DataRetrieved, contactId, values);
            return values;
        }
    }
}
