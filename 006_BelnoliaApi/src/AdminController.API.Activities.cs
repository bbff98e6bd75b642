/*
 * Exposes admin HTTP endpoints that read, update, create, replace and delete the inbound and
 * outbound activities of a campaign. Each action gets the admin api object from GetAdminApi,
 * either directly or through another action. It passes the caller's identity name, together with
 * route, body and query values, to the matching api call and turns the outcome into a status code.
 * ArgumentException becomes 400 with the exception in ModelState, UnauthorizedAccessException
 * becomes 403, and a missing item becomes 404. Create paths answer 201 with a Location built from
 * the named GET routes. Actions that take a body call RemoveModifiedProperties on it in a finally
 * block. The outbound actions repeat the inbound logic with the outbound types, error key and
 * route name.
 */
using System;
using System.Web.Http;
using System.ComponentModel;
using System.Net;
using Belnolia.Client;
using Belnolia.Client.Admin;
using Belnolia.Api.Admin;
using Belnolia.Api.Core;
using Belnolia.Api.Annotations;
namespace Belnolia.Api
{
    [Version(2016, 230)]
    [RoutePrefix("admin")]
    [BelnoliaAuthorize]
    [Description("Admin API")]
    public partial class AdminController : ApiController, IApiInterface, Belnolia.Api.Admin.IApiUriBuilder
    {
        /// <summary>
        /// Returns 200 with the activity, or 404 when the api call yields null. The route Name
        /// declared here is what the inbound create actions pass to CreatedAtRoute, so renaming it
        /// changes their Location handling too. There is no try/catch, so exceptions from
        /// GetAdminApi or the api call are not turned into 400 or 403 here.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}", Name = "AdminControllerGetInboundActivity")]
        [SwaggerTag("Inbound activities")]
        [Description("Gets detailed information about an inbound activity")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.InboundActivity), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or inbound activity not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetInboundActivity([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId)
        {
            var api = GetAdminApi();
            // The caller's identity name is always the first argument. A null result is the only
            // case treated as not found.
            var item = api.GetInboundActivity(User.Identity.Name, campaignId, activityId);
            if (item == null)
                return NotFound();
            else
                return Ok(item);
        }

        /// <summary>
        /// Applies the body to an existing inbound activity. It answers 200 with the api's result
        /// when the callback reports an element, 404 when it does not, 400 for invalid model state
        /// or an ArgumentException, and 403 for UnauthorizedAccessException. The optional
        /// transactionId comes from the query and is forwarded unchanged, null included.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}")]
        [SwaggerTag("Inbound activities")]
        [Description("Updates an inbound activity")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Team), Description = "Inbound activity updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or inbound activity not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostInboundActivityUpdate([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [FromBody][Description("Data specifying the properties to update")]Belnolia.Api.Admin.Models.InboundActivityData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // The outer try exists for the finally below. Cleanup then runs on every exit: the
            // early 400 and 500 returns, the caught-exception returns, the normal returns, and any
            // other exception that propagates.
            try
            {
                // Validation results from model binding are checked first. When they are invalid,
                // the api is never called and ModelState is returned as the 400 body.
                if (!ModelState.IsValid)
                    return this.BadRequest(ModelState);

                // When the body binds to null, the action answers 500 and the api is never
                // reached.
                if (data == null)
                    return this.InternalServerError();

                // exists stays false unless the api invokes the callback with a non-null element.
                // The final 200 or 404 choice rests only on this flag, not on whether modified is
                // null.
                var exists = false;
                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.InboundActivity modified = null;
                try
                {
                    // The callback records whether it was given an element and always returns
                    // true. For example, if the callback is invoked with an element, exists
                    // becomes true and 200 carries modified. If it is invoked with null or never
                    // invoked, the answer is 404.
                    modified = api.UpdateInboundActivity(User.Identity.Name, transactionId, campaignId, activityId, data, (newElement) =>
                    {
                        exists = newElement != null;
                        return true;
                    });
                }
                catch (ArgumentException aex)
                {
                    // The exception is added under the key InboundActivity, so the 400 body
                    // reports it against that key rather than a body property.
                    ModelState.AddModelError("InboundActivity", aex);
                    return this.BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // Forbidden is returned as a bare status with no body.
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                if (exists)
                    return Ok(modified);
                else
                    return NotFound();
            }
            finally
            {
                // This check is needed because the finally also runs after the null-body return
                // above. Without it, that path would throw NullReferenceException instead of
                // returning 500.
                if (data != null)
                    data.RemoveModifiedProperties();
            }
        }

        /// <summary>
        /// Creates an inbound activity under the campaign and answers 201 with the new item. It
        /// shares validation, exception mapping and finally cleanup with the update action. There
        /// is no 404 branch: whatever the api returns is used as the created item.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities")]
        [SwaggerTag("Inbound activities")]
        [Description("Creates an inbound activity")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Team), Description = "Inbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostInboundActivityCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody][Description("Data specifying the properties of the inbound activity to create")]Belnolia.Api.Admin.Models.InboundActivityCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return this.BadRequest(ModelState);

                if (data == null)
                    return this.InternalServerError();

                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.InboundActivity item = null;
                try
                {
                    // Unlike update and replace, no callback is passed. Success is judged only by
                    // the call returning without one of the caught exceptions.
                    item = api.CreateInboundActivity(User.Identity.Name, transactionId, campaignId, data);
                }
                catch (ArgumentException aex)
                {
                    ModelState.AddModelError("InboundActivity", aex);
                    return this.BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // This line requires the api to return a non-null item carrying its Id. The named
                // GET route builds the Location: with campaignId c1 and item.Id a7, it points at
                // admin/campaigns/c1/inboundactivities/a7 and the item is sent as the body.
                return CreatedAtRoute("AdminControllerGetInboundActivity", new { campaignId = campaignId, activityId = item.Id }, item);
            }
            finally
            {
                if (data != null)
                    data.RemoveModifiedProperties();
            }
        }

