/*
 * Holds an inbound real-time total; the field starts as a new instance, so RealTime reads non-null
 * until null is assigned.
 */
using BelnoliaClientLink.Commons;
namespace Belnolia.ClientV2
{
    public class InboundTotal
    {
        public InboundRealTimeTotal RealTime
        {
            get { return m_RealTime; }
            set { m_RealTime = value; }
        }
        private InboundRealTimeTotal m_RealTime = new InboundRealTimeTotal();
        public InboundTotal() { }
    }
}
