/*
 * Exposes Web API actions of the admin controller that delete teams, manage the links between a
 * team and its agents or queues, and read skills. Every action gets an IAdminApi from GetAdminApi
 * and passes the caller's User.Identity.Name with the route ids. It maps the results onto HTTP the
 * same way each time: a null item or a false result becomes 404, an ArgumentException becomes 400
 * with the message in model state, and an UnauthorizedAccessException becomes 403. The
 * create-or-update actions learn whether the link already existed from a callback that sets a
 * local flag, and that flag picks 200 or 201.
 */
using System;
using System.ComponentModel;
using System.Dynamic;
using System.Net;
using System.Web;
using System.Web.Http;

using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Core;
using Belnolia.Api.Extensions;
using Belnolia.Api.Models;
using Api.Extensions;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, Belnolia.Api.Admin.IApiUriBuilder
    {
        #region DeleteTeam

        /// <summary>
        /// Deletes the team through the admin API and turns the boolean result into 204 or 404. The
        /// cascade flag and transactionId are passed through unchanged, so their meaning lives
        /// entirely in IAdminApi.DeleteTeam. Exceptions other than the two caught types leave the
        /// action unhandled.
        /// </summary>
        [Route("teams/{teamId}")]
        [Description("Deletes a team")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Team deleted successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel),
            Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null,
            Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null,
            Description = "The server refuses to fulfill the request (rights)")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
        public IHttpActionResult DeleteTeam([Description("Unique identifier of the team")] string teamId,
            [Description("Specifies if related items are affected.")] [DefaultValue(false)] bool cascade = false,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // A fresh API handle is requested per action. No state is shared between actions
            // through this controller code.
            IAdminApi teamApi = GetAdminApi();
            var deleted = false;
            try
            {
                // The callback returns true unconditionally and reads nothing from its argument,
                // so this action adds no condition of its own to the delete.
                deleted = teamApi.DeleteTeam(User.Identity.Name, transactionId, teamId, a => true, cascade);
            }
            catch (ArgumentException ex)
            {
                // The error is stored under the key "Team". The same key is used by the agent and
                // queue actions in this file as well.
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // The access failure becomes a bare 403 with no body. The exception message is not
                // sent to the client.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The cast to IHttpActionResult is needed because the two branches of the conditional
            // have different concrete result types. For example, a false result for teams/T1 gives
            // 404, and true gives 204 with an empty body.
            return deleted ? (IHttpActionResult) StatusCode(HttpStatusCode.NoContent) : NotFound();
        }

        #endregion

        #region GetTeamAgentsList

        /// <summary>
        /// Lists the agents linked to a team. The admin API returning null means the team was not
        /// found, and that becomes 404.
        /// </summary>
        [Route("teams/{teamId}/agents")]
        [Description("Gets the list of agents related to a team")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(List<TeamAgentSummary>), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
        public IHttpActionResult GetTeamAgentsList([Description("Unique identifier of the team")] string teamId)
        {
            IAdminApi teamApi = GetAdminApi();
            var list = teamApi.GetTeamAgentsList(User.Identity.Name, teamId);
            // The returned sequence is copied into a new List so the response carries a concrete
            // list. A non-null but empty sequence gives 200 with an empty JSON array, not 404.
            return list == null ? (IHttpActionResult) NotFound() : Ok(new List<TeamAgentSummary>(list));
        }

        #endregion

        #region GetTeamAgent

        /// <summary>
        /// The route Name here is the target of CreatedAtRoute in PostTeamAgentCreateOrUpdate.
        /// Renaming it breaks the Location header built for newly created agent links.
        /// </summary>
        [Route("teams/{teamId}/agents/{agentId}", Name = "AdminControllerGetTeamAgent")]
        [Description("Gets details on agent's knowledge about a team")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(TeamAgent), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
        public IHttpActionResult GetTeamAgent([Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the agent")] string agentId)
        {
            IAdminApi teamApi = GetAdminApi();
            var teamAgent = teamApi.GetTeamAgent(User.Identity.Name, teamId, agentId);
            // A null from the API covers both a missing agent and a missing team, so the client
            // cannot tell which one was absent.
            return teamAgent == null ? (IHttpActionResult) NotFound() : Ok(teamAgent);
        }

        #endregion

        #region PostTeamAgentCreateOrUpdate

        /// <summary>
        /// Creates or updates the link between a team and an agent. The callback passed to the API
        /// records whether an existing link was seen, and that decides between 200 and 201. PUT on
        /// the same route forwards here, so both verbs behave identically.
        /// </summary>
        [Route("teams/{teamId}/agents/{agentId}")]
        [Description("Create or update agent's knowledge about a team")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(TeamAgent), Description = "Link between team and agent updated successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(TeamAgent), Description = "Link between team and agent created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel),
            Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null,
            Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null,
            Description = "The server refuses to fulfill the request (rights)")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
        public IHttpActionResult PostTeamAgentCreateOrUpdate(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the agent")] string agentId,
            [FromBody] [Description("Data specifying the properties to update")] TeamAgentData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // Model binding errors are checked first, so an invalid body returns 400 before the
            // admin API is contacted.
            if (!ModelState.IsValid) return BadRequest(ModelState);

            // A body that bound to null ends here with a 500 response and no content, before any
            // API call. This check must stay after the model state check, because a body that
            // fails validation returns 400 earlier.
            if (data == null) return InternalServerError();

            IAdminApi teamApi = GetAdminApi();

            var exists = false;
            TeamAgent item = null;
            try
            {
                // The lambda captures the local exists variable. Whatever value the API hands to
                // the callback is remembered after the call returns, and the callback always
                // returns true.
                item = teamApi.CreateOrUpdateTeamAgent(User.Identity.Name, transactionId, teamId, agentId, data, a =>
                {
                    // A non-null argument marks the link as pre-existing. If the API never invokes
                    // the callback, exists stays false and a successful result is reported as
                    // created (201).
                    exists = a != null;

                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null item means the team or agent was not found. This check comes before the
            // exists test, so a missing target is reported as 404 even if the callback saw an
            // existing link.
            if (item == null) return NotFound();

            // Trace: a PUT or POST to teams/T1/agents/A1 whose callback saw a non-null value ends
            // here with 200 and the updated item.
            if (exists) return Ok(item);

            // When no existing link was seen, 201 is returned. Its Location header is built from
            // the AdminControllerGetTeamAgent route using the same teamId and agentId, for example
            // teams/T1/agents/A1.
            return CreatedAtRoute("AdminControllerGetTeamAgent", new { teamId = teamId, agentId = agentId }, item);
        }

        #endregion

        #region PutTeamAgentCreateOrReplace

        /// <summary>
        /// The PUT verb shares the POST implementation, including its validation, the 200/201
        /// choice and its error mapping. Any change to the POST logic therefore also changes PUT.
        /// </summary>
        [Route("teams/{teamId}/agents/{agentId}")]
        [Description("Create or replace agent's knowledge about a team")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(TeamAgent), Description = "Link between team and agent replaced successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(TeamAgent), Description = "Link between team and agent created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel),
            Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null,
            Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null,
            Description = "The server refuses to fulfill the request (rights)")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
        public IHttpActionResult PutTeamAgentCreateOrReplace(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the agent")] string agentId,
            [FromBody] [Description("Data specifying the properties to update")] TeamAgentData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // The call forwards the already bound arguments. ModelState is the same object for
            // both, so binding errors from this request are still seen by the forwarded method's
            // IsValid check.
            return PostTeamAgentCreateOrUpdate(teamId, agentId, data, transactionId);
        }

        #endregion

        #region DeleteTeamAgentCreateOrReplace

        /// <summary>
        /// Removes the link between a team and an agent. The boolean from the API alone decides
        /// between 204 and 404. The flag set in the callback does not affect the response.
        /// </summary>
        [Route("teams/{teamId}/agents/{agentId}")]
        [Description("Remove agent's knowledge about a team")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between team and agent removed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel),
            Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null,
            Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null,
            Description = "The server refuses to fulfill the request (rights)")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
        public IHttpActionResult DeleteTeamAgentCreateOrReplace(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            IAdminApi teamApi = GetAdminApi();

            var exists = false;
            var result = false;
            try
            {
                // The callback records whether it saw a non-null value and always returns true.
                // The response depends only on the returned result.
                result = teamApi.DeleteTeamAgent(User.Identity.Name, transactionId, teamId, agentId, a =>
                {
                    exists = a != null;

                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A true result gives 204 with no body. A false result falls through to 404, which
            // covers both a missing link and a missing team or agent.
            if (result) return StatusCode(HttpStatusCode.NoContent);

            return NotFound();
        }

        #endregion

        #region GetTeamQueuesList

        /// <summary>
        /// Lists the queues linked to a team, with the same null-means-404 rule as the agent list.
        /// </summary>
        [Route("teams/{teamId}/queues")]
        [Description("Gets the list of queues related to a team")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(List<TeamQueueSummary>), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
        public IHttpActionResult GetTeamQueuesList([Description("Unique identifier of the team")] string teamId)
        {
            IAdminApi teamApi = GetAdminApi();
            var list = teamApi.GetTeamQueuesList(User.Identity.Name, teamId);
            // The sequence is copied into a concrete List before serialization. An empty result is
            // still a 200 response.
            return list == null ? (IHttpActionResult) NotFound() : Ok(new List<TeamQueueSummary>(list));
        }

        #endregion

        #region GetTeamQueue

        /// <summary>
        /// The route Name is used by PutTeamQueueCreateOrReplace to build the Location header of a
        /// newly created team-queue link, so it must keep this value.
        /// </summary>
        [Route("teams/{teamId}/queues/{queueId}", Name = "AdminControllerGetTeamQueue")]
        [Description("Gets details on a team-queue crosspoint")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof (TeamQueue), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue or team not found")]
        public IHttpActionResult GetTeamQueue([Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the queue")] string queueId)
        {
            IAdminApi teamApi = GetAdminApi();
            var teamQueue = teamApi.GetTeamQueue(User.Identity.Name, teamId, queueId);
            // The API returns null when either the queue or the team is missing, and both cases
            // become 404.
            return teamQueue == null ? (IHttpActionResult)NotFound() : Ok(teamQueue);
        }
        #endregion

        #region PostTeamQueueUpdate

        /// <summary>
        /// POST only updates a team-queue link and never creates one. Its callback records nothing,
        /// so this action returns only 200, 400, 403, 404 or 500.
        /// </summary>
        [Route("teams/{teamId}/queues/{queueId}")]
        [Description("Update a team-queue crosspoint")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(TeamQueue), Description = "Link between team and queue updated successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(TeamQueue), Description = "Link between team and queue created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel),
            Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null,
            Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null,
            Description = "The server refuses to fulfill the request (rights)")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue or team not found")]
        public IHttpActionResult PostTeamQueueUpdate(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the queue")] string queueId,
            [FromBody] [Description("Data specifying the properties to update")] TeamQueueData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            if (!ModelState.IsValid) return BadRequest(ModelState);

            // A body that bound to null yields 500 here. The check comes after model validation
            // and before the admin API is called.
            if (data == null) return InternalServerError();

            IAdminApi teamApi = GetAdminApi();

            TeamQueue item = null;
            try
            {
                // The callback returns true regardless of its argument. UpdateTeamQueue receives
                // the partial TeamQueueData type, while the PUT action sends TeamQueueCreationData
                // to a different API method.
                item = teamApi.UpdateTeamQueue(User.Identity.Name, transactionId, teamId, queueId, data, a => true);
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null item, such as when no link exists for this team and queue, becomes 404.
            if (item == null) return NotFound();

            return Ok(item);
        }

        #endregion

        #region PutTeamQueueCreateOrReplace

        /// <summary>
        /// PUT creates or replaces a team-queue link using TeamQueueCreationData. Unlike the agent
        /// routes, it has its own implementation and calls CreateOrReplaceTeamQueue rather than the
        /// POST update path.
        /// </summary>
        [Route("teams/{teamId}/queues/{queueId}")]
        [Description("Create or replace a team-queue crosspoint")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(TeamQueue), Description = "Link between team and queue replaced successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.Created, typeof(TeamQueue), Description = "Link between team and queue created successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel),
            Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null,
            Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null,
            Description = "The server refuses to fulfill the request (rights)")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue or team not found")]
        public IHttpActionResult PutTeamQueueCreateOrReplace(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the queue")] string queueId,
            [FromBody] [Description("Data specifying the properties to update")] TeamQueueCreationData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // Validation failures in the creation data return 400 before any other work is done.
            if (!ModelState.IsValid) return BadRequest(ModelState);

            if (data == null) return InternalServerError();

            IAdminApi teamApi = GetAdminApi();

            var exists = false;
            TeamQueue item = null;
            try
            {
                // The captured exists flag is set from the callback's argument. It stays false if
                // the callback is not invoked, and in that case a successful call answers 201.
                item = teamApi.CreateOrReplaceTeamQueue(User.Identity.Name, transactionId, teamId, queueId, data,
                    a =>
                    {
                        exists = a != null;

                        return true;
                    });
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The not-found test comes before the existence test, so a null item is always 404
            // whatever the callback recorded.
            if (item == null) return NotFound();

            if (exists) return Ok(item);

            // Trace: a PUT to teams/T1/queues/Q1 whose callback saw null returns 201, with
            // Location built from AdminControllerGetTeamQueue with teamId T1 and queueId Q1. If
            // the callback saw a value, the previous line returns 200 instead.
            return CreatedAtRoute("AdminControllerGetTeamQueue", new { teamId = teamId, queueId = queueId }, item);
        }

        #endregion

        #region DeleteTeamQueueCreateOrReplace

        /// <summary>
        /// Removes a team-queue link. As with the agent delete, only the API's boolean result
        /// shapes the response.
        /// </summary>
        [Route("teams/{teamId}/queues/{queueId}")]
        [Description("Remove a team-queue crosspoint")]
        [Annotations.SwaggerTag("Teams")]
        [Annotations.SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between team and queue removed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel),
            Description = "Invalid request")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null,
            Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.Forbidden, null,
            Description = "The server refuses to fulfill the request (rights)")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue or team not found")]
        public IHttpActionResult DeleteTeamQueueCreateOrReplace(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the queue")] string queueId,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            IAdminApi teamApi = GetAdminApi();

            var exists = false;
            var result = false;
            try
            {
                // The callback sets exists and always returns true. The HTTP status is taken from
                // the returned result alone.
                result = teamApi.DeleteTeamQueue(User.Identity.Name, transactionId, teamId, queueId, a =>
                {
                    exists = a != null;

                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // true leads to 204, and false leads to 404 on the next line.
            if (result) return StatusCode(HttpStatusCode.NoContent);

            return NotFound();
        }
        #endregion

        #region GetSkillsList

        /// <summary>
        /// Lists all skills visible to the caller. The fromMarker parameter is bound from the query
        /// string but is not passed to the admin API.
        /// </summary>
        [Route("skills")]
        [Description("Gets a list of skills")]
        [Annotations.SwaggerTag("Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(List<SkillSummary>), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetSkillsList(
            [Description("Starting item (allowing pagination)")] [DefaultValue(null)] string fromMarker = null)
        {
            IAdminApi skillApi = GetAdminApi();

            // Only the caller's name is sent. No paging or filtering value reaches GetSkillsList
            // from this action.
            var list = skillApi.GetSkillsList(User.Identity.Name);
            // A null list becomes 404. Any non-null sequence, including an empty one, is copied
            // into a List and returned with 200.
            return list == null ? (IHttpActionResult) NotFound() : Ok(new List<SkillSummary>(list));
        }

        #endregion

        #region GetSkill

        /// <summary>
        /// The route Name AdminControllerGetSkill lets other actions refer to this route by name
        /// when building links to a single skill.
        /// </summary>
        [Route("skills/{skillId}", Name = "AdminControllerGetSkill")]
        [Description("Gets detailed information about a skill")]
        [Annotations.SwaggerTag("Skills")]
        [Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Skill), Description = "Operation completed successfully")]
        [Annotations.SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception),
            Description = "An unexpected error condition occured")]
        [Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Skill not found")]
        public IHttpActionResult GetSkill([Description("Unique identifier of the skill")] string skillId)
        {
            IAdminApi skillApi = GetAdminApi();
            var skill = skillApi.GetSkill(User.Identity.Name, skillId);
            // The result is passed through unchanged when found. The cast lets the conditional
            // combine the 404 result with the typed Ok result.
            return skill == null ? (IHttpActionResult) NotFound() : Ok(skill);
        }

        #endregion
    }
}