        /// <summary>
        /// Creates or replaces the inbound activity at the activityId given in the route. It
        /// answers 200 when the callback reports an existing element and 201 with a Location
        /// otherwise. The 400, 403 and 500 paths and the finally cleanup match the update action.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}")]
        [SwaggerTag("Inbound activities")]
        [Description("Create or replaces an inbound activity")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Team), Description = "Inbound activity replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Team), Description = "Inbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutInboundActivityCreateOrReplace([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [FromBody][Description("Data specifying the properties of the inbound activity to create or replace")]Belnolia.Api.Admin.Models.InboundActivityCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return this.BadRequest(ModelState);

                if (data == null)
                    return this.InternalServerError();

                // Here exists separates replace from create. It stays false unless the api calls
                // the callback with a non-null argument.
                var exists = false;
                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.InboundActivity result = null;
                try
                {
                    // This callback has the same shape as the update one: it records whether its
                    // argument is non-null and always returns true.
                    result = api.CreateOrReplaceInboundActivity(User.Identity.Name, transactionId, campaignId, activityId, data, (modified) =>
                    {
                        exists = modified != null;
                        return true;
                    });
                }
                catch (ArgumentException aex)
                {
                    ModelState.AddModelError("InboundActivity", aex);
                    return this.BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // For example, if the callback gets the previous activity, exists is true and the
                // answer is 200 with result. If it gets null or is never called, the answer is
                // 201. That Location uses result.Id, not the activityId from the route.
                if (exists)
                    return Ok(result);
                else
                    return CreatedAtRoute("AdminControllerGetInboundActivity", new { campaignId = campaignId, activityId = result.Id }, result);
            }
            finally
            {
                // This guard is needed for the same reason as in the update action: the finally
                // also follows the null-body return.
                if (data != null)
                    data.RemoveModifiedProperties();
            }
        }

        /// <summary>
        /// A PUT on the collection path delegates to the POST create with the same arguments.
        /// Validation, the 201 response and the cleanup of data therefore all happen in that
        /// action.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities")]
        [SwaggerTag("Inbound activities")]
        [Description("Creates an inbound activity")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Team), Description = "Inbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutInboundActivityCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody][Description("Data specifying the properties of the inbound activity to create")]Belnolia.Api.Admin.Models.InboundActivityCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            return PostInboundActivityCreate(campaignId, data, transactionId);
        }

