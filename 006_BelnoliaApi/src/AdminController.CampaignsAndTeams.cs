/*
 * Exposes admin HTTP endpoints for campaigns and teams, plus one that removes a queue-team link.
 * Each action turns the request into a call on the IAdminApi returned by GetAdminApi, passing the
 * caller's identity name and the optional transactionId. Every write action follows one pattern.
 * It checks ModelState, rejects a null body, and calls the API inside a try that maps
 * ArgumentException to 400 with a keyed model error and UnauthorizedAccessException to 403. It
 * then picks 200, 201, 204 or 404 from the API's result or from a flag set by a callback the API
 * receives. Create actions answer 201 with a Location built from the named GET routes declared
 * here, and body-taking actions clean up their body in a finally block on every exit path.
 */
namespace Belnolia.Api
{
	using System;
	using System.Collections.Generic;
	using System.Web;
	using System.Web.Http;
	using Belnolia.Api.Models;

	using Belnolia.Api.Annotations;
	using Belnolia.Api.Extensions;
	using Belnolia.Api.Models;
	using Belnolia.Api.Core;
	using Belnolia.Api.Admin;
	using Belnolia.Api.Admin.Models;

	using System.Security.Claims;
	using Microsoft.Owin.Security.OAuth;
	using System.Net;
	using System.Net.Http;


