/*
 * Maps HTTP routes under history/contacts for listing contacts, reading one contact, and reading a
 * contact's recordings and transcriptions or posting a new transcription. None of the actions
 * reads its arguments or calls any other code. The list route answers 200 with an empty list, and
 * every other route answers 404. The controller keeps no fields, so calls share no state and can
 * come in any order. The ResponseType and SwaggerResponse attributes only describe the declared
 * success type and a 500 carrying an Exception for API documentation; the code never builds those
 * values.
 */
using Belnolia.Api.Annotations;
using Belnolia.Api.Filters;
using Belnolia.Api.Models.History;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

namespace Belnolia.Api
{
    /// <summary>
    /// Unlike the direct data controller, the authorize attribute here gives no ApiKeys value.
    /// </summary>
    [Version(2016, 230)]
    [RoutePrefix("history/contacts")]
    [BelnoliaAuthorize]
    [Description("Historical contacts handling")]
    public class HistoryContactsController : ApiController, IApiInterface
    {
        /// <summary>
        /// Gets the conversations list
        /// </summary>
        /// <param name="fromMarker"></param>
        /// <returns></returns>
        [Route("")]
        [Description("Gets a list of contacts")]
        [ResponseType(typeof(Models.List<HistoryContactSummary>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetConversationsList([Description("Marker"), DefaultValue(null)]string fromMarker = null)
        {
            // fromMarker is never read, so every call, with or without a marker, gets the same
            // empty Models.List of HistoryContactSummary.
            return this.Ok(new Models.List<HistoryContactSummary>());
        }

        /// <summary>
        /// Gets a contact info
        /// </summary>
        /// <param name="contactId"></param>
        /// <returns></returns>
        [Route("{contactId}")]
        [Description("Gets a contact")]
        [ResponseType(typeof(HistoryContactSummary))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetContact(string contactId)
        {
            // Any contactId, including null or empty, gets 404, even though the declared response
            // type is HistoryContactSummary.
            return this.NotFound();
        }

        /// <summary>
        /// Gets a contact recordings
        /// </summary>
        /// <param name="contactId"></param>
        /// <returns></returns>
        [Route("{contactId}/recordings")]
        [Description("Gets a list of contact recording information")]
        [ResponseType(typeof(Models.List<ContactRecording>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetContactRecordings(string contactId)
        {
            // The contact is not looked up, so even a list request for recordings answers 404
            // rather than an empty list.
            return this.NotFound();
        }

        /// <summary>
        /// Gets a contact recording
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="recordingId"></param>
        /// <returns></returns>
        [Route("{contactId}/recordings/{recordingId}")]
        [Description("Gets a contact recording information")]
        [ResponseType(typeof(ContactRecording))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetContactRecording(string contactId, string recordingId)
        {
            // Neither contactId nor recordingId is read; every pair gets 404.
            return this.NotFound();
        }

        /// <summary>
        /// Gets a contact transcriptions
        /// </summary>
        /// <param name="contactId"></param>
        /// <returns></returns>
        [Route("{contactId}/transcriptions")]
        [Description("Gets a list of contact transcriptions")]
        [ResponseType(typeof(Models.List<ContactTranscription>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetContactTranscriptions(string contactId)
        {
            // As with recordings, the transcription list answers 404 for every contactId instead
            // of an empty list.
            return this.NotFound();
        }

        /// <summary>
        /// Adds a new transcription to a contact
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="transcriptionPayload"></param>
        /// <returns></returns>
        [Route("{contactId}/transcriptions")]
        [Description("Adds a new transcription to a contact")]
        [ResponseType(typeof(ContactTranscription))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult PostContactTranscription(string contactId, [FromBody]ContactTranscriptionPayload transcriptionPayload)
        {
            // transcriptionPayload is bound from the body but never read or stored, so posting
            // creates nothing and the response is 404, not 201.
            return this.NotFound();
        }

        /// <summary>
        /// Gets a contact transcription
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="transcriptionId"></param>
        /// <returns></returns>
        [Route("{contactId}/transcriptions/{transcriptionId}")]
        [Description("Gets a contact transcription")]
        [ResponseType(typeof(ContactTranscription))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception))]
        public IHttpActionResult GetContactTranscription(string contactId, string transcriptionId)
        {
            // Both identifiers are ignored and the response is always 404.
            return this.NotFound();
        }
    }
}