        /// <summary>
        /// Deletes an inbound activity. It answers 204 with no body when the api returns true and
        /// 404 when it returns false. There is no ModelState check and no request body. cascade
        /// comes from the query and defaults to false.
        /// </summary>
        [Route("campaigns/{campaignId}/inboundactivities/{activityId}")]
        [SwaggerTag("Inbound activities")]
        [Description("Deletes an inbound activity")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Inbound activity deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or inbound activity not found")]
        public IHttpActionResult DeleteInboundActivity([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the inbound activity")] string activityId, [Description("Specifies if related items are affected.")][DefaultValue(false)]bool cascade = false, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            var api = GetAdminApi();
            // deleted starts false and is only set by a call that returns normally. The caught
            // exceptions return before it is read.
            bool deleted = false;
            try
            {
                // The predicate ignores its argument and always returns true. cascade is passed by
                // name, so this call does not depend on where it sits among the api method's
                // parameters.
                deleted = api.DeleteInboundActivity(User.Identity.Name, transactionId, campaignId, activityId, (team) => true, cascade: cascade);
            }
            catch (ArgumentException aex)
            {
                // The exception is stored under the same InboundActivity key used by the other
                // inbound actions.
                ModelState.AddModelError("InboundActivity", aex);
                return this.BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // Only a true result gives 204. Any false result maps to 404.
            if (deleted)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return NotFound();
            }
        }

        /// <summary>
        /// This is the outbound counterpart of GetInboundActivity: 200 with the activity, or 404 on
        /// null. The outbound create actions depend on this route Name for their Location.
        /// </summary>
        [Route("campaigns/{campaignId}/outboundactivities/{activityId}", Name = "AdminControllerGetOutboundActivity")]
        [SwaggerTag("Outbound activities")]
        [Description("Gets detailed information about an outbound activity")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.OutboundActivity), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or outbound activity not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetOutboundActivity([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the outbound activity")] string activityId)
        {
            var api = GetAdminApi();
            // A null result is the only not-found case, and exceptions are not mapped here.
            var item = api.GetOutboundActivity(User.Identity.Name, campaignId, activityId);
            if (item == null)
                return NotFound();
            else
                return Ok(item);
        }

        /// <summary>
        /// This mirrors the inbound update. It answers 200 or 404 from the callback flag, 400 for
        /// invalid state or ArgumentException, and 403 for UnauthorizedAccessException, and it
        /// always cleans up data.
        /// </summary>
        [Route("campaigns/{campaignId}/outboundactivities/{activityId}")]
        [SwaggerTag("Outbound activities")]
        [Description("Updates an outbound activity")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Team), Description = "Outbound activity updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or outbound activity not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostOutboundActivityUpdate([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the outbound activity")] string activityId, [FromBody][Description("Data specifying the properties to update")]Belnolia.Api.Admin.Models.OutboundActivityData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            // The outer try exists only to guarantee the finally cleanup on every exit path.
            try
            {
                if (!ModelState.IsValid)
                    return this.BadRequest(ModelState);

                // When the body binds to null, the action answers 500 before the api is reached.
                if (data == null)
                    return this.InternalServerError();

                // The answer depends on this flag, not on modified. The flag is set only if the
                // api invokes the callback with a non-null element.
                var exists = false;
                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.OutboundActivity modified = null;
                try
                {
                    // The callback always returns true and records whether its argument is
                    // non-null.
                    modified = api.UpdateOutboundActivity(User.Identity.Name, transactionId, campaignId, activityId, data, (newElement) =>
                    {
                        exists = newElement != null;
                        return true;
                    });
                }
                catch (ArgumentException aex)
                {
                    // Errors are keyed OutboundActivity, matching the other outbound actions.
                    ModelState.AddModelError("OutboundActivity", aex);
                    return this.BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                if (exists)
                    return Ok(modified);
                else
                    return NotFound();
            }
            finally
            {
                // The null guard keeps the finally from throwing after the null-body return.
                if (data != null)
                    data.RemoveModifiedProperties();
            }
        }

        /// <summary>
        /// This mirrors the inbound create, with the outbound types and route. Any item the api
        /// returns is answered with 201, and there is no 404 branch.
        /// </summary>
        [Route("campaigns/{campaignId}/outboundactivities")]
        [SwaggerTag("Outbound activities")]
        [Description("Creates an outbound activity")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Team), Description = "Outbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostOutboundActivityCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody][Description("Data specifying the properties of the outbound activity to create")]Belnolia.Api.Admin.Models.OutboundActivityCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return this.BadRequest(ModelState);

                if (data == null)
                    return this.InternalServerError();

                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.OutboundActivity item = null;
                try
                {
                    // No callback is passed, so any normal return counts as success.
                    item = api.CreateOutboundActivity(User.Identity.Name, transactionId, campaignId, data);
                }
                catch (ArgumentException aex)
                {
                    ModelState.AddModelError("OutboundActivity", aex);
                    return this.BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // This line requires a non-null item with an Id. For example, campaignId c1 and
                // item.Id b2 give a Location at admin/campaigns/c1/outboundactivities/b2.
                return CreatedAtRoute("AdminControllerGetOutboundActivity", new { campaignId = campaignId, activityId = item.Id }, item);
            }
            finally
            {
                if (data != null)
                    data.RemoveModifiedProperties();
            }
        }

        /// <summary>
        /// This mirrors the inbound create-or-replace. It answers 200 when the callback saw an
        /// existing element, and otherwise 201 with a Location built from result.Id.
        /// </summary>
        [Route("campaigns/{campaignId}/outboundactivities/{activityId}")]
        [SwaggerTag("Outbound activities")]
        [Description("Create or replaces an outbound activity")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Belnolia.Api.Admin.Models.Team), Description = "Outbound activity replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Team), Description = "Outbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutOutboundActivityCreateOrReplace([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the outbound activity")] string activityId, [FromBody][Description("Data specifying the properties of the outbound activity to create or replace")]Belnolia.Api.Admin.Models.OutboundActivityCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return this.BadRequest(ModelState);

                if (data == null)
                    return this.InternalServerError();

                // exists decides between 200 and 201 and stays false unless the callback gets a
                // non-null argument.
                var exists = false;
                var api = GetAdminApi();
                Belnolia.Api.Admin.Models.OutboundActivity result = null;
                try
                {
                    // The callback always returns true and only records whether its argument is
                    // non-null.
                    result = api.CreateOrReplaceOutboundActivity(User.Identity.Name, transactionId, campaignId, activityId, data, (modified) =>
                    {
                        exists = modified != null;
                        return true;
                    });
                }
                catch (ArgumentException aex)
                {
                    ModelState.AddModelError("OutboundActivity", aex);
                    return this.BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // The replace path returns 200 with result. The create path needs result.Id to
                // build the Location, which may differ from the route's activityId.
                if (exists)
                    return Ok(result);
                else
                    return CreatedAtRoute("AdminControllerGetOutboundActivity", new { campaignId = campaignId, activityId = result.Id }, result);
            }
            finally
            {
                // The guard covers the finally that runs after the null-body return.
                if (data != null)
                    data.RemoveModifiedProperties();
            }
        }

        /// <summary>
        /// A PUT on the collection path delegates to PostOutboundActivityCreate unchanged. Its
        /// status codes and cleanup are those of that action.
        /// </summary>
        [Route("campaigns/{campaignId}/outboundactivities")]
        [SwaggerTag("Outbound activities")]
        [Description("Creates an outbound activity")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Belnolia.Api.Admin.Models.Team), Description = "Outbound activity created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutOutboundActivityCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody][Description("Data specifying the properties of the outbound activity to create")]Belnolia.Api.Admin.Models.OutboundActivityCreationData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            return PostOutboundActivityCreate(campaignId, data, transactionId);
        }

        /// <summary>
        /// This mirrors the inbound delete. It answers 204 on a true result and 404 on false, with
        /// cascade defaulting to false and transactionId optional.
        /// </summary>
        [Route("campaigns/{campaignId}/outboundactivities/{activityId}")]
        [SwaggerTag("Outbound activities")]
        [Description("Deletes an outbound activity")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Outbound activity deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(System.Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Belnolia.Api.Core.InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or outbound activity not found")]
        public IHttpActionResult DeleteOutboundActivity([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the outbound activity")] string activityId, [Description("Specifies if related items are affected.")][DefaultValue(false)]bool cascade = false, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
        {
            var api = GetAdminApi();
            bool deleted = false;
            try
            {
                // The predicate ignores its argument and always returns true, and cascade is
                // passed by name.
                deleted = api.DeleteOutboundActivity(User.Identity.Name, transactionId, campaignId, activityId, (team) => true, cascade: cascade);
            }
            catch (ArgumentException aex)
            {
                ModelState.AddModelError("OutboundActivity", aex);
                return this.BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // Only true gives 204 with no body. Every false result is reported as 404.
            if (deleted)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }
            else
            {
                return NotFound();
            }
        }
    }
}
