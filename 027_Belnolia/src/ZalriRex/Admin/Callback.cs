using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A callback planned in a campaign database: the contact, the agent it is targeted to and
    /// the time range it is to be dialed in
    /// </summary>
    public class Callback
    {
        public Callback(string id, string targetHandler, DateTime dialStartDate, DateTime dialEndDate)
        {
            Id = id;
            TargetHandler = targetHandler;
            DialStartDate = dialStartDate;
            DialEndDate = dialEndDate;
        }

        public string Id { get; private set; }
        public string TargetHandler { get; private set; }
        public DateTime DialStartDate { get; private set; }
        public DateTime DialEndDate { get; private set; }
    }
}
