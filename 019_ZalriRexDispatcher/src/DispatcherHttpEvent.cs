/*
 * Passes its event data unchanged to BaseSessionEvent and adds no members of its own.
 */
using System;
using ZalriRex.ApplicationServer;
using System.Timers;
using ZalriRex.Client;
namespace ZalriRex.Dispatcher
{
    public class DispatcherHttpEvent : BaseSessionEvent
    {
        public DispatcherHttpEvent(params Object[] eventData) :
            base(eventData)
        {
        }
    }
}
