/*
 * Exposes admin HTTP endpoints for languages, language–agent links, pause groups and pauses, each
 * passing the caller's User.Identity.Name to the object returned by GetAdminApi. Read endpoints
 * turn a null result into 404 and otherwise return 200. Write endpoints check model state first,
 * turn ArgumentException into 400 with a model error and UnauthorizedAccessException into 403, and
 * leave every other exception uncaught. Several writes pass the api a callback that records
 * whether the target already existed, and that flag picks between 200, 201 or 404. The pause
 * writes call ApiHelper.RemoveModifiedProperties on the request body in a finally block.
 */
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Web.Http;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        /// <summary>
        /// Web API picks the HTTP verb from the "Put" prefix of the action name, so this is PUT on
        /// "languages".
        /// </summary>
        [Route("languages")]
        [Description("Creates a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Language), Description = "Language created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutLanguageCreate(
            [FromBody, Description("Data specifying the properties of the language to create")] LanguageCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            // Passes the same body and transactionId on unchanged, so PUT and POST on "languages"
            // give the same result for the same input.
            return PostLanguageCreate(data, transactionId);
        }

        /// <summary>
        /// The "Delete" prefix makes this the DELETE verb on the route.
        /// </summary>
        [Route("languages/{languageId}")]
        [Description("Deletes a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Language deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Language not found")]
        public IHttpActionResult DeleteLanguage([Description("Unique identifier of the language")]string languageId,
            [Description("Specifies if related items are affected.")]
            [DefaultValue(false)] bool cascade = false,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            // The api object is fetched before the try block, so an exception from GetAdminApi is
            // not caught by the handlers below.
            var api = GetAdminApi();

            bool ok = false;
            try
            {
                // The result is a plain success flag; a false value, not an exception, is what
                // leads to 404 below.
                ok = api.DeleteLanguage(
                        User.Identity.Name,
                        transactionId,
                        languageId,
                        (_) =>
                        {
                            // The callback ignores its argument and always returns true, so this
                            // endpoint never declines the deletion from its side.
                            return true;
                        }, cascade);
            }
            catch (System.ArgumentException ex)
            {
                // The exception itself is stored under the key "Language", so
                // BadRequest(ModelState) returns a 400 body that contains its details.
                ModelState.AddModelError("Language", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                // Answers a rights failure with a bare 403, without a body.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A true result gives 204 with no body; any false result is reported as 404, whatever
            // the reason the api had.
            if (ok)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }


        /// <summary>
        /// This is GET on the agents of one language; it checks no model state and catches no
        /// exceptions.
        /// </summary>
        [Route("languages/{languageId}/agents")]
        [Description("Gets the list of agents related to a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<LanguageAgentSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Language not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetLanguageAgentsList([Description("Unique identifier of the language")]string languageId)
        {
            var api = GetAdminApi();

            var result = api.GetLanguageAgentsList(User.Identity.Name, languageId);
            // A null result gives 404; an empty but non-null sequence still passes and is returned
            // as an empty list with 200.
            if (result == null)
                return NotFound();

            // Copies the result into a List<LanguageAgentSummary> so the response holds a concrete
            // list, matching the type declared for 200.
            return Ok(new List<LanguageAgentSummary>(result));
        }

        /// <summary>
        /// The route name "AdminControllerGetLanguageAgent" is the target of CreatedAtRoute in
        /// PostLanguageAgentCreateOrUpdate, so renaming it breaks the Location header of the 201
        /// response.
        /// </summary>
        [Route("languages/{languageId}/agents/{agentId}", Name = "AdminControllerGetLanguageAgent")]
        [Description("Gets details on agent's knowledge about a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(LanguageAgent), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetLanguageAgent(
            [Description("Unique identifier of the language")]
            string languageId,
            [Description("Unique identifier of the agent")]
            string agentId)
        {
            var api = GetAdminApi();

            // The language and the agent are both passed to a single lookup, so 404 does not tell
            // which of the two was missing.
            var result = api.GetLanguageAgent(User.Identity.Name, languageId, agentId);
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// This POST shares its template with the GET, PUT and DELETE actions around it; Web API
        /// tells them apart by the action name prefix.
        /// </summary>
        [Route("languages/{languageId}/agents/{agentId}")]
        [Description("Create or update agent's knowledge about a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(LanguageAgent), Description = "Link between language and agent updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(LanguageAgent), Description = "Link between language and agent created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostLanguageAgentCreateOrUpdate(
            [Description("Unique identifier of the language")]
            string languageId,
            [Description("Unique identifier of the agent")]
            string agentId,
            [FromBody, Description("Data specifying the properties to update")] LanguageAgentData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            var api = GetAdminApi();

            // Model binding errors are reported before the null check, so an invalid body gives
            // 400 rather than 500.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // A missing body with valid model state is answered with a bare 500, not 400.
            if (data == null)
                return InternalServerError();

            // These two are written inside the try block and read after it; exists is also set
            // from inside the callback closure.
            bool exists = false;
            LanguageAgent result = null;
            try
            {
                // The callback is given the link as it was before the call, or null if there was
                // none, and records which case applied; returning true lets the operation go on.
                result = api.CreateOrUpdateLanguageAgent(User.Identity.Name, transactionId,
                    languageId, agentId, data, (LanguageAgent agent) =>
                    {
                        // If the api never calls the callback, exists stays false and a non-null
                        // result is reported below as created (201).
                        exists = (agent != null);
                        return true;
                    });
            }
            catch (System.ArgumentException ex)
            {
                // Errors about the link are also filed under the key "Language", so clients see
                // the same key for this endpoint as for language deletion.
                ModelState.AddModelError("Language", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null result is checked before exists, so a missing language or agent gives 404
            // even if the callback had run.
            if (result == null)
                return NotFound();

            // An existing link gives 200 with the updated object, for example a second POST with
            // the same ids after a first one that returned 201.
            if (exists)
            {
                return Ok(result);
            }

            // Builds the Location header from the named GET route, using the ids from the request
            // URL rather than from the result.
            return CreatedAtRoute("AdminControllerGetLanguageAgent", new { languageId = languageId, agentId = agentId }, result);
        }

        /// <summary>
        /// The "Put" prefix makes this the PUT verb on the same template as the POST above.
        /// </summary>
        [Route("languages/{languageId}/agents/{agentId}")]
        [Description("Create or replace agent's knowledge about a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(LanguageAgent), Description = "Link between language and agent replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(LanguageAgent), Description = "Link between language and agent created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutLanguageAgentCreateOrReplace(
            [Description("Unique identifier of the language")]
            string languageId,
            [Description("Unique identifier of the agent")]
            string agentId,
            [FromBody, Description("Data specifying the properties to update")] LanguageAgentData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            // Forwards to the POST action, so replace and update share one code path: same checks,
            // same status codes and same model error key.
            return PostLanguageAgentCreateOrUpdate(languageId, agentId, data, transactionId);
        }

        /// <summary>
        /// Despite its name, the "Delete" prefix makes this the DELETE verb on the link route.
        /// </summary>
        [Route("languages/{languageId}/agents/{agentId}")]
        [Description("Remove agent's knowledge about a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between language and agent removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteLanguageAgentCreateOrReplace(
            [Description("Unique identifier of the language")]
            string languageId,
            [Description("Unique identifier of the agent")]
            string agentId,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            var api = GetAdminApi();

            bool exists = false;
            bool ok = false;
            try
            {
                // The status code depends only on the returned flag; the callback's record of
                // whether the link existed does not change the response.
                ok = api.DeleteLanguageAgent(
                        User.Identity.Name,
                        transactionId,
                        languageId, agentId, (LanguageAgent agent) =>
                        {
                            // Returning true lets the api go ahead with the removal whatever link
                            // it passes in.
                            exists = (agent != null);
                            return true;
                        });
            }
            catch (System.ArgumentException ex)
            {
                ModelState.AddModelError("Language", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A true flag gives 204 and a false one 404, in the same way as DeleteLanguage.
            if (ok)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }

        /// <summary>
        /// The fromMarker parameter appears in the route description but is not passed to the api
        /// call below.
        /// </summary>
        [Route("pausegroups")]
        [Description("Gets a list of pause groups")]
        [SwaggerTag("PauseGroups")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<PauseGroupSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetPauseGroupsList(
            [Description("Starting item (allowing pagination)")]
            [DefaultValue(null)] string fromMarker = null)
        {
            var api = GetAdminApi();

            // The whole list is requested for the caller, with no paging arguments.
            var result = api.GetPauseGroupsList(User.Identity.Name);
            if (result == null)
                return NotFound();

            // A null result is answered with 404 even though no 404 response is declared for this
            // route; otherwise the result is copied into a concrete list.
            return Ok(new List<PauseGroupSummary>(result));
        }


        /// <summary>
        /// The route name "AdminControllerGetPauseGroup" gives this GET a name other routes can
        /// refer to when building links.
        /// </summary>
        [Route("pausegroups/{pauseGroupId}", Name = "AdminControllerGetPauseGroup")]
        [Description("Gets detailed information about a pause group")]
        [SwaggerTag("PauseGroups")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PauseGroup), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "PauseGroup not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetPauseGroup(
            [Description("Unique identifier of the pause group")]
            string pauseGroupId)
        {
            var api = GetAdminApi();

            var result = api.GetPauseGroup(User.Identity.Name, pauseGroupId);
            if (result == null)
                return NotFound();

            return Ok(result);
        }


        /// <summary>
        /// The declared 200 type is a list of PauseGroupSummary, while the body is whatever
        /// GetPauseGroupMembers returns, passed on as is.
        /// </summary>
        [Route("pausegroups/{pauseGroupId}/pauses")]
        [Description("Gets the list of pauses related to the specified pause group")]
        [SwaggerTag("PauseGroups")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<PauseGroupSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "PauseGroup not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetPauseGroupsMembers(
            [Description("Unique identifier of the pause group")]
            string pauseGroupId)
        {
            var api = GetAdminApi();

            var result = api.GetPauseGroupMembers(User.Identity.Name, pauseGroupId);
            // Unlike the other list endpoints, an empty result also gives 404, so a group with no
            // pauses looks the same to a client as a group that does not exist. Count() walks the
            // sequence before it is serialized.
            if (result == null || result.Count() == 0)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// As with pause groups, fromMarker is accepted but not passed to the api, so the full list
        /// comes back.
        /// </summary>
        [Route("pauses")]
        [Description("Gets a list of pauses")]
        [SwaggerTag("Pauses")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<PauseSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetPausesList(
            [Description("Starting item (allowing pagination)")]
            [DefaultValue(null)] string fromMarker = null)
        {
            var api = GetAdminApi();

            var result = api.GetPausesList(User.Identity.Name);
            // A null result gives 404; an empty one is returned as an empty list with 200.
            if (result == null)
                return NotFound();

            return Ok(new List<PauseSummary>(result));
        }

        /// <summary>
        /// The route name "AdminControllerGetPause" is the target of CreatedAtRoute in
        /// PostPauseCreate and PutPauseCreateOrReplace.
        /// </summary>
        [Route("pauses/{pauseId}", Name = "AdminControllerGetPause")]
        [Description("Gets detailed information about a pause")]
        [SwaggerTag("Pauses")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Pause), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Pause not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetPause(
            [Description("Unique identifier of the pause")]
            string pauseId)
        {
            var api = GetAdminApi();

            var result = api.GetPause(User.Identity.Name, pauseId);
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// This is POST on an existing pause; unlike the language–agent POST, it never creates one.
        /// </summary>
        [Route("pauses/{pauseId}")]
        [Description("Updates a pause")]
        [SwaggerTag("Pauses")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Pause), Description = "Pause updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Pause not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostPauseUpdate(
            [Description("Unique identifier of the pause")]
            string pauseId,
            [FromBody, Description("Data specifying the properties to update")] PauseData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            // The outer try exists only so that the finally block runs on every exit, including
            // the early returns and any uncaught exception.
            try
            {
                // An invalid model gives 400 before the null check, and the finally block still
                // runs for a non-null body.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // A null body gives 500; the finally block then skips the cleanup because data is
                // null.
                if (data == null)
                    return InternalServerError();

                var api = GetAdminApi();

                bool exists = false;
                Pause result = null;
                try
                {
                    // The callback records whether the pause existed; the result is not checked
                    // for null here.
                    result = api.UpdatePause(User.Identity.Name, transactionId,
                        pauseId, data, (Pause a) =>
                        {
                            // The parameter is named a here, while the language endpoints call it
                            // agent; it has the same role of passing the pre-existing item or
                            // null.
                            exists = (a != null);
                            return true;
                        });
                }
                catch (System.ArgumentException ex)
                {
                    // Pause errors use the key "Pause", unlike the language endpoints, which use
                    // "Language".
                    ModelState.AddModelError("Pause", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The response depends only on the callback flag, not on the result, so a pause
                // that existed gives 200 with whatever UpdatePause returned.
                if (exists)
                {
                    return Ok(result);
                }

                // If the pause did not exist, or the callback was never called, the answer is 404
                // with no body.
                return NotFound();
            }
            finally
            {
                // Runs after the response is chosen; the null guard covers the case where no body
                // was sent.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// This is POST on the collection; the id of the new pause comes from the api result, not
        /// from the URL.
        /// </summary>
        [Route("pauses")]
        [Description("Creates a pause")]
        [SwaggerTag("Pauses")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Pause created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostPauseCreate(
            [FromBody, Description("Data specifying the properties of the pause to create")] PauseCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            // As in PostPauseUpdate, this try is paired with a finally block so the cleanup of
            // data happens on every path.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                var api = GetAdminApi();

                Pause result = null;
                try
                {
                    // No callback is passed here, so this endpoint does not check for an existing
                    // pause and always answers success with 201.
                    result = api.CreatePause(User.Identity.Name, transactionId, data);
                }
                catch (System.ArgumentException ex)
                {
                    ModelState.AddModelError("Pause", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The Location header uses result.Id; if CreatePause returned null, this line
                // would throw instead of returning a status code.
                return CreatedAtRoute("AdminControllerGetPause", new { pauseId = result.Id }, result);
            }
            finally
            {
                // Same cleanup as in the other pause writes, done whether creation worked or
                // failed.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// PUT with a client-chosen pauseId: creates the pause if absent, otherwise replaces it,
        /// using PauseCreationData for both cases.
        /// </summary>
        [Route("pauses/{pauseId}")]
        [Description("Create or replaces a pause")]
        [SwaggerTag("Pauses")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Pause), Description = "Pause replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Pause created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutPauseCreateOrReplace(
            [Description("Unique identifier of the pause")]
            string pauseId,
            [FromBody, Description("Data specifying the properties of the pause to create or replace")] PauseCreationData data,
            [Description("Related transaction")]
            [DefaultValue(null)] string transactionId = null)
        {
            // The try/finally wrapper runs the body cleanup after any return below, as in the
            // other two pause writes.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                var api = GetAdminApi();

                bool exists = false;
                Pause result = null;
                try
                {
                    // The callback receives the pause as it was before the call, or null, and its
                    // flag decides between 200 and 201 after the call.
                    result = api.CreateOrReplacePause(User.Identity.Name, transactionId,
                        pauseId, data, (Pause a) =>
                        {
                            exists = (a != null);
                            return true;
                        });
                }
                catch (System.ArgumentException ex)
                {
                    ModelState.AddModelError("Pause", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }


                // A replaced pause gives 200; for example, a second PUT to the same pauseId after
                // a first one that returned 201.
                if (exists)
                {
                    return Ok(result);
                }

                // The Location header uses result.Id rather than the pauseId from the URL, so it
                // points wherever the api says the pause was stored.
                return CreatedAtRoute("AdminControllerGetPause", new { pauseId = result.Id }, result);
            }
            finally
            {
                // Runs last on every path, including after an exception escapes the inner try.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }
    }
}
