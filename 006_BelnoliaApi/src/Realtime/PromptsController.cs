using Belnolia.Api.Realtime.Models;
using System.ComponentModel;
using System.Net;
using System.Web.Http;
using NSwag.Annotations;
using System;
using Belnolia.Api.ApiAddOn;

namespace Belnolia.Api.Realtime
{
    /// <summary>
    /// Versioned and protected like the contacts controller.
    /// </summary>
    [Version(2016, 230)]
    [RoutePrefix("realtime/prompts")]
    [BelnoliaAuthorize]
    public class PromptsController : ApiController, IApiInterface
    {
        private IRealtimeObjectsApi m_RealtimeObjectsApi;
        
        /// <summary>
        /// Lazily resolved per controller instance; a failure is logged and null is returned, so
        /// the action then throws.
        /// </summary>
        protected IRealtimeObjectsApi RealtimeObjectsApi
        {
            get
            {
                if (m_RealtimeObjectsApi == null)
                {
                    // Depends on "ApiApplication" having been placed in the configuration
                    // properties at startup.
                    ApiApplication apiApplication = RequestContext.Configuration.Properties["ApiApplication"] as ApiApplication;
                    try
                    {
                        m_RealtimeObjectsApi = apiApplication.ApiManager.RealtimeObjectsApi;
                    }
                    catch (Exception x)
                    {
                        Monitoring.Log(x, this.GetType().Name);
                    }
                }
                return m_RealtimeObjectsApi;
            }
        }

        /// <summary>
        /// Gets realtime information about a prompt
        /// </summary>
        /// <remarks>
        /// Accesses to a prompt and returns the localized URL to be used to announce a prompt back to an external user. The prompt can
        /// either be the prompt description short code or the prompt identifier. The prompt identifier is a GUID value.
        /// </remarks>
        /// <param name="promptId">Unique identifier OR unique code the prompt</param>
        /// <param name="language">The language ISO code of the prompt you need. If you do not specify this value, the default prompt described in the method will be used.</param>
        /// <response code="200">Success</response>
        /// <response code="404">Prompt identifier or code not found</response>
        /// <response code="500">An unexpected error has occured</response>
        [Route("{promptId}")]
        [Description("Gets realtime information about a prompt")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PromptValue), Description = "Success")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Prompt identifier or code not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error has occured")]
        public IHttpActionResult GetPrompt(
            string promptId,
            [FromUri] string language = null)
        {
            // Lookup the information
            var prompt = RealtimeObjectsApi.GetPrompt(promptId, language);
            // Both an unknown id and an unknown short code end here as 404.
            if (prompt == null)
                return NotFound();

            return Ok(prompt);
        }
    }
}
