/*
 * Exposes HTTP endpoints, through Web API attribute routing, that read and change activities,
 * campaign fields and languages for the authenticated caller. Each action gets an IAdminApi from
 * GetAdminApi, passes it User.Identity.Name plus the route and query values, and turns the result
 * into a status code: a null read result becomes 404, and anything else becomes 200 with the
 * object or a Models.List wrapper around it. Write actions check ModelState first and reject a
 * null body. They map ArgumentException to 400 and UnauthorizedAccessException to 403, and most of
 * them pass a callback whose argument tells the action whether the target already existed. Created
 * responses point back through the named GET routes. Every action that takes a body passes it to
 * ApiHelper.RemoveModifiedProperties in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using System.Net;
using System.ComponentModel;
using Belnolia.Api.Models;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        /// <summary>
        /// Gets the list of activities
        /// </summary>
        [Route("activities")]
        [Description("Gets the list of activities")]
        [SwaggerTag("Activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<ActivitySummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetActivitiesList()
        {
            // Each action in this file resolves its IAdminApi through GetAdminApi at the start of
            // the call and keeps it only in a local, so no API instance is shared between actions
            // here.
            IAdminApi api = GetAdminApi();
            
            // The name of the authenticated caller, read from User.Identity, is the first argument
            // to every IAdminApi call in this file; this route has no parameters, so it is the
            // only input to the call.
            IEnumerable<ActivitySummary> activities = api.GetActivitiesList(User.Identity.Name);

            // The sequence is wrapped in Models.List so the 200 body has the
            // Models.List<ActivitySummary> type that the SwaggerResponse above declares.
            return Ok(new Models.List<ActivitySummary>(activities));
        }

        /// <summary>
        /// Gets the list of activities related to a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        [Route("campaigns/{campaignId}/activities")]
        [Description("Gets the list of activities related to a campaign")]
        [SwaggerTag("Activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<ActivitySummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetCampaignActivitiesList([Description("Unique identifier of the campaign")] string campaignId)
        {
            IAdminApi api = GetAdminApi();
            // The campaign id comes straight from the {campaignId} route segment and is passed on
            // without any check at this layer.
            IEnumerable<ActivitySummary> activities = api.GetCampaignActivitiesList(User.Identity.Name, campaignId);
            // A null sequence, as opposed to an empty one, is treated as an unknown campaign and
            // becomes 404; an empty sequence still passes and yields 200 with an empty list.
            if (activities == null)
                return NotFound();

            return Ok(new Models.List<ActivitySummary>(activities));
        }

        /// <summary>
        /// Gets basic info about an activity
        /// </summary>
        /// <param name="activityId">Unique identifier of the activity</param>
        [Route("activities/{activityId}", Name = nameof(AdminController) + "Get" + nameof(Activity))]
        [Description("Gets basic info about an activity")]
        [SwaggerTag("Activities")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(ActivitySummary), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Activity not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetActivity([Description("Unique identifier of the activity")] string activityId)
        {
            IAdminApi api = GetAdminApi();
            // This route is named "AdminControllerGetActivity", because the nameof expressions in
            // its Route attribute concatenate to that, so other actions can build links to it.
            ActivitySummary activity = api.GetActivitySummary(User.Identity.Name, activityId);
            // A null summary becomes 404; otherwise the summary itself is returned with 200,
            // without a list wrapper.
            if (activity == null)
                return NotFound();

            return Ok(activity);
        }

        /// <summary>
        /// Gets the list of fields related to a campaign
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        [Route("campaigns/{campaignId}/fields")]
        [Description("Gets the list of fields related to a campaign")]
        [SwaggerTag("Campaigns fields")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<CampaignFieldSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetCampaignFieldsList([Description("Unique identifier of the campaign")] string campaignId)
        {
            IAdminApi api = GetAdminApi();
            IEnumerable<CampaignFieldSummary> fields = api.GetCampaignFieldsList(User.Identity.Name, campaignId);
            // This is the same null-versus-empty rule as the campaign activities list: null means
            // 404, and an empty sequence gives 200 with an empty Models.List.
            if (fields == null)
                return NotFound();

            return Ok(new Models.List<CampaignFieldSummary>(fields));
        }

        /// <summary>
        /// Gets details about a campaign's field
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="fieldId">Unique identifier of the campaign's field</param>
        [Route("campaigns/{campaignId}/fields/{fieldId}", Name = nameof(AdminController) + "Get" + nameof(CampaignField))]
        [Description("Gets details about a campaign's field")]
        [SwaggerTag("Campaigns fields")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(CampaignField), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Field or campaign not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetCampaignField([Description("Unique identifier of the campaign")] string campaignId,[Description("Unique identifier of the field")] string fieldId)
        {
            IAdminApi api = GetAdminApi();
            // Both ids go to the API in one call, so a null here stands for an unknown campaign or
            // an unknown field alike, which is why the single 404 description names both.
            CampaignField field = api.GetCampaignField(User.Identity.Name, campaignId,fieldId);
            if (field == null)
                return NotFound();

            // This action's route is named "AdminControllerGetCampaignField", and the create
            // action below uses that name to build its Location header.
            return Ok(field);
        }

        /// <summary>
        /// Updates a campaign's field
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="fieldId">Unique identifier of the campaign's field to update</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns/{campaignId}/fields/{fieldId}")]
        [Description("Updates a campaign's field")]
        [SwaggerTag("Campaigns fields")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Pause), Description = "Campaign's field updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or campaign's field not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]        
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostCampaignFieldUpdate([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the campaign's field")] string fieldId,[FromBody, Description("Data specifying the properties to update")] CampaignFieldData data, [Description("Related transaction")] string transactionId = null)
        {
            // The outer try exists for the finally below: every return inside it, including the
            // early 400 and 500 returns and the returns from the nested catch blocks, still runs
            // the cleanup on data.
            try
            {
                // Binding and validation errors are checked first, so an invalid body yields 400
                // with the ModelState errors before the null check or any API call.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // A missing body that passed validation ends here with a bare 500 and no message;
                // nothing has been sent to the API yet.
                if (data == null)
                    return InternalServerError();

                // exists starts false and is set only inside the callback below, so it reflects
                // what the API passed to that callback; if the callback is never invoked, the
                // action returns 404.
                bool exists = false;

                IAdminApi api = GetAdminApi();
                CampaignField updateInfos = null;
                try
                {
                    // The lambda is handed to UpdateCampaignField and always returns true. Its
                    // only side effect is recording, in the captured exists flag, whether the API
                    // supplied a non-null argument, which this action reads as the field having
                    // been found.
                    updateInfos = api.UpdateCampaignField(User.Identity.Name, transactionId,campaignId,fieldId, data, (options) =>
                    {
                        exists = options != null;
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    // ArgumentException and its subclasses, such as ArgumentNullException, become
                    // a 400 whose ModelState entry is keyed "Campaign" and carries the exception;
                    // other exception types are not caught here and leave the action after the
                    // finally runs.
                    ModelState.AddModelError("Campaign", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    // An UnauthorizedAccessException from the API becomes 403 Forbidden with no
                    // body.
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // For example, if the callback was invoked with a non-null object, the caller gets
                // 200 with updateInfos. If it was invoked with null, or never invoked, the caller
                // gets 404 even when UpdateCampaignField returned a value.
                if (exists)
                    return Ok(updateInfos);               

                return NotFound();
            }
            finally
            {
                // The null guard is needed because data can be null when the method returned 500
                // above; when data is non-null, it is passed to ApiHelper.RemoveModifiedProperties
                // on every exit path, thrown exceptions included.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a campaign's field
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="data">Data specifying the properties of the pause to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns/{campaignId}/fields")]
        [Description("Creates a campaign's field")]
        [SwaggerTag("Campaigns fields")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Campaign's field created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostCampaignFieldCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody, Description("Data specifying the properties of the pause to create")] CampaignFieldCreationData data, [Description("Related transaction")] string transactionId = null)
        {
            // This follows the same shape as the field update: an outer try for the cleanup in
            // finally, then validation, the null check, and the API call with an existence
            // callback.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                bool exists = false;

                IAdminApi api = GetAdminApi();
                CampaignField createdInfos = null;
                try
                {
                    // The campaign id and the body are passed on, but no field id, because the API
                    // assigns the new field's Id and returns it in createdInfos.
                    createdInfos = api.CreateCampaignField(User.Identity.Name, transactionId,campaignId, data, (options) =>
                    {
                        // Here exists is only ever set to true, never back to false, so one
                        // non-null callback argument is enough even if the callback runs again
                        // later with null.
                        if (options != null)
                            exists = options != null;

                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("Campaign", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // A false flag is read as an unknown campaign, so 404 is returned and createdInfos
                // is not used.
                if (!exists)
                    return NotFound();

                // The route name concatenates to "AdminControllerGetCampaignField", which is
                // GetCampaignField's route. The anonymous object's campaignId member takes its
                // name from the parameter and matches the {campaignId} token, while fieldId comes
                // from the created field's Id, so campaign "c1" with new Id "f9" gives a Location
                // ending in campaigns/c1/fields/f9.
                return CreatedAtRoute<CampaignField>(nameof(AdminController) + "Get" + nameof(CampaignField), new { campaignId , fieldId = createdInfos.Id }, createdInfos);
            }
            finally
            {
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a campaign's field
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="data">Data specifying the properties of the pause to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns/{campaignId}/fields")]
        [Description("Creates a campaign's field")]
        [SwaggerTag("Campaigns fields")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Pause), Description = "Campaign's field created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutCampaignFieldCreate([Description("Unique identifier of the campaign")] string campaignId, [FromBody, Description("Data specifying the properties of the pause to create")] CampaignFieldCreationData data, [Description("Related transaction")] string transactionId = null)
        {
            // This action is picked for PUT by its name prefix and delegates to the POST action,
            // so both verbs share validation, status mapping and the cleanup, which runs once,
            // inside PostCampaignFieldCreate.
            return PostCampaignFieldCreate(campaignId, data, transactionId);
        }

        /// <summary>
        /// Deletes a campaign's field
        /// </summary>
        /// <param name="campaignId">Unique identifier of the campaign</param>
        /// <param name="fieldId">Unique identifier of the campaign's field to delete</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("campaigns/{campaignId}/fields/{fieldId}")]
        [Description("Deletes a campaign's field")]
        [SwaggerTag("Campaigns fields")]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "Campaign's field deleted successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Campaign or campaign's field not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteCampaignFielde([Description("Unique identifier of the campaign")] string campaignId, [Description("Unique identifier of the campaign's field")] string fieldId, [Description("Specifies if related items are affected."), DefaultValue(false)] bool cascade = false, [Description("Related transaction")] string transactionId = null)
        {
            // Deletion has no body, so there is no ModelState check or null guard and no finally
            // block; the action goes straight to the API.
            IAdminApi api = GetAdminApi();
            bool exists = false;
            try
            {
                // The callback always returns true and ignores its argument. Existence comes from
                // DeleteCampaignField's own bool result instead of a captured flag as in the
                // update actions.
                exists = api.DeleteCampaignField(User.Identity.Name, transactionId, campaignId, fieldId, (options) =>
                {
                    return true;
                });
            }
            catch(ArgumentException ex)
            {
                // As in the other campaign field actions, an ArgumentException becomes a 400 keyed
                // "Campaign".
                ModelState.AddModelError("Campaign", ex);
                return BadRequest(ModelState);
            }
            catch (UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // A true result gives 204 No Content with an empty body; false gives 404, matching the
            // two Swagger entries for those outcomes.
            if (exists)
            {
                return StatusCode(HttpStatusCode.NoContent);
            }

            return NotFound();
        }

        /// <summary>
        /// Gets a list of languages
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        [Route("languages")]
        [Description("Gets a list of languages")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<LanguageSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetLanguagesList([Description("Starting item (allowing pagination)"), DefaultValue(null)] string fromMarker = null)
        {
            IAdminApi api = GetAdminApi();
            // The list call receives only the caller's name.
            IEnumerable<LanguageSummary> langues = api.GetLanguagesList(User.Identity.Name);
            // As with the campaign lists, null rather than empty selects 404, and an empty
            // sequence returns 200 with an empty list.
            if (langues == null)
                return NotFound();

            return Ok(new Models.List<LanguageSummary>(langues));
        }

        /// <summary>
        /// Gets detailed information about a language
        /// </summary>
        /// <param name="languageId">Unique identifier of the language</param>
        [Route("languages/{languageId}", Name = nameof(AdminController) + "Get" + nameof(Language))]
        [Description("Gets detailed information about a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Language), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Language not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        public IHttpActionResult GetLanguage([Description("Unique identifier of the language")] string languageId)
        {
            IAdminApi api = GetAdminApi();
            // This route is named "AdminControllerGetLanguage"; both language-creating actions
            // below use that name for their Location header.
            Language language = api.GetLanguage(User.Identity.Name, languageId);
            // A null language becomes 404; otherwise the full Language object is returned with
            // 200.
            if (language == null)
                return NotFound();

            return Ok(language);
        }

        /// <summary>
        /// Updates a language
        /// </summary>
        /// <param name="languageId">Unique identifier of the language to update</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("languages/{languageId}")]
        [Description("Updates a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Language), Description = "Language updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, Description = "Language not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostLanguageUpdate([Description("Unique identifier of the language")] string languageId, [FromBody, Description("Data specifying the properties to update")] LanguageData data, [Description("Related transaction")] string transactionId = null)
        {
            // This has the same flow as the campaign field update: the finally cleanup, validation
            // before the null check, and an existence callback that decides between 200 and 404.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                bool exists = false;

                IAdminApi api = GetAdminApi();
                Language updateInfos = null;
                try
                {
                    // Existence is again taken from whether the callback receives a non-null
                    // argument; the callback's true return value is the same in both cases.
                    updateInfos = api.UpdateLanguage(User.Identity.Name, transactionId, languageId, data, (options) =>
                    {
                        exists = options != null;
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    // Argument errors from the language API are keyed "Language" in ModelState,
                    // not "Campaign", so clients see the error under that key.
                    ModelState.AddModelError("Language", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // A non-null callback argument gives 200 with the updated language; otherwise the
                // result is 404 whatever UpdateLanguage returned.
                if (exists)
                    return Ok(updateInfos);

                return NotFound();
            }
            finally
            {
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a language
        /// </summary>
        /// <param name="data">Data specifying the properties of the language to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("languages")]
        [Description("Creates a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Language), Description = "Language created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostLanguageCreate([FromBody, Description("Data specifying the properties of the language to create")] LanguageCreationData data, [Description("Related transaction")] string transactionId = null)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                // Beyond model validation, this action checks LanguageCode itself: a null or
                // zero-length code adds a "Language" error with that message and returns 400
                // before the API is called. A code made only of whitespace passes this check.
                if (string.IsNullOrEmpty(data.LanguageCode))
                {
                    ModelState.AddModelError("Language", "Unspecified LanguageCode");
                    return BadRequest(ModelState);
                }

                IAdminApi api = GetAdminApi();
                Language createdInfos = null;
                try
                {
                    // CreateLanguage takes no callback, so this action has no 404 path; any value
                    // it returns leads to 201, and only its exceptions change the status.
                    createdInfos = api.CreateLanguage(User.Identity.Name, transactionId, data);
                }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("Language", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // The Location header is built from the "AdminControllerGetLanguage" route with
                // languageId set to the returned Id, so a created Id of "L1" yields a Location
                // ending in languages/L1.
                return CreatedAtRoute<Language>(nameof(AdminController) + "Get" + nameof(Language), new { languageId = createdInfos.Id }, createdInfos);
            }
            finally
            {
                // As in the other write actions, this runs after every return above, including the
                // LanguageCode 400.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Create or replaces a language
        /// </summary>
        /// <param name="languageId">Unique identifier of the language to create a replace</param>
        /// <param name="data">Data specifying the properties of the language to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("languages/{languageId}")]
        [Description("Create or replaces a language")]
        [SwaggerTag("Languages")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Language), Description = "Language replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Language), Description = "Language created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutLanguageCreateOrReplace([Description("Unique identifier of the language")] string languageId, [FromBody, Description("Data specifying the properties of the language to create or replace")] LanguageReplacementData data, [Description("Related transaction")] string transactionId = null)
        {
            // PUT on the item route both creates and replaces; which status goes back depends only
            // on the callback, not on the returned object.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                bool exists = false;

                IAdminApi api = GetAdminApi();
                Language createdInfos = null;
                try
                {
                    // The languageId from the URL is passed in together with the replacement body;
                    // a non-null callback argument marks the language as already existing.
                    createdInfos = api.CreateOrReplaceLanguage(User.Identity.Name, transactionId,languageId, data, (options) =>
                    {
                        exists = options != null;
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("Language", ex);
                    return BadRequest(ModelState);
                }
                catch (UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                // For example, PUT languages/L1 for which the API reports an existing entry gives
                // 200 with the replaced language; otherwise the caller gets 201.
                if (exists)
                    return Ok(createdInfos);

                // The Location header is built from createdInfos.Id, not from the languageId in
                // the URL, so it points at whatever Id the API returned for the new language.
                return CreatedAtRoute<Language>(nameof(AdminController) + "Get" + nameof(Language), new { languageId = createdInfos.Id }, createdInfos);
            }
            finally
            {
                // The cleanup runs on every exit path here as well, so data is passed to
                // ApiHelper.RemoveModifiedProperties whether the language was replaced, created,
                // or rejected with 400 or 403.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }
    }
}
