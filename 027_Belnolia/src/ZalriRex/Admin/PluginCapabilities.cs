using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// What a plugin of the agent's client takes part in (flags)
    /// </summary>
    [Flags]
    public enum PluginCapabilities
    {
        None = 0,
        SupervisionQueues = 1
    }
}
