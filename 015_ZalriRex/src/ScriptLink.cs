using System;

namespace ZalriRex
{
    /// <summary>
    /// One link of a script page: its title, the page it leads to and the action it runs.
    /// </summary>
    public class ScriptLink
    {
        public string Title { get; set; }
        public string TargetPage { get; set; }
        public ScriptAction ScriptAction { get; set; }
        public string ActionParam { get; set; }
    }
}
