namespace Belnolia.Client
{
    /// <summary>
    /// A team of the logged-in agent and whether the agent works in it now
    /// </summary>
    public class TeamInfo
    {
        public TeamInfo(string teamId, bool active, string description)
        {
            TeamId = teamId;
            Active = active;
            Description = description;
        }

        /// <summary>
        /// Takes the activity and description chosen for the team
        /// </summary>
        public void InternalRefresh(bool active, string description)
        {
            Active = active;
            Description = description;
        }

        public string TeamId { get; private set; }
        public bool Active { get; set; }
        public string Description { get; private set; }
    }
}
