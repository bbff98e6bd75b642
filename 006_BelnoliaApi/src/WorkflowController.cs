/*
 * Exposes workflow engines over HTTP: GetEngine returns the engine named in the route or 404, and
 * the invoke route runs a workflow id on that engine with the request body as parameters. The two
 * Invoke overloads are marked SwaggerIgnore and call an engine found by workflow Guid, passing the
 * handler's enum member name as the id to invoke.
 */
using Belnolia.Api.Annotations;
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

namespace Belnolia.Api
{
    [Version(2016, 230)]
    [RoutePrefix("workflow")]
    [BelnoliaAuthorize]
    public class WorkflowController : BelnoliaApiController, IApiInterface, IWorkflowController
    {
        [Route("{engine}")]
        [ResponseType(typeof(BelnoliaWorkflowEngine))]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(void), Description = "Specified workflow engine could not be located")]
        public IHttpActionResult GetEngine(string engine)
        {
            var workflowEngine = BelnoliaWorkflowEngine.GetEngine(BelnoliaApplication, engine);
            if (workflowEngine == null)
            {
                return NotFound();
            }
            return Ok(workflowEngine);
        }

        [Route("{engine}/{id}/invoke")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(IDictionary<string, object>))]
        public IHttpActionResult EngineIdInvokerGet(string engine, string id, [FromBody]object parameters)
        {
            var workflowEngine = BelnoliaWorkflowEngine.GetEngine(BelnoliaApplication, engine);
            if (workflowEngine == null)
            {
                return NotFound();
            }
            // The body is cast to dynamic, so the engine's Invoke overload is picked at run time
            // from the body's actual type.
            IDictionary<string, object> retval = workflowEngine.Invoke(id, (dynamic)parameters);
            return Ok(retval);
        }

        [SwaggerIgnore]
        public IDictionary<string, object> Invoke(Guid workflowId, WorkflowEventCodes handler, params object[] parameters)
        {
            return BelnoliaWorkflowEngine.GetEngineById(workflowId).Invoke(handler.ToString(), parameters);
        }

        [SwaggerIgnore]
        public IDictionary<string, object> Invoke(string workflowId, WorkflowEventCodes handler, params object[] parameters)
        {
            // Guid.Parse throws FormatException for a string that is not a GUID.
            return Invoke(Guid.Parse(workflowId), handler, parameters);
        }
    }
}
