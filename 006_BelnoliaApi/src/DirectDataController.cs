using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Web.Http;
using Belnolia.Application.DirectData;

namespace Belnolia.Api
{
    /// <summary>
    /// Controller giving direct access to campaign data records
    /// </summary>
    [Version(2016, 230)]
    [RoutePrefix("directdata")]
    [BelnoliaAuthorize(ApiKeys = "directData")]
    public class DirectDataController : ApiController, IApiInterface
    {

        /// <summary>
        /// Cached per controller instance. Web API normally creates a controller for each request,
        /// so this field is resolved again on every call rather than shared between requests.
        /// </summary>
        private IBelnoliaDirectDataApi m_BelnoliaContextDataApi = null;

        /// <summary>
        /// Resolves the direct data API from the application stored in the configuration
        /// properties. Returns false only if that lookup throws, and every action then answers 400
        /// Bad Request.
        /// </summary>
        private bool Prepare()
        {
            // The "as" cast yields null if the property holds some other type. The resulting null
            // dereference below is caught by the try block and turns into a false return.
            ApiApplication application = this.RequestContext.Configuration.Properties["ApiApplication"] as ApiApplication;

            if (m_BelnoliaContextDataApi == null)
            {
                try
                {
                    // Any exception here, including a missing ApiManager, is logged under the
                    // controller type name and reported as failure rather than propagated.
                    m_BelnoliaContextDataApi = application.ApiManager.DirectDataApi;
                }
                catch (Exception ex)
                {
                    ApiAddOn.Monitoring.Log(ex, GetType().Name);
                    return false;
                }
            }
            return true;
        }

        // GET
        /// <summary>
        /// Gets all data sources
        /// </summary>
        /// <returns></returns>
        [Route("")]
        public IHttpActionResult Get()
        {
            if (!Prepare())
                return BadRequest();
            // Only the campaign identifier and description of each source are exposed. Any other
            // data source fields stay server side.
            DirectDataSourcesDefinition sources = m_BelnoliaContextDataApi.GetDataSources();
            return Ok(sources.Sources.Select(
                            (src) => new
                            {
                                campaignId = src.CampaignId,
                                description = src.Description
                            }));
        }

        // GET
        /// <summary>
        /// Gets all available fields of a given campaign
        /// </summary>
        /// <param name="campaignId">Campaign identifier</param>
        /// <returns></returns>
        [Route("{campaignId}")]
        public IHttpActionResult Get(string campaignId)
        {
            if (!Prepare())
                return BadRequest();
            DirectDataSchemaDefinition schema = m_BelnoliaContextDataApi.GetDataSchema(campaignId);
            if (schema == null)
                return NotFound();
            // Each column is projected into a fixed JSON shape. A negative MaxLength is reported
            // as 2000000, so clients always see a positive bound; 50 stays 50, while -1 becomes
            // 2000000.
            return Ok(schema.Columns.Select(
                (col) => new
                {
                    columnName = col.ColumnName,
                    dataType = col.DataType,
                    isNullable = col.IsNullable ? "YES" : "NO",
                    maxLength = col.MaxLength < 0 ? 2000000 : col.MaxLength,
                    columnDefault = col.DefaultValue
                }));
        }

        // POST
        /// <summary>
        /// Search data records
        /// </summary>
        /// <param name="query">Filter and optional columns</param>
        /// <returns></returns>
        [Route("")]
        public IHttpActionResult Post([FromBody]QueryFilterModel query)
        {
            // Only with POST !!
            if (!Prepare())
                return BadRequest();

            // A missing or unparseable body leaves query null, so the member access throws before
            // the search runs. The filter and columns are passed through unchanged.
            return Ok(m_BelnoliaContextDataApi.SearchDataRecord(query.campaignId, query.filter, query.columns));
        }

        // GET
        /// <summary>
        /// Gets all potential qualifications of a given campaign
        /// </summary>
        /// <param name="campaignId">Campaign identifier</param>
        /// <returns></returns>
        [Route("{campaignId}/qualifications")]
        public IHttpActionResult GetQualifications(string campaignId)
        {
            if (!Prepare())
                return BadRequest();
            // A null result means the campaign is unknown and maps to 404. An empty list is still
            // returned as 200 with an empty array.
            DirectDataQualificationsDefinition qualifications = m_BelnoliaContextDataApi.GetQualifications(campaignId);
            if (qualifications == null)
                return NotFound();

            return Ok(qualifications.Qualifications.Select(
                (q) => new
                {
                    qualificationId = q.QualificationId,
                    parentId = q.ParentId,
                    description = q.Description,
                    positive = q.Positive,
                    argued = q.Argued
                }));
        }

