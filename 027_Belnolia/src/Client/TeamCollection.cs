using System.Collections.ObjectModel;

namespace Belnolia.Client
{
    /// <summary>
    /// The agent's teams, by position or by team id
    /// </summary>
    public class TeamCollection : KeyedCollection<string, TeamInfo>
    {
        protected override string GetKeyForItem(TeamInfo item)
        {
            return item.TeamId;
        }
    }
}
