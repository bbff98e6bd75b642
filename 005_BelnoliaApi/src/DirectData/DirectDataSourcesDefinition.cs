using System;
using System.Collections.Generic;

namespace Belnolia.Api
{
    /// <summary>
    /// The data sources open to the direct data API: one per active campaign with a database.
    /// </summary>
    [Serializable]
    public class DirectDataSourcesDefinition
    {
        [Serializable]
        public class DirectDataSourceDefinition
        {
            public string CampaignId { get; set; }
            public string DatabaseName { get; set; }
            public string TableName { get; set; }
            public string Description { get; set; }
        }

        public DirectDataSourcesDefinition(IEnumerable<DirectDataSourceDefinition> sources)
        {
            Sources = sources;
        }

        public IEnumerable<DirectDataSourceDefinition> Sources { get; private set; }
    }
}
