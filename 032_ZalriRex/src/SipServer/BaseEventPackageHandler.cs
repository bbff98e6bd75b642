/*
 * Picks and defines the handler that fills and reads the bodies of one subscription's NOTIFY
 * requests. GetHandler compares the subscription's event class, ignoring case, with each known
 * handler's Name and builds the first match, passing the SUBSCRIBE request only to the refer and
 * presence handlers. Subclasses supply the package name and the two body steps.
 */
#region Using Directives

using System;

using ZalriRex.ApplicationServer;
#endregion


namespace ZalriRex.SipServer
{
    public abstract class BaseEventPackageHandler : ICtiSubscriptionEventPackageHandler
    {
        protected Subscription m_Subscription;

        protected BaseEventPackageHandler(Subscription sub)
        {
            m_Subscription = sub;
        }

        public static BaseEventPackageHandler GetHandler(Subscription sub, SipRequest SubscribeRequest)
        {
            if (sub.EventClass.Equals(MessageSummaryEventHandler.Name, StringComparison.OrdinalIgnoreCase))
            {
                return new MessageSummaryEventHandler(sub);
            }
            else if (sub.EventClass.Equals(ReferEventHandler.Name, StringComparison.OrdinalIgnoreCase))
            {
                return new ReferEventHandler(sub, SubscribeRequest);
            }
            else if (sub.EventClass.Equals(PresenceEventHandler.Name, StringComparison.OrdinalIgnoreCase))
            {
                return new PresenceEventHandler(sub, SubscribeRequest);
            }
            // An event class that matches no handler yields null, so callers must check the
            // result.
            return null;
        }

        #region ICtiSubscriptionEventPackageHandler Members

        public abstract string EventPackageName
        {
            get;
        }

        public abstract void PrepareNotification(SipRequest notifyRequest);
        public abstract void ProcessNotification(SipRequest notifyRequest);

        #endregion
    }
}
