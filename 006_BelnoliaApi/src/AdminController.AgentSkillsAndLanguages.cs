/*
 * Exposes HTTP endpoints for an agent and for the agent's links to skills and to languages, as
 * part of the admin controller. Every action gets the admin API from GetAdminApi, passes it the
 * caller's identity name and the route values, and turns the result into an HTTP response. Create
 * and update calls pass a callback that records whether the API handed it an existing item; that
 * flag decides between 200 and 201. A null result means 404. An ArgumentException from the API
 * becomes 400 and an UnauthorizedAccessException becomes 403. Each PUT for a skill or language
 * link runs the same code as the matching POST.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Dynamic;
using System.Web.Http;
using System.Web.Http.Description;
using System.ComponentModel;
using System.Net;
using Belnolia.Api.Core;
using Belnolia.Api.Annotations;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Models.Extensions;

#pragma warning disable 0108

namespace Belnolia.Api
{
    /// <summary>
    /// API allowing you to configure Belnolia settings.
    /// </summary>
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        /// <summary>
        /// Create or replaces an agent. An agent can only be created related to its user.
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="data">Data specifying the properties of the agent to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Data corresponding to the created or replaced agent</returns>
        [Route("agents/{agentId}")]
        [Description("Create or replaces an agent. An agent can only be created related to its user."), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Agent), Description = "Agent replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Agent), Description = "Agent created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAgentCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [FromBody, Description("Data specifying the properties of the agent to create or replace")] AgentCreationData data,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // The try/finally wraps the whole action so that the cleanup in the finally block runs
            // on every exit. That includes the early BadRequest and Forbidden returns and any
            // exception that escapes.
            try
            {
                // Model binding and validation errors are checked before anything else. The API is
                // never called for an invalid body, and the client gets the ModelState errors as a
                // 400 response.
                if (!ModelState.IsValid) return BadRequest(ModelState);
                // A body that binds to null but still passes validation gets a bare 500 here,
                // before the API is called. The finally block skips its cleanup in this case
                // because data is null.
                if (data == null) return InternalServerError();
                
                // Stays false unless the API invokes the callback below with a non-null value. So
                // when the callback is never invoked, the response is 201 Created.
                var exists = false;
                // When the user reference carries only a Uri, the Id is filled in from ExtractId
                // applied to that Uri, and the Uri is kept. A reference that already has an Id is
                // passed on unchanged, even if it also has a Uri.
                if (data.User.Id == null && data.User.Uri != null)
                    data.User = new Identifier { Id = ExtractId(data.User.Uri), Uri = data.User.Uri };

                // The admin API instance is fetched per request. All later calls in this action go
                // through it.
                var api = GetAdminApi();
                // Declared outside the inner try so it can be read after the exception handlers.
                Agent result = null;
                // The caller's identity name, the optional transaction id, the route agentId and
                // the body go to the API together. The lambda always returns true. Its only effect
                // here is to set exists when the value passed to it is non-null. An
                // ArgumentException is added to ModelState under the key "Agent" and returned as
                // 400. An UnauthorizedAccessException becomes 403 with no body. Any other
                // exception is not caught here.
                try { result = api.CreateOrReplaceAgent(User.Identity.Name, transactionId, agentId, data, a => { exists = a != null; return true; }); }
                catch (ArgumentException e) { ModelState.AddModelError("Agent", e); return BadRequest(ModelState); }
                catch (UnauthorizedAccessException) { return StatusCode(HttpStatusCode.Forbidden); }
                // An existing agent gives 200 with the result. Otherwise the response is 201 with
                // a Location built from the named get-agent route, using result.Id rather than the
                // agentId from the URL. If the API gave back an Id different from the route value,
                // the header points to the returned one.
                if (exists) return Ok(result);
                else return CreatedAtRoute("AdminControllerGetAgent", new { agentId = result.Id }, result);
            }
            finally
            {
                // Runs ApiHelper.RemoveModifiedProperties on the bound body after every outcome,
                // whether the action returned normally, returned early or threw. The null check
                // keeps it from running when no body was bound.
                if (data != null) ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Creates an agent. An agent can only be created related to its user.
        /// </summary>
        /// <param name="data">Data specifying the properties of the agent to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Data corresponding to the created agent</returns>
        [Route("agents")]
        [Description("Creates an agent. An agent can only be created related to its user."), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Agent), Description = "Agent created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAgentCreate(
            [FromBody, Description("Data specifying the properties of the agent to create")] AgentCreationData data,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // Hands the body and transaction id unchanged to PostAgentCreate. The status codes and
            // validation of the two actions are therefore exactly the same.
            return PostAgentCreate(data, transactionId);
        }
        /// <summary>
        /// Deletes an agent
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("agents/{agentId}")]
        [Description("Deletes an agent"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Agent deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent not found")]
        public IHttpActionResult DeleteAgent(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Specifies if related items are affected."), DefaultValue(false)] bool cascade = false,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // Unlike the create actions, there is no ModelState check before the API call. The
            // route values and query values go straight through.
            var api = GetAdminApi();
            // Holds the API's boolean answer. It stays false if an exception is caught, but in
            // that case the action has already returned.
            var deleted = false;
            // The callback always returns true, regardless of its argument. The cascade flag,
            // false by default, is forwarded as given, so whether related items are affected is
            // decided by the API. Exceptions are mapped as in the other actions: argument errors
            // become 400 with the "Agent" key, and access errors become 403.
            try { deleted = api.DeleteAgent(User.Identity.Name, transactionId, agentId, a => true, cascade); }
            catch (ArgumentException e) { ModelState.AddModelError("Agent", e); return BadRequest(ModelState); }
            catch (UnauthorizedAccessException) { return StatusCode(HttpStatusCode.Forbidden); }
            // A true result means the agent was deleted and gives 204 with no body. False is
            // reported as 404, so deleting an agent that is already gone returns 404 rather than
            // 204.
            if (deleted) return StatusCode(HttpStatusCode.NoContent);
            else return NotFound();
        }
        /// <summary>
        /// Gets the list of skills related to an agent
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <returns>Data corresponding to the related items</returns>
        [Route("agents/{agentId}/skills")]
        [Description("Gets the list of skills related to an agent"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Api.Models.List<AgentSkillSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
          
        public IHttpActionResult GetAgentSkillsList(
            [Description("Unique identifier of the agent")] string agentId
            )
        {
            // The read actions use no transaction id. Only the caller's identity name and the
            // route values are passed.
            var api = GetAdminApi();
            // Exceptions from the API are not caught in this action, so only null and non-null
            // results are told apart here.
            var list = api.GetAgentSkillsList(User.Identity.Name, agentId);
            // A null list means 404 for the agent. An empty but non-null list gives 200 with an
            // empty wrapper. The wrapper is built from the returned sequence, so the response
            // shape is the same for zero or many skills.
            if (list == null) return NotFound();
            else return Ok(new Api.Models.List<AgentSkillSummary>(list));
        }
        /// <summary>
        /// Gets details on agent's knowledge about a skill
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="skillId">Unique identifier of the skill</param>
        /// <returns>Data corresponding to the related item</returns>
        [Route("agents/{agentId}/skills/{skillId}", Name = "AdminControllerGetAgentSkill")]
        [Description("Gets details on agent's knowledge about a skill"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentSkill), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
          
        public IHttpActionResult GetAgentSkill(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the skill")] string skillId
            )
        {
            // The agent and skill ids are both taken from the route, and the pair identifies one
            // link.
            var api = GetAdminApi();
            // The lookup is keyed by the caller's name, the agent id and the skill id.
            var item = api.GetAgentSkill(User.Identity.Name, agentId, skillId);
            // A null item gives 404 whether the agent, the skill or only the link between them is
            // absent. The client cannot tell these cases apart.
            if (item == null) return NotFound();
            else return Ok(item);
        }
        /// <summary>
        /// Create or update agent's knowledge about a skill
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="skillId">Unique identifier of the skill</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Data corresponding to the created or replaced link</returns>
        [Route("agents/{agentId}/skills/{skillId}")]
        [Description("Create or update agent's knowledge about a skill"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentSkill), Description = "Link between agent and skill updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AgentSkill), Description = "Link between agent and skill created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAgentSkillCreateOrUpdate(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the skill")] string skillId,
            [FromBody, Description("Data specifying the properties to update")] AgentSkillData data,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // Unlike the agent create action, the API is fetched before validation. An invalid
            // request still calls GetAdminApi but never calls any API method.
            var api = GetAdminApi();
            // Validation failures return 400 before the API is called.
            if (!ModelState.IsValid) return BadRequest(ModelState);
            // A null body returns a bare 500, as in the agent action. There is no finally cleanup
            // in this action.
            if (data == null) return InternalServerError();
            
            // Becomes true only if the callback receives a non-null value. The response uses it to
            // choose between 200 and 201.
            var exists = false;
            // Stays null if the API returns nothing. The null check below turns that into 404.
            AgentSkill result = null;
            // The agent id, skill id and body are passed to the API, and the callback records
            // whether the value passed to it was non-null. Argument errors are reported under the
            // "Agent" ModelState key even though they concern the skill link.
            try { result = api.CreateOrUpdateAgentSkill(User.Identity.Name, transactionId, agentId, skillId, data, a => { exists = a != null; return true; }); }
            catch (ArgumentException e) { ModelState.AddModelError("Agent", e); return BadRequest(ModelState); }
            catch (UnauthorizedAccessException) { return StatusCode(HttpStatusCode.Forbidden); }
            // The null check comes first, so a null result gives 404 even when exists was set.
            // Then an existing link gives 200. Otherwise the response is 201, and the Location
            // comes from the named get-skill route filled with the agentId and skillId from this
            // request's URL. For example, agents/a1/skills/s2 gives a Location for that same pair.
            if (result == null) return NotFound();
            else if (exists) return Ok(result);
            else return CreatedAtRoute("AdminControllerGetAgentSkill", new { agentId, skillId }, result);
        }
        /// <summary>
        /// Create or replace agent's knowledge about a skill
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="skillId">Unique identifier of the skill</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Data corresponding to the created or replaced link</returns>
        [Route("agents/{agentId}/skills/{skillId}")]
        [Description("Create or replace agent's knowledge about a skill"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentSkill), Description = "Link between agent and skill replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AgentSkill), Description = "Link between agent and skill created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAgentSkillCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the skill")] string skillId,
            [FromBody, Description("Data specifying the properties to update")] AgentSkillData data,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // PUT forwards to the POST action with the same arguments, so create-or-replace and
            // create-or-update behave identically here. Any difference between replace and update
            // would have to come from the API.
            return PostAgentSkillCreateOrUpdate(agentId, skillId, data, transactionId);
        }
        /// <summary>
        /// Remove agent's knowledge about a skill
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="skillId">Unique identifier of the skill</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("agents/{agentId}/skills/{skillId}")]
        [Description("Remove agent's knowledge about a skill"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between agent and skill removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or skill not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteAgentSkillCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the skill")] string skillId,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // No ModelState check is made before deleting a link.
            var api = GetAdminApi();
            // The callback sets this flag when it gets a non-null value. The response is then
            // chosen from deleted alone.
            var exists = false;
            // Holds the API's boolean answer, which decides between 204 and 404.
            var deleted = false;
            // The link is identified by agentId and skillId from the route. The callback always
            // returns true. Argument errors become 400 with the "Agent" key, and access errors
            // become 403.
            try { deleted = api.DeleteAgentSkill(User.Identity.Name, transactionId, agentId, skillId, a => { exists = a != null; return true; }); }
            catch (ArgumentException e) { ModelState.AddModelError("Agent", e); return BadRequest(ModelState); }
            catch (UnauthorizedAccessException) { return StatusCode(HttpStatusCode.Forbidden); }
            // Only a true result gives 204. A false result gives 404, whether the agent, the skill
            // or just the link was missing.
            if (deleted) return StatusCode(HttpStatusCode.NoContent);
            else return NotFound();
        }
        /// <summary>
        /// Gets the list of languages related to an agent
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <returns>Data corresponding to the related items</returns>
        [Route("agents/{agentId}/languages")]
        [Description("Gets the list of languages related to an agent"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Api.Models.List<AgentLanguageSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
          
        public IHttpActionResult GetAgentLanguagesList(
            [Description("Unique identifier of the agent")] string agentId
            )
        {
            // Uses the same pattern as the skills list. It takes no transaction id and catches no
            // exceptions.
            var api = GetAdminApi();
            // The list is fetched for the agent named in the route, on behalf of the caller's
            // identity name.
            var list = api.GetAgentLanguagesList(User.Identity.Name, agentId);
            // A null list means 404. A non-null list, even an empty one, is wrapped and returned
            // with 200.
            if (list == null) return NotFound();
            else return Ok(new Api.Models.List<AgentLanguageSummary>(list));
        }
        /// <summary>
        /// Gets details on agent's knowledge about a language
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <returns>Data corresponding to the related item</returns>
        [Route("agents/{agentId}/languages/{languageId}", Name = "AdminControllerGetAgentLanguage")]
        [Description("Gets details on agent's knowledge about a language"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentLanguage), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
          
        public IHttpActionResult GetAgentLanguage(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the language")] string languageId
            )
        {
            // Both ids come from the route. This action's route name is the one that the create
            // action's 201 Location refers to.
            var api = GetAdminApi();
            // The lookup is keyed by the caller's name, the agent id and the language id.
            var item = api.GetAgentLanguage(User.Identity.Name, agentId, languageId);
            // Null gives 404 for a missing agent, language or link alike. Any other result is
            // returned as is.
            if (item == null) return NotFound();
            else return Ok(item);
        }
        /// <summary>
        /// Create or update agent's knowledge about a language
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Data corresponding to the created or replaced link</returns>
        [Route("agents/{agentId}/languages/{languageId}")]
        [Description("Create or update agent's knowledge about a language"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentLanguage), Description = "Link between agent and language updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AgentLanguage), Description = "Link between agent and language created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAgentLanguageCreateOrUpdate(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the language")] string languageId,
            [FromBody, Description("Data specifying the properties to update")] AgentLanguageData data,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // As in the skill action, the API is fetched before the validation checks.
            var api = GetAdminApi();
            // Validation errors return 400 without calling any API method.
            if (!ModelState.IsValid) return BadRequest(ModelState);
            // A null body gives a bare 500 before any API call.
            if (data == null) return InternalServerError();
            
            // Becomes true only when the callback below is invoked with a non-null value.
            var exists = false;
            // Stays null when the API returns nothing, which leads to 404 below.
            AgentLanguage result = null;
            // Mirrors the skill call with languageId in place of skillId, and uses the same
            // callback and exception mapping. Argument errors are also filed under the "Agent"
            // ModelState key.
            try { result = api.CreateOrUpdateAgentLanguage(User.Identity.Name, transactionId, agentId, languageId, data, a => { exists = a != null; return true; }); }
            catch (ArgumentException e) { ModelState.AddModelError("Agent", e); return BadRequest(ModelState); }
            catch (UnauthorizedAccessException) { return StatusCode(HttpStatusCode.Forbidden); }
            // The checks run in order: null gives 404, an existing link gives 200, and otherwise
            // the response is 201. The Location is built from the named get-language route with
            // the agentId and languageId from this request's URL.
            if (result == null) return NotFound();
            else if (exists) return Ok(result);
            else return CreatedAtRoute("AdminControllerGetAgentLanguage", new { agentId, languageId }, result);
        }
        /// <summary>
        /// Create or replace agent's knowledge about a language
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns>Data corresponding to the created or replaced link</returns>
        [Route("agents/{agentId}/languages/{languageId}")]
        [Description("Create or replace agent's knowledge about a language"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(AgentLanguage), Description = "Link between agent and language replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(AgentLanguage), Description = "Link between agent and language created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutAgentLanguageCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the language")] string languageId,
            [FromBody, Description("Data specifying the properties to update")] AgentLanguageData data,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // PUT forwards to the POST action with the same arguments, so both verbs share the
            // same validation, status codes and Location handling.
            return PostAgentLanguageCreateOrUpdate(agentId, languageId, data, transactionId);
        }
        /// <summary>
        /// Remove agent's knowledge about a language
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="languageId">Unique identifier of the language</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("agents/{agentId}/languages/{languageId}")]
        [Description("Remove agent's knowledge about a language"), SwaggerTag("Agents")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between agent and language removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or language not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteAgentLanguageCreateOrReplace(
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Unique identifier of the language")] string languageId,
            [Description("Related transaction"), DefaultValue((string)null)] string transactionId = null
            )
        {
            // No ModelState check is made before deleting a language link.
            var api = GetAdminApi();
            // Set by the callback when it is given a non-null value. The response is chosen from
            // deleted alone.
            var exists = false;
            // Holds the API's boolean answer for the deletion.
            var deleted = false;
            // The link is identified by agentId and languageId from the route. The callback always
            // returns true. Argument errors become 400 under "Agent", and access errors become
            // 403.
            try { deleted = api.DeleteAgentLanguage(User.Identity.Name, transactionId, agentId, languageId, a => { exists = a != null; return true; }); }
            catch (ArgumentException e) { ModelState.AddModelError("Agent", e); return BadRequest(ModelState); }
            catch (UnauthorizedAccessException) { return StatusCode(HttpStatusCode.Forbidden); }
            // True gives 204 with no body. False gives 404, so deleting a link that does not exist
            // is reported as not found.
            if (deleted) return StatusCode(HttpStatusCode.NoContent);
            else return NotFound();
        }
    }
}
