/*
 * Holds one agent's availability state for a single media type: the available and no-pause flags,
 * an integer reason and an outbound restriction flag. Sequences of these objects are the payload
 * of the "@@Available" and "@@IndirectAvailable" triggers, sent by the SetAgentAvailable methods
 * and unpacked by the registered handlers.
 */
namespace ZalriRex.Dispatcher
{
    public class AgentMediaAvailability
    {
        private MediaType m_MediaType = default(MediaType);
        private bool m_Available = false;
        private bool m_NoPause = false;
        private int m_Reason = 0;
        /// <summary>
        /// Stays false unless the five-argument constructor or the setter assigns it.
        /// </summary>
        private bool m_RestrictOutbound = false;

        public AgentMediaAvailability(MediaType mediaType, bool available, bool noPause, int reason)
        {
            m_MediaType = mediaType;
            m_Available = available;
            m_NoPause = noPause;
            m_Reason = reason;
        }

        /// <summary>
        /// Runs the four-argument constructor first and then sets the outbound restriction, so both
        /// constructors fill the other four fields the same way.
        /// </summary>
        public AgentMediaAvailability(MediaType mediaType, bool available, bool noPause, int reason, bool restrictOutbound)
            : this(mediaType, available, noPause, reason)
        {
            m_RestrictOutbound = restrictOutbound;
        }

        public bool Available
        {
            get { return m_Available; }
            set { m_Available = value; }
        }

        public bool NoPause
        {
            get { return m_NoPause; }
            set { m_NoPause = value; }
        }

        public int Reason
        {
            get { return m_Reason; }
            set { m_Reason = value; }
        }

        public bool RestrictOutbound
        {
            get { return m_RestrictOutbound; }
            set { m_RestrictOutbound = value; }
        }

        public MediaType MediaType
        {
            get { return m_MediaType; }
            set { m_MediaType = value; }
        }
    }
}
