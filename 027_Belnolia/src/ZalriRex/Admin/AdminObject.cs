using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// An admin object supervisors have rights on, through its group key
    /// </summary>
    public abstract class AdminObject
    {
        /// <summary>
        /// Identifier of the object
        /// </summary>
        public abstract string Id { get; set; }

        /// <summary>
        /// Position of the object in the groups tree: a supervisor sees the objects whose group
        /// key starts with his own
        /// </summary>
        public abstract string GroupKey { get; set; }
    }
}
