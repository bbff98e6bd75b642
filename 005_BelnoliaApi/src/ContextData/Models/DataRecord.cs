using System;

namespace Belnolia.Api.ContextData.Models
{
    /// <summary>
    /// A context data record: its context (campaign), internal id, user and system data.
    /// </summary>
    [Serializable]
    public class DataRecord
    {
        public string ContextId { get; set; }

        public string InternalId { get; set; }

        public object UserData { get; set; }

        public object SystemData { get; set; }
    }
}
