using Belnolia.Api.Realtime.Models;
using System;
using System.Net;
using System.Web.Http;
using Belnolia.Api.Annotations;
using ZalriRex.Admin;
using System.ComponentModel;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Diagnostics;
using System.Collections.Generic;
using Belnolia.Api.ApiAddOn;

namespace Belnolia.Api.Realtime
{
    /// <summary>
    /// The version and route prefix are picked up by the module list and routing; every action
    /// requires authorization.
    /// </summary>
    [Version(2016, 230)]
    [RoutePrefix("realtime/contacts")]
    [BelnoliaAuthorize]
    public class ContactsController : ApiController, IApiInterface
    {
        private IRealtimeContactApi m_RealtimeContactApi;
        private IDynamicParametersApi m_DynamicParametersApi;

        /// <summary>
        /// Resolved lazily from the application stored in the route configuration. When resolution
        /// fails the error is logged and null is returned, so the action then throws.
        /// </summary>
        protected IDynamicParametersApi DynamicParametersApi
        {
            get
            {
                if (m_DynamicParametersApi == null)
                {
                    // The "ApiApplication" key must be set on the HTTP configuration at startup; a
                    // missing entry leaves apiApplication null and the access below throws into
                    // the catch.
                    ApiApplication apiApplication = RequestContext.Configuration.Properties["ApiApplication"] as ApiApplication;
                    try
                    {
                        m_DynamicParametersApi = apiApplication.ApiManager.DynamicParamsApi;
                    }
                    catch (Exception x)
                    {
                        Monitoring.Log(x, this.GetType().Name);
                    }
                }
                return m_DynamicParametersApi;
            }
        }

        /// <summary>
        /// Same lazy resolution as the dynamic parameter API, with the same null result on failure.
        /// </summary>
        protected IRealtimeContactApi RealtimeContactApi
        {
            get
            {
                if (m_RealtimeContactApi == null)
                {
                    ApiApplication apiApplication = RequestContext.Configuration.Properties["ApiApplication"] as ApiApplication;
                    try
                    {
                        m_RealtimeContactApi = apiApplication.ApiManager.RealtimeContactApi;
                    }
                    catch (Exception x)
                    {
                        Monitoring.Log(x, this.GetType().Name);
                    }
                }
                return m_RealtimeContactApi;
            }
        }

        /// <summary>
        /// Gets detailed information about an active contact
        /// </summary>
        /// <remarks>
        /// Calls the back-end CRDispatcher which sends realtime information about an active contact (from within the campaign dispatched contact data engine).
        /// </remarks>
        /// <param name="contactId">Unique identifier of the contact to retrieve</param>
        /// <response code="200">Operation completed successfully</response>
        /// <response code="404">Contact not found</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("{contactId}")]

        [SwaggerResponse(HttpStatusCode.OK, typeof(Contact), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Contact not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [Description("Gets detailed information about an active contact")]
        public IHttpActionResult GetContact(
            [Description("Unique identifier of the contact to retrieve")]
            string contactId)
        {
            // Lookup the information
            var contact = RealtimeContactApi.GetContact(contactId);
            // A null result covers an unknown contact.
            if (contact == null)
                return NotFound();

            return Ok(contact);
        }

        /// <summary>
        /// Gets information about the dynamic parameters associated with a given contact
        /// </summary>
        /// <param name="contactId">Unique identifier of the contact, campaign table or call record</param>
        /// <returns></returns>
        /// <response code="200">Returned when the parameters are properly returned</response>
        /// <response code="404">Contact identifier is not found or the requested type does not exist</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("{contactId}/dynamicparameters")]
        public IHttpActionResult GetParameters(string contactId)
        {
            // Scopes diagnostic tracing of this request as one logical operation.
            using (new Diagnostics.LogicalOperation(RequestContext.ToString()))
            {
                var values = DynamicParametersApi.ListContactDynamicParameters(contactId);

                // Null means the contact or its parameter data was not found; an empty list is
                // still 200.
                if (values == null)
                    return NotFound();

                return Ok(values);
            }
        }

        /// <summary>
        /// Gets the value of a dynamic parameter given the contact and parameter code. Dynamic parameter codes can be looked-up in <see cref="DynamicParamsController"/>.
        /// </summary>
        /// <param name="contactId">Unique identifier of the contact, campaign table or call record</param>
        /// <param name="parameterId">Code corresponding to the dynamic parameter for which the value needs to be requested</param>
        /// <param name="includeChildren">Includes child parameters if the selected dynamic parameter has sub elements</param>
        /// <returns></returns>
        /// <response code="200">Returned when the dynamic parameter value can be returned properly</response>
        /// <response code="404">Contact, parameter identifier is not found or the requested type does not exist</response>/// <response code="500">An unexpected error condition occured</response>
        [Route("{contactId}/dynamicparameters/{parameterId}")]
        public IHttpActionResult GetParameter(string contactId, string parameterId, [FromUri] bool includeChildren = false)
        {
            DynamicParameterValue value = DynamicParametersApi.GetContactDynamicParameter(contactId, parameterId, includeChildren);

            // Null covers an unknown contact, an unknown parameter and a parameter whose parent is
            // absent.
            if (value == null)
                return NotFound();

            return Ok(value);
        }

        /// <summary>
        /// Gets information about the underlying options that compose a given dynamic parameter value
        /// 
        /// If the dynamic parameter value is <i>100</i> but the dynamic parameter definition is a combination
        /// of <i>Origin</i> and <i>Severity</i> this API method will return the options <i>100 - DTC > 0x73 or Critical</i> which compose the value.
        /// </summary>
        /// <param name="contactId">Unique identifier of the contact, campaign table or call record</param>
        /// <param name="parameterId">Code corresponding to the dynamic parameter for which the value needs to be requested</param>
        /// <param name="includeChildren">Includes child parameters if the selected dynamic parameter has sub elements</param>
        /// <returns></returns>
        /// <response code="200">Returned when the dynamic parameter value can be returned properly</response>
        /// <response code="404">Contact, parameter identifier is not found or the requested type does not exist</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("{contactId}/dynamicparameters/{parameterId}/details")]
        public IHttpActionResult GetParameterDetails(string contactId, string parameterId, [FromUri] bool includeChildren = false)
        {
            // An unknown parent with a known contact gives an empty list and 200, not 404.
            IEnumerable<DynamicParameterValue> values = DynamicParametersApi.ListContactDynamicParameters(contactId, parameterId, includeChildren);

            // Null only when the contact or its parameter data is missing.
            if (values == null)
                return NotFound();

            return Ok(values);
        }

    }
}
