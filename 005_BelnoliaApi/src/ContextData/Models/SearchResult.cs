using System;
using System.Collections.Generic;

namespace Belnolia.Api.ContextData.Models
{
    [Serializable]
    public class SearchResult
    {
        public IEnumerable<DataRecord> Records { get; set; }
    }
}
