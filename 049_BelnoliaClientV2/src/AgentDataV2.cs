/*
 * Declares the callback signatures for an AgentDataV2 changing or being removed.
 */
using BelnoliaServerLib;

namespace Belnolia.ClientV2
{
    public delegate void AgentDataChangedDelegateV2(AgentDataV2 agent);
    public delegate void AgentDataRemoveDelegateV2(string agentId);
}