	public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
	{
		/// <summary>
		/// There is no verb attribute, so Web API picks the HTTP verb from the method name prefix
		/// and this action answers DELETE. The response depends only on the boolean the API
		/// returns: true gives 204 and false gives 404. The callback always returns true.
		/// </summary>
		[System.Web.Http.Route("queues/{queueId}/teams/{teamId}")]
		[System.ComponentModel.Description("Remove a queue-team crosspoint")]
		[SwaggerTag("Queues")]
		[SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between queue and team removed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team or queue not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult DeleteQueueTeamCreateOrReplace([System.ComponentModel.Description("Unique identifier of the queue")]string queueId, [System.ComponentModel.Description("Unique identifier of the team")]string teamId, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			IAdminApi adminApi = this.GetAdminApi();

			bool exists = false;
			bool done = false;
			try
			{
				// The identity name and transactionId go through unchanged, with transactionId
				// null when omitted. queueId and teamId are passed in that order after them.
				done = adminApi.DeleteQueueTeam(this.User.Identity.Name, transactionId, queueId, teamId, a => { exists = a != null; return true; });
			}
			catch (ArgumentException e)
			{
				// An ArgumentException from the API becomes a 400 whose ModelState entry is keyed
				// "Queue" and carries the exception.
				ModelState.AddModelError("Queue", e);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException)
			{
				// A rights failure arrives as UnauthorizedAccessException and maps to 403. Any
				// other exception is not caught here and leaves the action.
				return StatusCode(HttpStatusCode.Forbidden);
			}

			if (done)
				return StatusCode(HttpStatusCode.NoContent);

			return NotFound();
		}

		/// <summary>
		/// A null result from the API becomes 404. An empty sequence is still a 200 with an empty
		/// list. The sequence is wrapped in Models.List, the response type declared for Swagger.
		/// </summary>
		[System.Web.Http.Route("campaigns")]
		[System.ComponentModel.Description("Gets a list of campaigns")]
		[SwaggerTag("Campaigns")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<CampaignSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetCampaignsList([System.ComponentModel.Description("Starting item (allowing pagination)")][System.ComponentModel.DefaultValue(null)]string fromMarker = null)
		{
			IAdminApi adminApi = GetAdminApi();
			IEnumerable<CampaignSummary> campaigns;
			campaigns = adminApi.GetCampaignsList(this.User.Identity.Name);
			if (campaigns == null)
				return NotFound();

			return Ok(new Models.List<CampaignSummary>(campaigns));
		}

		/// <summary>
		/// PostCampaignCreate and PutCampaignCreateOrReplace pass the route name
		/// AdminControllerGetCampaign to CreatedAtRoute, along with an anonymous object whose
		/// campaignId member must match the {campaignId} template parameter. Renaming either side
		/// breaks link generation for created responses.
		/// </summary>
		[Route("campaigns/{campaignId}", Name = "AdminControllerGetCampaign")]
		[System.ComponentModel.Description("Gets detailed information about a campaign")]
		[SwaggerTag("Campaigns")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Campaign), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Campaign not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetCampaign([System.ComponentModel.Description("Unique identifier of the campaign")]string campaignId)
		{
			IAdminApi adminApi = GetAdminApi();
			Campaign campaign;
			campaign = adminApi.GetCampaign(this.User.Identity.Name, campaignId);
			// The API reports "not found" by returning null, which this action turns into 404.
			if (campaign == null)
				return NotFound();

			return Ok(campaign);
		}


		
		/// <summary>
		/// This is a partial update of a campaign. The outer try exists so the finally below runs
		/// on every return, including the early 400 and 500 ones.
		/// </summary>
		[System.Web.Http.Route("campaigns/{campaignId}")]
		[System.ComponentModel.Description("Updates a campaign")]
		[SwaggerTag("Campaigns")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Campaign), Description = "Campaign updated successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Campaign not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostCampaignUpdate([System.ComponentModel.Description("Unique identifier of the campaign")]string campaignId, [FromBody][System.ComponentModel.Description("Data specifying the properties to update")]CampaignData data, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			try 
			{
				// Binding or validation errors on the body are reported before any API call, so
				// the API is never given a CampaignData that failed validation.
				if (!ModelState.IsValid)
					return BadRequest(ModelState);

				// A request with no body binds data as null, and that case is answered with 500.
				// The finally then skips cleanup because data is null.
				if (data == null)
					return InternalServerError();

				bool exists = false;

				IAdminApi adminApi = this.GetAdminApi();
				Campaign item = null;
				try
				{
					// exists stays false unless the API invokes the callback with a non-null
					// value. The callback returns true every time it is called. Example: if the
					// API hands the callback a non-null value, the result is 200 with item. If it
					// never calls the callback, or calls it with null, the result is 404 even when
					// item is non-null.
					item = adminApi.UpdateCampaign(this.User.Identity.Name, transactionId, campaignId, data, _ => { exists = _ != null; return true; });
				}
				catch (ArgumentException e)
				{
					// The 400 body carries the exception under the ModelState key "Campaign".
					ModelState.AddModelError("Campaign", e);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}

				if (exists)
					return Ok(item);

				return NotFound();
			}
			finally
			{
				// This runs after every path out of the try, including returns and exceptions, so
				// ApiHelper.RemoveModifiedProperties is applied to the bound body whatever the
				// outcome. The null check covers the no-body case.
				if (data != null) ApiHelper.RemoveModifiedProperties(data);
			}
		}


		
		/// <summary>
		/// This creates a campaign without an id in the route. The id of the new resource comes
		/// from the Campaign the API returns.
		/// </summary>
		[Route("campaigns")]
		[System.ComponentModel.Description("Creates a campaign")]
		[SwaggerTag("Campaigns")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Campaign), Description = "Campaign created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostCampaignCreate([FromBody][System.ComponentModel.Description("Data specifying the properties of the campaign to create")]CampaignCreationData data, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			try
			{
				if (!ModelState.IsValid)
					return BadRequest(ModelState);

				if (data == null)
					return InternalServerError();

				IAdminApi adminApi = this.GetAdminApi();
				Campaign created = null;
				try
				{
					// No existence callback is passed here, so this action has no 404 path. Its
					// outcomes are 400 for invalid input, 403, 500 for a missing body, or 201.
					created = adminApi.CreateCampaign(this.User.Identity.Name, transactionId, data);
				}
				catch (ArgumentException e)
				{
					ModelState.AddModelError("Campaign", e);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}

				// The Location is generated from the AdminControllerGetCampaign route using
				// created.Id. For example, an id of c42 gives a link ending in campaigns/c42. The
				// response body is the created campaign.
				return CreatedAtRoute<Campaign>("AdminControllerGetCampaign", new { campaignId = created.Id }, created);
			}
			finally
			{
				if (data != null) ApiHelper.RemoveModifiedProperties(data);
			}
		}
		

		/// <summary>
		/// This shares its route with PostCampaignUpdate and DeleteCampaign. The verb taken from
		/// each method name's prefix keeps them apart.
		/// </summary>
		[System.Web.Http.Route("campaigns/{campaignId}")]
		[System.ComponentModel.Description("Create or replaces a campaign")]
		[SwaggerTag("Campaigns")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Campaign), Description = "Campaign replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Campaign), Description = "Campaign created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutCampaignCreateOrReplace([System.ComponentModel.Description("Unique identifier of the campaign")]string campaignId, [FromBody][System.ComponentModel.Description("Data specifying the properties of the campaign to create or replace")]CampaignCreationData data, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			try 
			{
				if (!ModelState.IsValid)
					return BadRequest(ModelState);

				if (data == null)
					return InternalServerError();

				bool exists = false;

				IAdminApi adminApi = this.GetAdminApi();
				Campaign created = null;
				try
				{
					// The callback's argument decides between replace and create. A non-null
					// argument sets exists and gives 200 with the result. Otherwise the action
					// answers 201.
					created = adminApi.CreateOrReplaceCampaign(this.User.Identity.Name, transactionId, campaignId, data, _ => { exists = _ != null; return true; });
				}
				catch (ArgumentException e)
				{
					ModelState.AddModelError("Campaign", e);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}

				if (exists)
					return Ok(created);

				// The Location uses created.Id, not the campaignId from the URL, so it points to
				// whatever id the API assigned to the returned campaign.
				return CreatedAtRoute<Campaign>("AdminControllerGetCampaign", new { campaignId = created.Id }, created);
			}
			finally
			{
				if (data != null) ApiHelper.RemoveModifiedProperties(data);
			}
		}

		
		/// <summary>
		/// This shares the campaigns route with PostCampaignCreate and delegates to it, so PUT and
		/// POST on the collection behave the same way. That includes validation, error mapping and
		/// the cleanup, which runs once inside PostCampaignCreate.
		/// </summary>
		[System.Web.Http.Route("campaigns")]
		[System.ComponentModel.Description("Creates a campaign")]
		[SwaggerTag("Campaigns")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Campaign), Description = "Campaign created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutCampaignCreate([FromBody][System.ComponentModel.Description("Data specifying the properties of the campaign to create")]CampaignCreationData data, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			return PostCampaignCreate(data, transactionId);
		}
		

