namespace Belnolia.Api
{
    /// <summary>
    /// Direct access to the campaigns' contact data: sources, schema, qualifications and records.
    /// </summary>
    public interface IBelnoliaDirectDataApi
    {
        DirectDataSourcesDefinition GetDataSources();
        DirectDataSchemaDefinition GetDataSchema(string campaignId);
        DirectDataQualificationsDefinition GetQualifications(string campaignId);
        object CreateDataRecord(string campaignId, out string internalId, object data);
        object GetDataRecord(string campaignId, string internalId);
        object UpdateDataRecord(string campaignId, string internalId, object data);
        object SearchDataRecord(string campaignId, object filter, string[] columns = null);
    }
}
