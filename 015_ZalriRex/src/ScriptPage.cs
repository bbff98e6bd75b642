using System;
using System.Collections.Generic;

namespace ZalriRex
{
    /// <summary>
    /// A page of a campaign script; its properties are read by the &lt;%=CurrentPage.…%&gt; tags.
    /// </summary>
    public class ScriptPage
    {
        private List<ScriptLink> m_Links = new List<ScriptLink>();

        public string Id { get; set; }
        public string Title { get; set; }
        public List<ScriptLink> Links { get { return m_Links; } }
    }
}