		/// <summary>
		/// Here the 204/404 choice comes from the API's boolean return. The callback ignores its
		/// argument and always returns true.
		/// </summary>
		[System.Web.Http.Route("campaigns/{campaignId}")]
		[System.ComponentModel.Description("Deletes a campaign")]
		[SwaggerTag("Campaigns")]
		[SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Campaign deleted successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Campaign not found")]
		public IHttpActionResult DeleteCampaign([System.ComponentModel.Description("Unique identifier of the campaign")]string campaignId, [System.ComponentModel.Description("Specifies if related items are affected.")][System.ComponentModel.DefaultValue(false)]bool cascade = false, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			IAdminApi adminApi = this.GetAdminApi();

			bool exists = false;
			try
			{
				// cascade defaults to false and is forwarded unchanged as the last argument, after
				// the callback.
				exists = adminApi.DeleteCampaign(this.User.Identity.Name, transactionId, campaignId, _ => { return true; }, cascade);
			}
			catch (ArgumentException e)
			{
				// An invalid campaignId or cascade request surfaces as ArgumentException and
				// becomes a 400 keyed "Campaign".
				ModelState.AddModelError("Campaign", e);
				return BadRequest(ModelState);
			}
			catch (UnauthorizedAccessException)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}

			if (exists)
			{ 
				return StatusCode(HttpStatusCode.NoContent);
			}
			else
			{ 
				return NotFound();
			}
		}

