/*
 * Exposes the admin HTTP endpoints for pauses, queues and queue-team links as part of a partial
 * Web API controller. Most actions get an IAdminApi from GetAdminApi and pass it the authenticated
 * user name, route values and an optional transaction id. They then turn the outcome into an HTTP
 * status: null or false becomes 404, ArgumentException becomes 400 with the exception recorded in
 * ModelState, and UnauthorizedAccessException becomes 403. The update and create-or-replace
 * actions pass the API a callback that sets a local flag, which tells them whether the target
 * already existed. The queue write actions clear modified-property tracking on the request body in
 * a finally block, so it runs on every exit path.
 */
using Belnolia.Client;
using Belnolia.Client.Accounting;
using Belnolia.Client.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

namespace Belnolia.Api
{
    using Belnolia.Api.Annotations;
    using Belnolia.Api.Admin;
    using Belnolia.Api.Admin.Models;
    using Belnolia.Api.Core;
    using Belnolia.Api.Models;
    using Belnolia.Api.Routing;
    using System.Web.Http;

    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        #region Pauses

        /// <summary>
        /// Creates a pause
        /// </summary>
        /// <param name="data">Data specifying the properties of the pause to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("pauses")]
        [Description("Creates a pause")]
        [SwaggerTag("Pauses")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Pause created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutPauseCreate([FromBody][Description("Data specifying the properties of the pause to create")] PauseCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // The PUT form on the pauses collection hands its arguments unchanged to
            // PostPauseCreate, so both verbs share one creation path, with the same validation and
            // responses.
            return PostPauseCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a pause
        /// </summary>
        /// <param name="pauseId">Unique identifier of the pause</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("pauses/{pauseId}")]
        [Description("Deletes a pause")]
        [SwaggerTag("Pauses")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Pause deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Pause not found")]
        public IHttpActionResult DeletePause([Description("Unique identifier of the pause")] string pauseId, [Description("Specifies if related items are affected.")][DefaultValue(false)] bool cascade = false, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // Only the two exception types caught below are mapped to status codes here; any other
            // exception from the API leaves this action unhandled.
            IAdminApi api = GetAdminApi();

            bool exists = false;

            try
            {
                // The callback returns true for every value it is given and inspects nothing. The
                // boolean result alone decides the outcome: true gives 204 and false gives 404.
                // The cascade flag is passed through untouched and defaults to false when the
                // query omits it.
                exists = api.DeletePause(User.Identity.Name, transactionId, pauseId, x => { return true; }, cascade);
            }
            catch (ArgumentException ex)
            {
                // The exception is stored under the key "Pause", so BadRequest(ModelState)
                // includes it in the 400 response body.
                ModelState.AddModelError("Pause", ex);

                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // Rights failures return a bare 403 with no body, which keeps them apart from
                // validation failures that carry ModelState.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A false result from DeletePause means nothing was removed, and it is reported as 404
            // rather than as an error.
            if (exists)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return NotFound();
            }
        }
        #endregion

        #region Queues

        /// <summary>
        /// Gets a list of queues
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        /// <returns></returns>
        [Route("queues")]
        [Description("Gets a list of queues")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<QueueSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetQueuesList([Description("Starting item (allowing pagination)")][DefaultValue(null)] string fromMarker = null)
        {
            IAdminApi api = GetAdminApi();

            // The call takes only the user name; no marker is sent to the API.
            IEnumerable<QueueSummary> result = api.GetQueuesList(User.Identity.Name);

            // Only a null result gives 404. An empty sequence still returns 200 with an empty JSON
            // array.
            if (result == null) return NotFound();

            // Copying into a List enumerates the sequence here, before the response is serialized,
            // and makes the body match the documented List<QueueSummary> type.
            return Ok(new List<QueueSummary>(result));
        }

        /// <summary>
        /// Gets detailed information about a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <returns></returns>
        [Route("queues/{queueId}", Name = "AdminControllerGetQueue")]
        [Description("Gets detailed information about a queue")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Queue), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetQueue([Description("Unique identifier of the queue")] string queueId)
        {
            IAdminApi api = GetAdminApi();
            // Lookup failures are signalled by a null return rather than an exception, so only
            // that case is mapped to 404.
            Queue result = api.GetQueue(User.Identity.Name, queueId);

            if (result == null) return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// Updates a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("queues/{queueId}")]
        [Description("Updates a queue")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Queue), Description = "Queue updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostQueueUpdate([Description("Unique identifier of the queue")] string queueId, [FromBody][Description("Data specifying the properties to update")] QueueData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // The try/finally wraps the whole action, so RemoveModifiedProperties also runs after
            // the early BadRequest and InternalServerError returns, not just after the API call.
            try
            {
                // Validation errors from model binding are returned as 400 before the API is
                // touched, so an invalid body never reaches UpdateQueue.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // A missing body is checked only after ModelState. Because a null body may pass
                // validation, it is answered separately, with an empty 500.
                if (data == null)
                {
                    return InternalServerError();
                }

                IAdminApi api = GetAdminApi();

                // exists is written only inside the callback. If the API never invokes the
                // callback, the flag stays false and the action answers 404 even when a result was
                // returned.
                bool exists = false;
                Queue result = null;
                try
                {
                    // The callback records whether the value it receives is non-null and always
                    // returns true. For example, if the API passes an existing queue, exists
                    // becomes true and the action answers 200 with the updated queue. If it passes
                    // null, exists stays false and the action answers 404.
                    result = api.UpdateQueue(User.Identity.Name, transactionId, queueId, data, x =>
                    {
                        exists = x != null;
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    // Argument errors are keyed "Queue" in ModelState and returned as 400
                    // alongside any errors already collected during binding.
                    ModelState.AddModelError("Queue", ex);

                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The existence flag, not the returned Queue, decides between 200 and 404, so a
                // null result with exists true is still sent as 200.
                if (exists)
                {
                    return Ok(result);
                }
                else
                {
                    return NotFound();
                }
            }
            finally
            {
                // The null guard is needed because the finally block also runs after the earlier
                // return for a missing body.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a queue
        /// </summary>
        /// <param name="data">Data specifying the properties of the queue to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("queues")]
        [Description("Creates a queue")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Queue), Description = "Queue created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostQueueCreate([FromBody][Description("Data specifying the properties of the queue to create")] QueueCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            try
            {
                // The same order applies as in the update action: ModelState first, then the null
                // body, then the API call.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if (data == null)
                {
                    return InternalServerError();
                }

                IAdminApi api = GetAdminApi();

                Queue result = null;
                try
                {
                    // CreateQueue receives no callback and no identifier, so the new queue's id
                    // comes only from the returned Queue.
                    result = api.CreateQueue(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex)
                {
                    // The key "Queue" groups creation argument errors with the binding errors
                    // already in ModelState.
                    ModelState.AddModelError("Queue", ex);

                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // CreatedAtRoute looks up the route named AdminControllerGetQueue, fills {queueId}
                // with result.Id and returns 201 with a Location header and the queue as body. For
                // an id of q7, the Location points at the queues/q7 route of GetQueue.
                return CreatedAtRoute("AdminControllerGetQueue", new { queueId = result.Id }, result);
            }
            finally
            {
                // This runs after the 201 result has been built, and also after every early
                // return. The null check covers the path where the body was missing.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Create or replaces a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="data">Data specifying the properties of the queue to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("queues/{queueId}")]
        [Description("Create or replaces a queue")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Queue), Description = "Queue replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Queue), Description = "Queue created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutQueueCreateOrReplace([Description("Unique identifier of the queue")] string queueId, [FromBody][Description("Data specifying the properties of the queue to create or replace")] QueueCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            try
            {
                // Validation runs before the null-body check and before any API access, matching
                // the other queue write actions.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                if (data == null)
                {
                    return InternalServerError();
                }

                // This flag separates the two success outcomes, replace and create. It starts
                // false, so creation is assumed unless the callback reports an existing queue.
                bool exists = false;

                IAdminApi api = GetAdminApi();

                Queue result = null;
                try
                {
                    // The callback is given the queue found for queueId, or null. A non-null value
                    // sets exists, and returning true lets the API go ahead in both cases.
                    result = api.CreateOrReplaceQueue(User.Identity.Name, transactionId, queueId, data, x =>
                    {
                        exists = x != null;
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    // ArgumentException from create-or-replace is reported under "Queue" as a 400,
                    // the same as the other queue writes.
                    ModelState.AddModelError("Queue", ex);

                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // An existing queue gives 200 with the replaced queue. Otherwise the queue is
                // treated as new and gets 201.
                if (exists)
                {
                    return Ok(result);
                }
                else
                {
                    // The Location uses result.Id rather than the route's queueId, so it reflects
                    // the identifier in the returned queue.
                    return CreatedAtRoute("AdminControllerGetQueue", new { queueId = result.Id }, result);
                }
            }
            finally
            {
                // Modified-property tracking on the body is cleared on every path, as in the
                // update and create actions.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a queue
        /// </summary>
        /// <param name="data">Data specifying the properties of the queue to create</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("queues")]
        [Description("Creates a queue")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Queue), Description = "Queue created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutQueueCreate([FromBody][Description("Data specifying the properties of the queue to create")] QueueCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // The PUT form on the queues collection defers to PostQueueCreate, so it shares that
            // method's validation, its 201 Location logic and its cleanup of modified-property
            // tracking.
            return PostQueueCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("queues/{queueId}")]
        [Description("Deletes a queue")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Queue deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue not found")]
        public IHttpActionResult DeleteQueue([Description("Unique identifier of the queue")] string queueId, [Description("Specifies if related items are affected.")][DefaultValue(false)] bool cascade = false, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // Deletion follows the same pattern as DeletePause, with its errors keyed "Queue"
            // instead of "Pause".
            IAdminApi api = GetAdminApi();

            bool exists = false;

            try
            {
                // The always-true callback adds no filtering. The boolean result means deleted or
                // not found, and cascade is passed as given, false unless the query sets it.
                exists = api.DeleteQueue(User.Identity.Name, transactionId, queueId, x => { return true; }, cascade);
            }
            catch (ArgumentException ex)
            {
                // The argument error goes into ModelState under "Queue" so the 400 body carries
                // it.
                ModelState.AddModelError("Queue", ex);

                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // A rights failure on deletion returns a bare 403.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A true result gives 204 with no body. A false result means no queue matched queueId
            // and gives 404.
            if (exists)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return NotFound();
            }
        }

        #endregion

        #region Queue - Teams

        /// <summary>
        /// Gets the list of teams related to a queue
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <returns></returns>
        [Route("queues/{queueId}/teams")]
        [Description("Gets the list of teams related to a queue")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(List<QueueTeamSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetQueueTeamsList([Description("Unique identifier of the queue")] string queueId)
        {
            // This read action has no exception handling; only a null result is mapped, to 404.
            IAdminApi api = GetAdminApi();
            // A null from the API is how an unknown queue is reported, as opposed to a known queue
            // with no teams, which is an empty sequence.
            IEnumerable<QueueTeamSummary> result = api.GetQueueTeamsList(User.Identity.Name, queueId);

            if (result == null) return NotFound();

            // The sequence is materialized into a List so the 200 body is a concrete array.
            return Ok(new List<QueueTeamSummary>(result));
        }

        /// <summary>
        /// Gets details on a queue-team crosspoint
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <returns></returns>
        [Route("queues/{queueId}/teams/{teamId}", Name = "AdminControllerGetQueueTeam")]
        [Description("Gets details on a queue-team crosspoint")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(QueueTeam), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team or queue not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetQueueTeam([Description("Unique identifier of the queue")] string queueId, [Description("Unique identifier of the team")] string teamId)
        {
            IAdminApi api = GetAdminApi();
            // A single null return covers both an unknown queue and an unknown team, which is why
            // the 404 here describes either one.
            QueueTeam result = api.GetQueueTeam(User.Identity.Name, queueId, teamId);

            if (result == null) return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// Update a queue-team crosspoint
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("queues/{queueId}/teams/{teamId}")]
        [Description("Update a queue-team crosspoint")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(QueueTeam), Description = "Link between queue and team updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(QueueTeam), Description = "Link between queue and team created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team or queue not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostQueueTeamUpdate([Description("Unique identifier of the queue")] string queueId, [Description("Unique identifier of the team")] string teamId, [FromBody][Description("Data specifying the properties to update")] QueueTeamData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // The API object is obtained before validation here, unlike the queue actions, and
            // this action has no finally block, so RemoveModifiedProperties is not called on the
            // body.
            IAdminApi api = GetAdminApi();

            // An invalid body is rejected with 400 before the update is attempted.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // A missing body returns an empty 500 without calling the API.
            if (data == null)
                return InternalServerError();

            QueueTeam result = null;
            try
            {
                // The callback always returns true and records nothing. Unlike the queue update,
                // found or not found is decided only by whether the result is null.
                result = api.UpdateQueueTeam(User.Identity.Name, transactionId, queueId, teamId, data, x => { return true; });
            }
            catch (ArgumentException ex)
            {
                // Queue-team argument errors are keyed "Queue" in ModelState, the same key the
                // queue actions use.
                ModelState.AddModelError("Queue", ex);

                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A null result means no queue-team link was updated and gives 404. Any non-null
            // result gives 200.
            if (result == null)
                return NotFound();

            return Ok(result);
        }

        /// <summary>
        /// Create or replace a queue-team crosspoint
        /// </summary>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        /// <returns></returns>
        [Route("queues/{queueId}/teams/{teamId}")]
        [Description("Create or replace a queue-team crosspoint")]
        [SwaggerTag("Queues")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(QueueTeam), Description = "Link between queue and team replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(QueueTeam), Description = "Link between queue and team created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team or queue not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutQueueTeamCreateOrReplace([Description("Unique identifier of the queue")] string queueId, [Description("Unique identifier of the team")] string teamId, [FromBody][Description("Data specifying the properties to update")] QueueTeamCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // As in the team update, the API is fetched before validation and the body's
            // modified-property tracking is not cleared afterwards.
            IAdminApi api = GetAdminApi();

            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            if (data == null)
                return InternalServerError();

            // The flag is set only by the callback below and selects between the replace (200) and
            // create (201) outcomes.
            bool exists = false;

            QueueTeam result = null;
            try
            {
                // The callback marks exists when it receives a non-null link and always returns
                // true. For example, if the API passes the current link, the action later answers
                // 200. If it passes null and then returns a link, the action answers 201.
                result = api.CreateOrReplaceQueueTeam(User.Identity.Name, transactionId, queueId, teamId, data, x =>
                {
                    exists = x != null;
                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                // Errors from create-or-replace are recorded under "Queue" and returned as a 400
                // with ModelState.
                ModelState.AddModelError("Queue", ex);

                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                // A rights failure returns a bare 403, whatever the existence flag holds.
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The null check comes before the existence flag, so a missing queue or team gives 404
            // even if the callback had set exists.
            if (result == null)
                return NotFound();

            // A link that existed before the call is reported as replaced, with 200 and the new
            // state.
            if (exists)
                return Ok(result);

            // The Location for AdminControllerGetQueueTeam is built from the request's queueId and
            // teamId rather than from fields of the result, so it always echoes the route values
            // the client sent.
            return CreatedAtRoute("AdminControllerGetQueueTeam", new { queueId = queueId, teamId = teamId }, result);
        }

        #endregion
    }
}
