/*
 * Declares the callback signatures for an agent's data changing or being removed by its ID.
 */
using System.Windows;
using System.Windows.Threading;
using BelnoliaServerLib;
using BelnoliaServerLib.Collections;


namespace Belnolia.ClientV2
{
    public delegate void AgentDataChangedDelegate(AgentData agent);
    public delegate void AgentDataRemoveDelegate(string agentId);
}
