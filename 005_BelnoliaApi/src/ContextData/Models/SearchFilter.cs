using System;
using System.Collections.Generic;

namespace Belnolia.Api.ContextData.Models
{
    /// <summary>
    /// Search of context data records: values matched against fields, at most Limit records (0:
    /// no limit).
    /// </summary>
    [Serializable]
    public class SearchFilter
    {
        public FilterTypes FilterType { get; set; }

        public IEnumerable<string> Fields { get; set; }

        public IEnumerable<object> Values { get; set; }

        public int Limit { get; set; }
    }
}
