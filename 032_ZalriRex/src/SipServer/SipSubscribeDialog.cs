/*
 * Manages the event subscriptions that share one SUBSCRIBE or REFER dialog, at most one per event
 * class, plus a process-wide list of subscriptions. Incoming SUBSCRIBE or REFER transactions,
 * NOTIFYs and failures look up the dialog's entry by event class under a lock and then create,
 * refresh, hand on or remove it; removal reports to the core and, when the last entry goes, ends
 * the dialog. A background thread started by the static constructor repeatedly asks the head of
 * the global list to check its validity. The dialog's map is locked before the global list, whose
 * lock guards only list operations.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Threading;
#endregion

namespace ZalriRex.SipServer
{
    public class SipSubscribeDialog : SipBaseDialog
    {

        /// <summary>
        /// Kept sorted by Subscription's own comparison, because AddSubscriptionToGlobal inserts at
        /// the BinarySearch position; the verifier reads only index 0.
        /// </summary>
        private static List<Subscription> m_AllSubscriptions;
        private static ControlledThread m_Verifier;

        static SipSubscribeDialog()
        {
            m_AllSubscriptions = new List<Subscription>();

            // Started once per process by the static constructor, so the verifier runs from the
            // first use of this class.
            m_Verifier = new ControlledThread(new ControlledThreadStart(Verify), "Subscription verifier", System.Threading.ThreadPriority.AboveNormal);
            m_Verifier.Start();
        }

        /// <summary>
        /// One subscription per event class in this dialog; SortedList.Add throws on a duplicate
        /// key, so creation paths look the class up first.
        /// </summary>
        private SortedList<string, Subscription> m_Subscriptions = new SortedList<string, Subscription>();

        

        /// <summary>
        /// A dialog can be built from a SUBSCRIBE and its response, from a SUBSCRIBE and a NOTIFY,
        /// or from an existing INVITE dialog.
        /// </summary>
        public SipSubscribeDialog(UACore core, SipRequest SubscribeRequest, SipResponse SubscribeResponse)
            : base(core, SubscribeRequest, SubscribeResponse)
        {
        }

        public SipSubscribeDialog(UACore core, SipRequest SubscribeRequest, SipRequest NotifyRequest)
            : base(core, SubscribeRequest, NotifyRequest)
        {
        }

        public SipSubscribeDialog(SipDialog inviteDialog)
            : base(inviteDialog)
        {
        }


        public static bool Match(SipRequest SubscribeRequest, SipResponse SubscribeResponse)
        {
            // A response belongs to a SUBSCRIBE when the Call-ID, the From tag and the full CSeq
            // text, number and method, are equal.
            return ((SubscribeRequest.SipHeaders.CallID.Value.Equals(SubscribeResponse.SipHeaders.CallID.Value)) &&
                (SubscribeRequest.SipHeaders.From.Parameters.Tag.Equals(SubscribeResponse.SipHeaders.From.Parameters.Tag)) &&
                (SubscribeRequest.SipHeaders.CSeq.ToString().Equals(SubscribeResponse.SipHeaders.CSeq.ToString())));
        }

        public static bool Match(SipRequest SubscribeRequest, SipRequest NotifyRequest)
        {
            // A NOTIFY travels the other way, so its To tag is compared with the SUBSCRIBE's From
            // tag, and its Event header must match.
            return ((SubscribeRequest.SipHeaders.CallID.Value.Equals(NotifyRequest.SipHeaders.CallID.Value)) &&
                (SubscribeRequest.SipHeaders.From.Parameters.Tag.Equals(NotifyRequest.SipHeaders.To.Parameters.Tag)) &&
                (SubscribeRequest.SipHeaders.Event.Match(NotifyRequest.SipHeaders.Event)));
        }

        public static string GetDialogId(SipRequest SubscribeRequest, SipMessage ResponseOrNotify)
        {
            try
            {
                string CallId;
                string FromTag;
                string ToTag;

                // For a received SUBSCRIBE both tags come from the second message's From and To;
                // for a sent one the other tag comes from a NOTIFY's From or a response's To, and
                // the last tag from the SUBSCRIBE's From.
                if (SubscribeRequest.IsReceived)
                {
                    CallId = SubscribeRequest.SipHeaders.CallID.ToString();
                    FromTag = ResponseOrNotify.SipHeaders.From.Parameters.Tag;
                    ToTag = ResponseOrNotify.SipHeaders.To.Parameters.Tag;
                }
                else
                {
                    CallId = SubscribeRequest.SipHeaders.CallID.ToString();
                    FromTag = (ResponseOrNotify is SipRequest) ? ResponseOrNotify.SipHeaders.From.Parameters.Tag : ResponseOrNotify.SipHeaders.To.Parameters.Tag;
                    ToTag = SubscribeRequest.SipHeaders.From.Parameters.Tag;
                }

                return CallId + FromTag + ToTag;
            }
            catch
            {
                // A missing header or tag throws and yields a null key.
                return null;
            }
        }

        public static string GetDialogId(SipMessage message)
        {
            // Tags are swapped for sent messages so that the other party's tag comes first whether
            // the message was received or sent.
            if (message.SipHeaders.To.Parameters.Tag != null)
                if (message.IsReceived)
                    return message.SipHeaders.CallID.ToString() + message.SipHeaders.From.Parameters.Tag + message.SipHeaders.To.Parameters.Tag;
                else
                    return message.SipHeaders.CallID.ToString() + message.SipHeaders.To.Parameters.Tag + message.SipHeaders.From.Parameters.Tag;
            else
                return null;
        }

        
        public void ProcessSubscription(SipRequest subscribeRequest, SipResponse subscribeResponse)
        {
            Subscription Subscription = null;
            string EventClass;

            // REFER always maps to the "refer" class; SUBSCRIBE uses the canonical form of its
            // Event header; any other method is logged and ignored.
            if (subscribeRequest.RequestLine.Method == SipRequest.Method.REFER)
            {
                EventClass = "refer";
            }
            else if (subscribeRequest.RequestLine.Method == SipRequest.Method.SUBSCRIBE)
            {
                EventClass = subscribeRequest.SipHeaders.Event.CanonicalForm;
            }
            else
            {
                SipDialog.Monitoring.Log("Subscription being established by unknown method(not REFER, not SUBSCRIBE)!", "SipDialog");
                return;
            }

            // The same tag string goes to Lock and to its matching Unlock in finally, so the map
            // is released even if processing throws.
            UACore.Lock(m_Subscriptions, "C044E066-93E7-4A1A-838B-54B61082AC19", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                // An existing entry is taken out of the global list before Refresh and put back
                // after it, so its place in the sorted list follows the refreshed state.
                if (m_Subscriptions.TryGetValue(EventClass, out Subscription))
                {
                    RemoveSubscriptionFromGlobal(Subscription);
                    Subscription.Refresh(subscribeResponse);
                    AddSubscriptionToGlobal(Subscription);
                }
                else
                {
                    Subscription = new Subscription(this, subscribeRequest, subscribeResponse);
                    AddSubscription(Subscription);
                }

                // For the Subscriber role a NOTIFY with the current state goes out at once; a
                // validity of 0 then removes the subscription right after that NOTIFY.
                if (Subscription.Role == SubscriptionRole.Subscriber)
                {
                    NotifyState(Subscription);

                    if (Subscription.Validity == 0)
                    {
                        RemoveSubscription(Subscription);
                    }
                }
            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "C044E066-93E7-4A1A-838B-54B61082AC19");
            }
        }

        public void NotificationFailed(SipRequest notifyRequest, SipResponse notifyResponse)
        {
            Subscription Subscription = null;
            string EventClass = notifyRequest.SipHeaders.Event.CanonicalForm;

            UACore.Lock(m_Subscriptions, "2BF89126-8CFF-4CF8-A8FF-ADC6B413F478", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                // A failed NOTIFY removes the subscription for that event class; nothing happens
                // if none exists.
                if (m_Subscriptions.TryGetValue(EventClass, out Subscription))
                {
                    RemoveSubscription(Subscription);
                }
            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "2BF89126-8CFF-4CF8-A8FF-ADC6B413F478");
            }
        }

        public void SubscribeFailed(SipRequest subscribeRequest, SipResponse subscribeResponse)
        {
            Subscription Subscription = null;
            string EventClass = subscribeRequest.SipHeaders.Event.CanonicalForm;

            UACore.Lock(m_Subscriptions, "B22FAECE-9A52-4C61-B7FA-05B71CDA5743", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                if (m_Subscriptions.TryGetValue(EventClass, out Subscription))
                {
                    // As with a failed NOTIFY, a failed SUBSCRIBE only drops the matching entry.
                    RemoveSubscription(Subscription);
                }
            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "B22FAECE-9A52-4C61-B7FA-05B71CDA5743");
            }
        }

        public void ProcessNotification(SipRequest notifyRequest)
        {
            Subscription Subscription = null;
            string EventClass = notifyRequest.SipHeaders.Event.CanonicalForm;

            UACore.Lock(m_Subscriptions, "F2C39722-D098-4E26-8BCE-B07F7CE38C81", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                if (m_Subscriptions.TryGetValue(EventClass, out Subscription))
                {
                    Subscription.ProcessNotification(notifyRequest);
                }
                else
                {
                    // A NOTIFY with no matching subscription is only logged, unlike the overload
                    // below, which creates one.
                    SipDialog.Monitoring.Log("Could not find a valid subscription while processing notification", MonitoringLevel.Warning);
                }
            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "F2C39722-D098-4E26-8BCE-B07F7CE38C81");
            }

        }

        public void ProcessNotification(SipRequest subscribeRequest, SipRequest notifyRequest)
        {
            Subscription Subscription = null;
            string EventClass = notifyRequest.SipHeaders.Event.CanonicalForm;

            UACore.Lock(m_Subscriptions, "D586C5BF-34A1-4573-89AE-1C0FA3597C0E", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                if (m_Subscriptions.TryGetValue(EventClass, out Subscription))
                {
                    Subscription.ProcessNotification(notifyRequest);
                }
                else
                {
                    // The first NOTIFY for an unknown event class creates the subscription from
                    // the SUBSCRIBE and this NOTIFY, registers it and then processes the NOTIFY.
                    Subscription = new Subscription(this, subscribeRequest, notifyRequest);
                    AddSubscription(Subscription);

                    Subscription.ProcessNotification(notifyRequest);
                }
            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "D586C5BF-34A1-4573-89AE-1C0FA3597C0E");
            }
        }



        public void NotifyState(Subscription sub)
        {
            // Initiate builds the in-dialog request; Allow-Events is added only when the core
            // lists supported packages, and the subscription then fills in the event-specific
            // parts.
            SipRequest Request = Initiate(SipRequest.Method.NOTIFY, null, null);
            if (!string.IsNullOrEmpty(UACore.SupportedEventPackages)) Request.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
            sub.PrepareRequest(Request);
            m_Core.Process(Request);
        }

        public void RefreshSubscription(Subscription sub)
        {
            SipRequest Request = Initiate(SipRequest.Method.SUBSCRIBE, null, null);
            if (!string.IsNullOrEmpty(UACore.SupportedEventPackages)) Request.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
            Request.SipHeaders.Event = new EventHeader(sub.EventClass);
            // Each refresh asks for a 60-second lifetime, with the Event header taken from the
            // subscription's class.
            Request.SipHeaders.Expires = 60;
            m_Core.Process(Request);
        }

        public void SubscriptionExpired(Subscription sub)
        {
            UACore.Lock(m_Subscriptions, "63209FE4-5644-482D-AF83-F0826EDDA512", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                // A subscription already removed, for instance by a failure path, is skipped so it
                // is not notified or reported twice.
                if ( !m_Subscriptions.ContainsKey(sub.EventClass))
                {
                    return;
                }

                if (sub.Role == SubscriptionRole.Subscriber)
                {
                    NotifyState(sub);
                }

                RemoveSubscription(sub);

            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "63209FE4-5644-482D-AF83-F0826EDDA512");
            }

        }

        public void NotificationReceived(Subscription sub)
        {
            m_Core.NotificationReceived(sub);
        }

        public Subscription GetSubscription(string eventClass)
        {
            Subscription Subscription = null;
            UACore.Lock(m_Subscriptions, "7581DB88-37AC-40CC-9FBB-6EF46CCB2E8D", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                // Returns null when the dialog has no subscription of that class.
                m_Subscriptions.TryGetValue(eventClass, out Subscription);
                return Subscription;
            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "7581DB88-37AC-40CC-9FBB-6EF46CCB2E8D");
            }
        }

        /// <summary>
        /// BinarySearch returns the bitwise complement of the insert point when there is no match.
        /// If an equal entry exists the result is non-negative and is used as the insert point
        /// directly.
        /// </summary>
        private static void AddSubscriptionToGlobal(Subscription sub)
        {
            UACore.Lock(m_AllSubscriptions, "7581DB88-37AC-40CC-9FBB-6EF46CCB2E8D", "ZalriRex.SipServer.SipSubscribeDialog.m_AllSubscriptions");
            try
            {
                int CompImpIdx = m_AllSubscriptions.BinarySearch(sub);
                // Example: with three entries and the new one sorting between the second and the
                // third, BinarySearch returns ~2, which is -3, and the insert index becomes 2.
                if (CompImpIdx < 0) CompImpIdx = ~CompImpIdx;
                m_AllSubscriptions.Insert(CompImpIdx,sub);
            }
            finally
            {
                UACore.Unlock(m_AllSubscriptions, "7581DB88-37AC-40CC-9FBB-6EF46CCB2E8D");
            }
        }

        /// <summary>
        /// Scans the whole list from the end to find entries with the same Key.
        /// </summary>
        private static void RemoveSubscriptionFromGlobal(Subscription sub)
        {
            UACore.Lock(m_AllSubscriptions, "6C770BE5-A62A-4218-A56B-CA7289FCA5DF", "ZalriRex.SipServer.SipSubscribeDialog.m_AllSubscriptions");
            try
            {
                // Walking backwards lets RemoveAt run without skipping the entry that shifts into
                // the freed slot; every entry with an equal Key is removed.
                for (int index = m_AllSubscriptions.Count - 1; index >= 0; index--)
                {
                    if (m_AllSubscriptions[index].Key.Equals(sub.Key))
                    {
                        m_AllSubscriptions.RemoveAt(index);
                    }
                }

            }
            finally
            {
                UACore.Unlock(m_AllSubscriptions, "6C770BE5-A62A-4218-A56B-CA7289FCA5DF");
            }
        }

        private static void Verify(ControlledThread owner)
        {
            Subscription currentSub = null;

            // Runs one pass each time owner.Wait(1000) returns true and stops once it returns
            // false.
            while (owner.Wait(1000))
            {
                // Any exception ends the current pass but not the thread.
                try
                {
                    UACore.Lock(m_AllSubscriptions, "42F59DD4-D771-4248-ABB5-54C25622238B", "ZalriRex.SipServer.SipSubscribeDialog.m_AllSubscriptions");
                    try
                    {
                        // Only the head is read under the lock; CheckValidity is then called with
                        // no lock held.
                        if (m_AllSubscriptions.Count > 0)
                            currentSub = m_AllSubscriptions[0];
                        else
                            currentSub = null;
                    }
                    finally
                    {
                        UACore.Unlock(m_AllSubscriptions, "42F59DD4-D771-4248-ABB5-54C25622238B");
                    }

                    // While the head reports invalid, the head is read again; the loop ends only
                    // when the head reports valid or the list is empty.
                    while (currentSub != null && !currentSub.CheckValidity())
                    {
                        UACore.Lock(m_AllSubscriptions, "EA028505-6531-423A-9859-1C420C3F2FA7", "ZalriRex.SipServer.SipSubscribeDialog.m_AllSubscriptions");
                        try
                        {
                            if (m_AllSubscriptions.Count > 0)
                                currentSub = m_AllSubscriptions[0];
                            else
                                currentSub = null;
                        }
                        finally
                        {
                            UACore.Unlock(m_AllSubscriptions, "EA028505-6531-423A-9859-1C420C3F2FA7");
                        }
                    }
                }
                catch
                {
                }
            }
        }


        private void AddSubscription(Subscription subs)
        {
            UACore.Lock(m_Subscriptions, "778F0994-BA74-4ACA-B2DC-7A0583A9AEE4", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                // The entry goes into the dialog map first, then into the global list, and then
                // the core is told; Add throws if the class is already present, and the finally
                // still unlocks.
                m_Subscriptions.Add(subs.EventClass, subs);
                AddSubscriptionToGlobal(subs);
                
                m_Core.SubscriptionAdded(subs);
            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "778F0994-BA74-4ACA-B2DC-7A0583A9AEE4");
            }
        }

        private void RemoveSubscription(Subscription sub)
        {
            UACore.Lock(m_Subscriptions, "F1B1959E-D70D-4774-B8BE-FB53671E4FCC", "ZalriRex.SipServer.SipSubscribeDialog.m_Subscriptions");
            try
            {
                // The entry leaves the map, the core is told, and then the entry leaves the global
                // list, in that order; once the map is empty, the core is told the whole subscribe
                // dialog has ended.
                m_Subscriptions.Remove(sub.EventClass);

                m_Core.SubscriptionTerminated(sub);
                RemoveSubscriptionFromGlobal(sub);
                if (!(m_Subscriptions.Count > 0))
                {
                    m_Core.SubscribeDialogTerminated(this);
                }
            }
            finally
            {
                UACore.Unlock(m_Subscriptions, "F1B1959E-D70D-4774-B8BE-FB53671E4FCC");
            }
        }
    }
}
