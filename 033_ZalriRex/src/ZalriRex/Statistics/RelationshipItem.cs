using System;
using ZalriRex.Data;

namespace ZalriRex.Statistics
    {
    /// <summary>
    /// The contact a contact is related to (a callback, a call in context...) and who related
    /// them, as the last ContactRelationship event gave it.
    /// </summary>
    [Serializable]
    public class RelationshipItem
        {
        public bool IsRelated { get; set; }
        public string RelationshipId { get; set; }
        public RelationTypes RelationshipType { get; set; }
        public OriginatorType OriginatorType { get; set; }
        public string OriginatorId { get; set; }
        }
    }
