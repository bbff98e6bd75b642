/*
 * Exposes HTTP endpoints that list, read, create, update, replace and delete users, and that list,
 * read, update and create agents. Each endpoint hands its work to the object returned by
 * GetAdminApi and passes the caller's User.Identity.Name as the first argument. Write actions
 * share one sequence: reject invalid model state with 400, answer a null body with 500, fill a
 * missing Id in an Identifier reference from its Uri via ExtractId, call the admin API, and map
 * ArgumentException to 400 and UnauthorizedAccessException to 403. For user writes, a non-null
 * transactionId turns the reply into 202 Accepted. Otherwise a callback flag or a returned boolean
 * chooses between the success code and 404. Every write action runs RemoveModifiedProperties on
 * its bound body in a finally block, so that step follows the API call on each return path.
 */
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Core;
using System;
using System.ComponentModel;
using System.Web.Http;

namespace Belnolia.Api
{
    /// <summary>
    /// Provides methods that are part of the Administration API (Users, Skills, Queues, ...)
    /// </summary>
    public partial class AdminController : ApiController, IApiInterface, Belnolia.Api.Admin.IApiUriBuilder
    {
        /// <summary>
        /// Gets a list of users
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        /// <response code="200">Operation completed successfully</response>
        /// <response code="401">Authentication required</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("users")]
        [Description("Gets a list of users")]
        [Belnolia.Api.Annotations.SwaggerTag("Users")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.UserSummary>), Description = "Operation completed successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetUsersList(
                    [Description("Starting item (allowing pagination)")] [DefaultValue(null)] string fromMarker = null)
        {
            // The admin API is fetched for each request, and the caller is identified to it only
            // by the authenticated principal's name. This action makes no rights check of its own.
            var api = GetAdminApi();
            var result = api.GetUsersList(User.Identity.Name);
            // A null list counts as a server failure and returns 500, not an empty collection. An
            // empty but non-null result still returns 200 with an empty list.
            if (result == null)
                return InternalServerError();
            // The raw result is wrapped in the API's List model before it is returned. That
            // wrapper is the type declared in the SwaggerResponse attribute above, so a change
            // here must be matched there.
            return Ok<Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.UserSummary>>(new Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.UserSummary>(result));
        }
        /// <summary>
        /// Gets detailed information about a user
        /// </summary>
        /// <param name="userId">Unique identifier of the user</param>
        /// <response code="200">Operation completed successfully</response>
        /// <response code="401">Authentication required</response>
        /// <response code="404">User not found</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("users/{userId}", Name = "AdminControllerGetUser")]
        [Description("Gets detailed information about a user")]
        [Belnolia.Api.Annotations.SwaggerTag("Users")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.User), Description = "Operation completed successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "User not found")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetUser(
                    [Description("Unique identifier of the user")] string userId)
        {
            // This action's route is named AdminControllerGetUser. PostUserCreate and
            // PutUserCreateOrReplace build their Location header from that name, so renaming the
            // route changes both of them.
            var api = GetAdminApi();
            var result = api.GetUser(User.Identity.Name, userId);
            // A null result is the only sign of absence this action checks, and it maps to 404.
            // Any non-null user is returned as 200.
            if (result == null)
                return NotFound();
            return Ok<Belnolia.Api.Admin.Models.User>(result);
        }
        /// <summary>
        /// Updates a user
        /// </summary>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="transactionId">Related transaction</param>
        /// <response code="200">User updated successfully</response>
        /// <response code="202">Accepted for further processing</response>
        /// <response code="400">Invalid request</response>
        /// <response code="401">Authentication required</response>
        /// <response code="403">The server refuses to fulfill the request (rights)</response>
        /// <response code="404">User not found</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("users/{userId}")]
        [Description("Updates a user")]
        [Belnolia.Api.Annotations.SwaggerTag("Users")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.User), Description = "User updated successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "User not found")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Accepted, typeof(Belnolia.Api.Admin.Models.User), Description = "Accepted for further processing")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostUserUpdate(
                    [Description("Unique identifier of the user")] string userId,
                    [Description("Data specifying the properties to update")] [FromBody] Belnolia.Api.Admin.Models.UserData data,
                    [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // The try/finally covers the whole body. The cleanup in the finally block therefore
            // runs after the early 400 and 500 returns, after the caught API exceptions, and when
            // any other exception leaves the action.
            try
            {
                // Binding and validation errors are reported first. The separate null check
                // follows because a request with no body can leave data null while model state is
                // still valid.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                // A Profile given only by Uri gets its Id filled in through ExtractId, so the
                // admin API receives both values. A reference that already has an Id, or has no
                // Uri, is passed on unchanged. The whole Identifier is rebuilt and assigned
                // because Profile is a nullable value whose Value is a copy, and assigning a field
                // on that copy would not reach data.
                if(data.Profile.HasValue && data.Profile.Value.Id == null && data.Profile.Value.Uri != null)
                    data.Profile = new Belnolia.Api.Admin.Models.Identifier { Id = ExtractId(data.Profile.Value.Uri), Uri = data.Profile.Value.Uri };
                // exists starts false and is set only inside the callback below. If the admin API
                // never invokes the callback, a request without a transaction ends in 404.
                bool exists = false;
                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.User result = null;
                try
                {
                    // The callback records whether the value it receives is non-null, and it
                    // always returns true. The callback never vetoes the operation; it only feeds
                    // the choice of status code below.
                    result = api.UpdateUser(User.Identity.Name, transactionId, userId, data, (a =>
                    {
                        exists = a != null;
                        return true;
                    }));
                }
                catch (ArgumentException ex)
                {
                    // ArgumentException from the admin API becomes a model error under the key
                    // User. It is returned as 400 with the model state as the body, the same shape
                    // as a binding failure.
                    ModelState.AddModelError("User", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // UnauthorizedAccessException becomes a bare 403. Exceptions of any other type
                    // are not caught here and leave the action once the finally block has run.
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
                // With no transaction, the result is final. For example, if transactionId is null
                // and the callback saw a non-null value, the reply is 200 with the updated user;
                // if it saw null or never ran, the reply is 404. With any transactionId, the user
                // is returned as 202 whatever exists holds.
                if (transactionId == null)
                {
                    if (exists)
                        return Ok<Belnolia.Api.Admin.Models.User>(result);
                    else
                        return NotFound();
                }
                else
                    return Content(System.Net.HttpStatusCode.Accepted, result);
            }
            finally
            {
                // data is null only on the missing-body path, and the guard skips
                // RemoveModifiedProperties there. On every other path it runs on the body the
                // admin API has just received.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Creates a user
        /// </summary>
        /// <param name="data">Data specifying the properties of the user to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <response code="201">User created successfully</response>
        /// <response code="202">Accepted for further processing</response>
        /// <response code="400">Invalid request</response>
        /// <response code="401">Authentication required</response>
        /// <response code="403">The server refuses to fulfill the request (rights)</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("users")]
        [Description("Creates a user")]
        [Belnolia.Api.Annotations.SwaggerTag("Users")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.User), Description = "User created successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Accepted, typeof(Belnolia.Api.Admin.Models.User), Description = "Accepted for further processing")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostUserCreate(
                    [Description("Data specifying the properties of the user to create")] [FromBody] Belnolia.Api.Admin.Models.UserCreationData data,
                    [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // This action follows the same guard order as PostUserUpdate: model state, null body,
            // Profile Id completion, then the API call. All of it sits inside the try/finally that
            // cleans up data.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                // As in the update action, an Id is derived from the Uri only when Id is null and
                // Uri is present. A body with both set, or with Profile absent, reaches CreateUser
                // untouched.
                if (data.Profile.HasValue && data.Profile.Value.Id == null && data.Profile.Value.Uri != null)
                    data.Profile = new Belnolia.Api.Admin.Models.Identifier { Id = ExtractId(data.Profile.Value.Uri), Uri = data.Profile.Value.Uri };
                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.User result = null;
                try
                {
                    // CreateUser takes no existence callback, so this action has no 404 outcome.
                    // Its failures surface only as the two caught exception types or as exceptions
                    // that propagate.
                    result = api.CreateUser(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("User", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
                // With no transaction, the reply is 201. Its Location header is generated from the
                // AdminControllerGetUser route with userId set to result.Id, so the header points
                // at the GetUser action for the new user. With a transaction, the returned user is
                // sent as 202 without a Location header.
                if(transactionId == null)
                    return CreatedAtRoute<Belnolia.Api.Admin.Models.User>("AdminControllerGetUser", new { userId = result.Id }, result);
                else
                    return Content(System.Net.HttpStatusCode.Accepted, result);
            }
            finally
            {
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Create or replaces a user
        /// </summary>
        /// <param name="data">Data specifying the properties of the user to create or replace</param>
        /// <param name="userId">Unique identifier of the user</param>
        /// <param name="transactionId">Related transaction</param>
        /// <response code="200">User replaced successfully</response>
        /// <response code="201">User created successfully</response>
        /// <response code="202">Accepted for further processing</response>
        /// <response code="400">Invalid request</response>
        /// <response code="401">Authentication required</response>
        /// <response code="403">The server refuses to fulfill the request (rights)</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("users/{userId}")]
        [Description("Create or replaces a user")]
        [Belnolia.Api.Annotations.SwaggerTag("Users")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.User), Description = "User replaced successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Accepted, typeof(Belnolia.Api.Admin.Models.User), Description = "Accepted for further processing")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.User), Description = "User created successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutUserCreateOrReplace(
                    [Description("Unique identifier of the user")] string userId,
                    [Description("Data specifying the properties of the user to create or replace")] [FromBody] Belnolia.Api.Admin.Models.UserCreationData data,
                    [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // The try/finally guarantees RemoveModifiedProperties on data, which is non-null,
            // along every exit of this create-or-replace path.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                // exists stays false unless the callback sees a non-null value. Here false means
                // the user was created rather than replaced, so it leads to 201, not 404.
                bool exists = false;
                // The Profile reference is completed from its Uri exactly as in PostUserUpdate and
                // PostUserCreate. A change to that rule should be made in all three places.
                if (data.Profile.HasValue && data.Profile.Value.Id == null && data.Profile.Value.Uri != null)
                    data.Profile = new Belnolia.Api.Admin.Models.Identifier { Id = ExtractId(data.Profile.Value.Uri), Uri = data.Profile.Value.Uri };
                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.User result = null;
                try
                {
                    // userId from the route and the full creation body go to CreateOrReplaceUser
                    // together. The callback's non-null check is what separates replacement from
                    // creation in the reply.
                    result = api.CreateOrReplaceUser(User.Identity.Name, transactionId, userId, data, (a =>
                    {
                        exists = a != null;
                        return true;
                    }));
                }
                catch (ArgumentException ex)
                {
                    // An invalid argument reported by the admin API becomes 400 under the
                    // model-state key User. A separate catch returns a bare 403 for missing
                    // rights.
                    ModelState.AddModelError("User", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
                // With no transaction, a callback that saw a value gives 200 (replaced). Otherwise
                // the reply is 201 with a Location header from AdminControllerGetUser and
                // result.Id. With a transaction, the reply is always 202, so the client cannot
                // tell from the status which branch applied.
                if (transactionId == null)
                {
                    if (exists)
                        return Ok<Belnolia.Api.Admin.Models.User>(result);
                    else
                        return CreatedAtRoute<Belnolia.Api.Admin.Models.User>("AdminControllerGetUser", new { userId = result.Id }, result);
                }
                else
                    return Content(System.Net.HttpStatusCode.Accepted, result);
            }
            finally
            {
                // Cleanup runs only when a body was bound, as in the other user write actions.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Creates a user
        /// </summary>
        /// <param name="data">Data specifying the properties of the user to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <response code="201">User created successfully</response>
        /// <response code="202">Accepted for further processing</response>
        /// <response code="400">Invalid request</response>
        /// <response code="401">Authentication required</response>
        /// <response code="403">The server refuses to fulfill the request (rights)</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("users")]
        [Description("Creates a user")]
        [Belnolia.Api.Annotations.SwaggerTag("Users")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.User), Description = "User created successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Accepted, typeof(Belnolia.Api.Admin.Models.User), Description = "Accepted for further processing")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutUserCreate(
                    [Description("Data specifying the properties of the user to create")] [FromBody] Belnolia.Api.Admin.Models.UserCreationData data,
                    [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // PUT on users is handled exactly like POST. Validation, Profile completion, cleanup
            // and every status code come from PostUserCreate. Web API maps the Put and Post name
            // prefixes to their HTTP verbs, which keeps these two actions on the same route apart.
            return PostUserCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a user
        /// </summary>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <param name="userId">Unique identifier of the user</param>
        /// <response code="204">User deleted successfully</response>
        /// <response code="202">Accepted for further processing</response>
        /// <response code="400">Invalid request</response>
        /// <response code="401">Authentication required</response>
        /// <response code="403">The server refuses to fulfill the request (rights)</response>
        /// <response code="404">User not found</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("users/{userId}")]
        [Description("Deletes a user")]
        [Belnolia.Api.Annotations.SwaggerTag("Users")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.NoContent, null, Description = "User deleted successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Accepted, null, Description = "Accepted for further processing")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "User not found")]
        public IHttpActionResult DeleteUser(
                    [Description("Unique identifier of the user")] string userId,
                    [Description("Specifies if related items are affected.")] [DefaultValue(false)]
                    bool cascade = false,
                    [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // Unlike the other write actions, DeleteUser reports existence through its boolean
            // return value. Its callback returns true without looking at its argument. There is no
            // request body here, so no finally cleanup is needed.
            var api = GetAdminApi();
            bool exists = false;
            try
            {
                // cascade is passed through unchanged as the last argument. Which related items it
                // covers is decided inside the admin API, not here.
                exists = api.DeleteUser(User.Identity.Name, transactionId, userId, (a =>
                {
                    return true;
                }), cascade);
            }
            catch (ArgumentException ex)
            {
                // A rejected argument becomes 400 under the key User, and missing rights become
                // 403, the same mapping as in the create and update actions.
                ModelState.AddModelError("User", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(System.Net.HttpStatusCode.Forbidden);
            }
            // With no transaction, true gives 204 with no body and false gives 404. With a
            // transaction, the reply is a bare 202 regardless of the returned value.
            if (transactionId == null)
            {
                if (exists)
                    return StatusCode(System.Net.HttpStatusCode.NoContent);
                else
                    return NotFound();
            }
            else
                return StatusCode(System.Net.HttpStatusCode.Accepted);
        }
        /// <summary>
        /// Gets a list of agents
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        /// <response code="200">Operation completed successfully</response>
        /// <response code="401">Authentication required</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("agents")]
        [Description("Gets a list of agents")]
        [Belnolia.Api.Annotations.SwaggerTag("Agents")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.AgentSummary>), Description = "Operation completed successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetAgentsList(
                    [Description("Starting item (allowing pagination)")] [DefaultValue(null)] string fromMarker = null)
        {
            // For a null agent list this action returns 404, whereas GetUsersList returns 500 for
            // a null user list. Callers of both endpoints see different codes for the same
            // condition.
            var api = GetAdminApi();
            var result = api.GetAgentsList(User.Identity.Name);
            if (result == null)
                return NotFound();
            // The agents are wrapped in the same List model as users, with AgentSummary as the
            // element type.
            return Ok<Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.AgentSummary>>(new Belnolia.Api.Models.List<Belnolia.Api.Admin.Models.AgentSummary>(result));
        }
        /// <summary>
        /// Gets detailed information about an agent
        /// </summary>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <response code="200">Operation completed successfully</response>
        /// <response code="401">Authentication required</response>
        /// <response code="404">Agent not found</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("agents/{agentId}", Name = "AdminControllerGetAgent")]
        [Description("Gets detailed information about an agent")]
        [Belnolia.Api.Annotations.SwaggerTag("Agents")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Agent), Description = "Operation completed successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Agent not found")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetAgent(
                    [Description("Unique identifier of the agent")] string agentId)
        {
            // This action's route is named AdminControllerGetAgent. PostAgentCreate uses that name
            // to build the Location header of a new agent.
            var api = GetAdminApi();
            var result = api.GetAgent(User.Identity.Name, agentId);
            // As with users, a null result is the only absence signal and maps to 404.
            if (result == null)
                return NotFound();
            return Ok<Belnolia.Api.Admin.Models.Agent>(result);
        }
        /// <summary>
        /// Updates an agent
        /// </summary>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="transactionId">Related transaction</param>
        /// <response code="200">Agent updated successfully</response>
        /// <response code="400">Invalid request</response>
        /// <response code="401">Authentication required</response>
        /// <response code="403">The server refuses to fulfill the request (rights)</response>
        /// <response code="404">Agent not found</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("agents/{agentId}")]
        [Description("Updates an agent")]
        [Belnolia.Api.Annotations.SwaggerTag("Agents")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Agent), Description = "Agent updated successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.NotFound, null, Description = "Agent not found")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAgentUpdate(
                    [Description("Unique identifier of the agent")] string agentId,
                    [Description("Data specifying the properties to update")] [FromBody] Belnolia.Api.Admin.Models.AgentData data,
                    [Description("Related transaction")]  [DefaultValue(null)] string transactionId = null)
        {
            // The try/finally makes RemoveModifiedProperties run on the bound AgentData after
            // every exit, including the early validation returns.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                // exists is set only by the callback below. If the callback never runs, the reply
                // is 404.
                bool exists = false;
                // data.User is the agent's reference to a user, a nullable Identifier, and is
                // distinct from the controller's User principal used in User.Identity.Name. A
                // reference given only by Uri has its Id derived through ExtractId and the whole
                // value reassigned.
                if (data.User.HasValue && data.User.Value.Id == null && data.User.Value.Uri != null)
                    data.User = new Belnolia.Api.Admin.Models.Identifier { Id = ExtractId(data.User.Value.Uri), Uri = data.User.Value.Uri };
                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.Agent result = null;
                try
                {
                    // The callback turns a non-null argument into exists = true and always lets
                    // the operation continue by returning true.
                    result = api.UpdateAgent(User.Identity.Name, transactionId, agentId, data, (a =>
                    {
                        exists = a != null;
                        return true;
                    }));
                }
                catch (ArgumentException ex)
                {
                    // Argument errors are filed under the model-state key Agent, not User. This
                    // lets clients tell which entity a 400 refers to.
                    ModelState.AddModelError("Agent", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
                // transactionId is forwarded to UpdateAgent, but the reply here depends only on
                // exists: 200 with the agent or 404. This action never returns 202.
                if (exists)
                    return Ok<Belnolia.Api.Admin.Models.Agent>(result);
                else
                    return NotFound();
            }
            finally
            {
                // Cleanup of the bound body mirrors the user update action.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }
        /// <summary>
        /// Creates an agent. An agent can only be created related to its user.
        /// </summary>
        /// <param name="data">Data specifying the properties of the agent to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <response code="201">Agent created successfully</response>
        /// <response code="400">Invalid request</response>
        /// <response code="401">Authentication required</response>
        /// <response code="403">The server refuses to fulfill the request (rights)</response>
        /// <response code="500">An unexpected error condition occured</response>
        [Route("agents")]
        [Description("Creates an agent. An agent can only be created related to its user.")]
        [Belnolia.Api.Annotations.SwaggerTag("Agents")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Agent), Description = "Agent created successfully")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Belnolia.Api.Annotations.SwaggerResponse(System.Net.HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostAgentCreate(
                    [Description("Data specifying the properties of the agent to create")] [FromBody] Belnolia.Api.Admin.Models.AgentCreationData data,
                    [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            try
            {

                // Validation comes first and the null-body check second, for the same reason as in
                // the user actions: a missing body can bind as null with valid model state.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);
                if (data == null)
                    return InternalServerError();
                var api = GetAdminApi();
                // AgentCreationData exposes User without HasValue, so it is a non-nullable
                // Identifier and is always present once data exists. An Id is filled from the Uri
                // only when Id is null and Uri is set; otherwise the reference is passed on
                // unchanged.
                if (data.User.Id == null && data.User.Uri != null)
                    data.User = new Belnolia.Api.Admin.Models.Identifier { Id = ExtractId(data.User.Uri), Uri = data.User.Uri };
                Belnolia.Api.Admin.Models.Agent result = null;
                try
                {
                    // transactionId is forwarded to CreateAgent. Even so, every successful outcome
                    // below is 201, with no 202 branch.
                    result = api.CreateAgent(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex)
                {
                    // An invalid argument reported by CreateAgent becomes 400 under the key Agent.
                    ModelState.AddModelError("Agent", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }
                // The Location header is built from the AdminControllerGetAgent route with agentId
                // set to result.Id, so it points at the GetAgent action for the new agent.
                return CreatedAtRoute<Belnolia.Api.Admin.Models.Agent>("AdminControllerGetAgent", new { agentId = result.Id }, result);
            }
            finally
            {
                // data is non-null on every path that reaches the admin API. The guard only skips
                // cleanup when the body was missing.
                if (data != null)
                    Belnolia.Api.Admin.ApiHelper.RemoveModifiedProperties(data);
            }
        }
    }
}