		/// <summary>
		/// This mirrors GetCampaignsList. A null result from the API gives 404, and anything else
		/// is wrapped in Models.List and returned with 200.
		/// </summary>
		[System.Web.Http.Route("teams")]
		[System.ComponentModel.Description("Gets a list of teams")]
		[SwaggerTag("Teams")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<TeamSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetTeamsList([System.ComponentModel.Description("Starting item (allowing pagination)")][System.ComponentModel.DefaultValue(null)]string fromMarker = null)
		{
			IAdminApi adminApi = GetAdminApi();
			IEnumerable<TeamSummary> teams;
			teams = adminApi.GetTeamsList(this.User.Identity.Name);
			if (teams == null)
				return NotFound();

			return Ok(new Models.List<TeamSummary>(teams));
		}

		/// <summary>
		/// PostTeamCreate and PutTeamCreateOrReplace target the route name AdminControllerGetTeam
		/// through CreatedAtRoute, supplying a teamId member that must match the template
		/// parameter.
		/// </summary>
		[Route("teams/{teamId}", Name = "AdminControllerGetTeam")]
		[System.ComponentModel.Description("Gets detailed information about a team")]
		[SwaggerTag("Teams")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Team), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetTeam([System.ComponentModel.Description("Unique identifier of the team")]string teamId)
		{
			IAdminApi adminApi = GetAdminApi();
			Team team;
			team = adminApi.GetTeam(this.User.Identity.Name, teamId);
			// As with campaigns, the API reports "not found" by returning null, which becomes 404.
			if (team == null)
				return NotFound();

			return Ok(team);
		}


		
		/// <summary>
		/// This follows the same flow as PostCampaignUpdate, with errors keyed "Team". It returns
		/// 200 only when the callback saw a non-null value, otherwise 404.
		/// </summary>
		[System.Web.Http.Route("teams/{teamId}")]
		[System.ComponentModel.Description("Updates a team")]
		[SwaggerTag("Teams")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Team), Description = "Team updated successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostTeamUpdate([System.ComponentModel.Description("Unique identifier of the team")]string teamId, [FromBody][System.ComponentModel.Description("Data specifying the properties to update")]TeamData data, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			try 
			{
				if (!ModelState.IsValid)
					return BadRequest(ModelState);

				// A missing body answers 500 before GetAdminApi is called.
				if (data == null)
					return InternalServerError();

				bool exists = false;

				IAdminApi adminApi = this.GetAdminApi();
				Team item = null;
				try
				{
					// exists is written only inside the callback, so the status reflects what the
					// API passed to it, not whether item came back non-null.
					item = adminApi.UpdateTeam(this.User.Identity.Name, transactionId, teamId, data, _ => { exists = _ != null; return true; });
				}
				catch (ArgumentException e)
				{
					ModelState.AddModelError("Team", e);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}

				if (exists)
					return Ok(item);

				return NotFound();
			}
			finally
			{
				// Cleanup runs on every exit path except when no body was bound.
				if (data != null) ApiHelper.RemoveModifiedProperties(data);
			}
		}


		
		/// <summary>
		/// This follows the same flow as PostCampaignCreate, for teams, and likewise has no 404
		/// outcome.
		/// </summary>
		[Route("teams")]
		[System.ComponentModel.Description("Creates a team")]
		[SwaggerTag("Teams")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Team created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostTeamCreate([FromBody][System.ComponentModel.Description("Data specifying the properties of the team to create")]TeamCreationData data, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			try
			{
				if (!ModelState.IsValid)
					return BadRequest(ModelState);

				if (data == null)
					return InternalServerError();

				IAdminApi adminApi = this.GetAdminApi();
				Team created = null;
				try
				{
					// No callback is passed, so an existing team with the same data cannot turn
					// this into a 200. Any rejection has to come from the API as an exception.
					created = adminApi.CreateTeam(this.User.Identity.Name, transactionId, data);
				}
				catch (ArgumentException e)
				{
					ModelState.AddModelError("Team", e);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}

				// The Location comes from the AdminControllerGetTeam route using the created
				// team's Id, and the body is the created team.
				return CreatedAtRoute<Team>("AdminControllerGetTeam", new { teamId = created.Id }, created);
			}
			finally
			{
				if (data != null) ApiHelper.RemoveModifiedProperties(data);
			}
		}
		

		/// <summary>
		/// Example: for PUT teams/t1, if the API passes a non-null value to the callback, the
		/// action returns 200 with the replaced team. Otherwise it returns 201 with a Location
		/// built from created.Id.
		/// </summary>
		[System.Web.Http.Route("teams/{teamId}")]
		[System.ComponentModel.Description("Create or replaces a team")]
		[SwaggerTag("Teams")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(Team), Description = "Team replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Team created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutTeamCreateOrReplace([System.ComponentModel.Description("Unique identifier of the team")]string teamId, [FromBody][System.ComponentModel.Description("Data specifying the properties of the team to create or replace")]TeamCreationData data, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			try 
			{
				if (!ModelState.IsValid)
					return BadRequest(ModelState);

				if (data == null)
					return InternalServerError();

				bool exists = false;

				IAdminApi adminApi = this.GetAdminApi();
				Team created = null;
				try
				{
					// The same callback decides between replace and create. Once the API returns,
					// exists is read, and it keeps whatever value the last callback call set.
					created = adminApi.CreateOrReplaceTeam(this.User.Identity.Name, transactionId, teamId, data, _ => { exists = _ != null; return true; });
				}
				catch (ArgumentException e)
				{
					ModelState.AddModelError("Team", e);
					return BadRequest(ModelState);
				}
				catch (UnauthorizedAccessException)
				{
					return StatusCode(HttpStatusCode.Forbidden);
				}

				if (exists)
					return Ok(created);

				return CreatedAtRoute<Team>("AdminControllerGetTeam", new { teamId = created.Id }, created);
			}
			finally
			{
				if (data != null) ApiHelper.RemoveModifiedProperties(data);
			}
		}

		
		/// <summary>
		/// This shares the teams route with PostTeamCreate and delegates to it, so validation,
		/// error mapping and the finally cleanup happen there exactly once.
		/// </summary>
		[System.Web.Http.Route("teams")]
		[System.ComponentModel.Description("Creates a team")]
		[SwaggerTag("Teams")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(Team), Description = "Team created successfully")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutTeamCreate([FromBody][System.ComponentModel.Description("Data specifying the properties of the team to create")]TeamCreationData data, [System.ComponentModel.Description("Related transaction")][System.ComponentModel.DefaultValue(null)]string transactionId = null)
		{
			return PostTeamCreate(data, transactionId);
		}
		
	}
}