        // GET
        /// <summary>
        /// Gets a single item based on its campaign and internal contact identifier
        /// </summary>
        /// <param name="campaignId">Campaign identifier</param>
        /// <param name="internalId">Internal contact identifier</param>
        /// <returns></returns>
        [Route("{campaignId}/{internalId}")]
        public IHttpActionResult Get(string campaignId, string internalId)
        {
            if (!Prepare())
                return BadRequest();
            // The record is returned as produced by the API, without projection, so its shape
            // follows the campaign schema.
            dynamic record = m_BelnoliaContextDataApi.GetDataRecord(campaignId, internalId);
            if (record == null)
                return NotFound();
            return Ok(record);
        }

        // POST
        /// <summary>
        /// Updates the given data row.
        /// Special properties:
        ///  - store = shortid to dms store
        /// </summary>
        /// <param name="campaignId">Campaign identifier</param>
        /// <param name="internalId">Internalid as </param>
        /// <param name="data">Data as specified by the <paramref name="campaignId"/></param>
        /// <returns></returns>
        [Route("{campaignId}/{internalId}")]
        public IHttpActionResult Post(string campaignId, string internalId, [FromBody]ExpandoObject data)
        {
            if (!Prepare())
                return BadRequest();
            // POST, PUT and PATCH on this route all make the same UpdateDataRecord call, so they
            // share identical semantics. There is no distinction between full replacement and
            // partial update here.
            dynamic result = m_BelnoliaContextDataApi.UpdateDataRecord(campaignId, internalId, data);
            return Ok(result);
        }

        // PUT
        /// <summary>
        /// Updates the given data row.
        /// Special properties:
        ///  - store = shortid to dms store
        /// </summary>
        /// <param name="campaignId">Campaign identifier</param>
        /// <param name="internalId">Internalid as </param>
        /// <param name="data">Data as specified by the <paramref name="campaignId"/></param>
        /// <returns></returns>
        [Route("{campaignId}/{internalId}")]
        public IHttpActionResult Put(string campaignId, string internalId, [FromBody]ExpandoObject data)
        {
            if (!Prepare())
                return BadRequest();
            dynamic result = m_BelnoliaContextDataApi.UpdateDataRecord(campaignId, internalId, data);
            return Ok(result);
        }

        // PATCH
        /// <summary>
        /// Updates the given data row.
        /// Special properties:
        ///  - store = shortid to dms store
        /// </summary>
        /// <param name="campaignId">Campaign identifier</param>
        /// <param name="internalId">Internalid as </param>
        /// <param name="data">Data as specified by the <paramref name="campaignId"/></param>
        /// <returns></returns>
        [Route("{campaignId}/{internalId}")]
        public IHttpActionResult Patch(string campaignId, string internalId, [FromBody]ExpandoObject data)
        {
            if (!Prepare())
                return BadRequest();
            dynamic result = m_BelnoliaContextDataApi.UpdateDataRecord(campaignId, internalId, data);
            return Ok(result);
        }


        // POST
        /// <summary>
        /// Insert a new data row.
        /// Caller is to define columns it wants to create and also internalid, as only the caller has this information.
        /// </summary>        
        /// <param name="campaignId">Campaign identifier</param>
        /// <param name="data">Data as specified by the <paramref name="campaignId"/></param>
        /// <returns></returns>
        [Route("{campaignId}")]
        public IHttpActionResult Post(string campaignId, [FromBody] ExpandoObject data)
        {
            if (!Prepare())
                return BadRequest();
            // The internal identifier is produced by CreateDataRecord and becomes the last segment
            // of the Location header.
            string internalId;
            var result = m_BelnoliaContextDataApi.CreateDataRecord(campaignId, out internalId, data);
            // A trailing slash is guaranteed before resolving the relative URI. Without it, the
            // campaign segment would be replaced instead of extended. For example, /directdata/c1
            // plus id 42 gives /directdata/c1/42 rather than /directdata/42. Only the path is kept
            // when a slash is added, so the query string is dropped in that case.
            return Created(new Uri(this.Request.RequestUri.AbsolutePath.EndsWith("/") ? this.Request.RequestUri : new Uri(this.Request.RequestUri, this.Request.RequestUri.AbsolutePath + "/"), internalId), result);
        }

    }

    /// <summary>
    /// Helper class to include query definition in the form of a 'filter and column' specification
    /// </summary>
    [Serializable]
    public class QueryFilterModel
    {
        /// <summary>
        /// The lowercase field names match the JSON property names that clients send in the search
        /// body.
        /// </summary>
        [DataMember]
        public string campaignId;
        [DataMember]
        public ExpandoObject filter;
        [DataMember]
        public string[] columns;
    }

    
}
