/*
 * Holds a message-waiting summary for one subscription and converts it to and from a text NOTIFY
 * body. PrepareNotification writes the current state as three "Name: value" lines,
 * ProcessNotification parses an incoming body back into the same fields, and ToString produces the
 * same three lines as text. The public properties let other code set or read the account and
 * counts between those calls.
 */
#region Using Directives

using System;
using System.Text;

using ZalriRex.ApplicationServer;
#endregion

namespace ZalriRex.SipServer
{
    public class MessageSummaryEventHandler : BaseEventPackageHandler, ICtiMessageWaitingSubscription
    {
        internal static string Name = "message-summary";

        private bool m_MessagesWaiting;
        private string m_MessageAccount;
        private int m_NewVoiceMessages;
        private int m_OldVoiceMessages;
        private int m_UrgentNewVoiceMessages;
        private int m_UrgentOldVoiceMessages;

        public MessageSummaryEventHandler(Subscription sub)
            : base(sub)
        {
            // The account starts as the subscribed URI and every count starts at zero until a
            // notification or a setter changes them.
            m_MessageAccount = m_Subscription.SubscribeUri;
            m_MessagesWaiting = false;
            m_NewVoiceMessages = 0;
            m_OldVoiceMessages = 0;
            m_UrgentNewVoiceMessages = 0;
            m_UrgentOldVoiceMessages = 0;
        }

        #region ICtiMessageWaitingSubscription Members

        public bool MessagesWaiting
        {
            get
            {
                return m_MessagesWaiting;
            }
            set
            {
                m_MessagesWaiting = value;
            }
        }

        public string MessageAccount
        {
            get
            {
                return m_MessageAccount;
            }
            set
            {
                m_MessageAccount = value;
            }
        }

        public int NewVoiceMessages
        {
            get
            {
                return m_NewVoiceMessages;
            }
            set
            {
                m_NewVoiceMessages = value;
            }
        }

        public int OldVoiceMessages
        {
            get
            {
                return m_OldVoiceMessages;
            }
            set
            {
                m_OldVoiceMessages = value;
            }
        }

        public int UrgentNewVoiceMessages
        {
            get
            {
                return m_UrgentNewVoiceMessages;
            }
            set
            {
                m_UrgentNewVoiceMessages = value;
            }
        }

        public int UrgentOldVoiceMessages
        {
            get
            {
                return m_UrgentOldVoiceMessages;
            }
            set
            {
                m_UrgentOldVoiceMessages = value;
            }
        }

        #endregion

        #region BaseEventPackageHandler Members

        public override string EventPackageName
        {
            get
            {
                return Name;
            }
        }

        public override void PrepareNotification(SipRequest notifyRequest)
        {
            notifyRequest.SipHeaders.ContentType.Value = "application/simple-message-summary";

            string MsgSummBody = string.Empty;

            MsgSummBody += string.Format("Messages-Waiting: {0}\n", m_MessagesWaiting ? "yes" : "no");
            MsgSummBody += string.Format("Message-Account: {0}\n", m_MessageAccount);
            // Counts are written as new/old (urgent-new/urgent-old); with 2, 5, 1 and 0 the line
            // reads "Voice-Message: 2/5 (1/0)".
            MsgSummBody += string.Format("Voice-Message: {0}/{1} ({2}/{3})\n", m_NewVoiceMessages, m_OldVoiceMessages, m_UrgentNewVoiceMessages, m_UrgentOldVoiceMessages);

            notifyRequest.Body = Encoding.Default.GetBytes(MsgSummBody);
        }

        public override void ProcessNotification(SipRequest notifyRequest)
        {
            // Lines are split on '\n' alone; a '\r' left by CRLF line ends is removed by the Trim
            // calls below and does not affect the StartsWith tests.
            string[] MsgSummLines = UTF8Encoding.Default.GetString(notifyRequest.Body).Split('\n');
            string Value;
            for (int i = 0; i < MsgSummLines.Length; i++)
            {
                // Each line has its own try, so a malformed line is skipped and later lines are
                // still read; header names are matched without regard to case, and unknown lines
                // are ignored.
                try
                {
                    if (MsgSummLines[i].StartsWith("Messages-Waiting:", StringComparison.OrdinalIgnoreCase))
                    {
                        Value = MsgSummLines[i].Substring("Messages-Waiting:".Length).Trim();
                        // Any value other than "yes" in any letter case, including an empty one,
                        // clears the flag.
                        if (Value.Equals("yes", StringComparison.OrdinalIgnoreCase))
                            m_MessagesWaiting = true;
                        else
                            m_MessagesWaiting = false;
                    }
                    else if (MsgSummLines[i].StartsWith("Message-Account:", StringComparison.OrdinalIgnoreCase))
                    {
                        Value = MsgSummLines[i].Substring("Message-Account:".Length).Trim();
                        m_MessageAccount = Value;
                    }
                    else if (MsgSummLines[i].StartsWith("Voice-Message:", StringComparison.OrdinalIgnoreCase))
                    {
                        Value = MsgSummLines[i].Substring("Voice-Message:".Length).Trim();

                        //New/Old (Urgent-New/Urgent-Old)
                        string[] MessageParts = Value.Split(new char[] { '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);

                        if (MessageParts.Length == 4)
                        {
                            // Fields are assigned one by one, so if a later piece fails to parse,
                            // the counts already set from this line keep their new values.
                            m_NewVoiceMessages = int.Parse(MessageParts[0]);
                            m_OldVoiceMessages = int.Parse(MessageParts[1]);
                            m_UrgentNewVoiceMessages = int.Parse(MessageParts[2]);
                            m_UrgentOldVoiceMessages = int.Parse(MessageParts[3]);
                        }
                        else if (MessageParts.Length >= 2)
                        {
                            // With two or three pieces, such as "3/1", only the new and old counts
                            // are taken and the urgent counts are reset to zero; fewer than two
                            // pieces leaves all four unchanged.
                            m_NewVoiceMessages = int.Parse(MessageParts[0]);
                            m_OldVoiceMessages = int.Parse(MessageParts[1]);
                            m_UrgentNewVoiceMessages = 0;
                            m_UrgentOldVoiceMessages = 0;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public override string ToString()
        {
            // Builds the same three lines as PrepareNotification, returning them as text instead
            // of setting a body.
            string MsgSummBody = string.Empty;

            MsgSummBody += string.Format("Messages-Waiting: {0}\n", m_MessagesWaiting ? "yes" : "no");
            MsgSummBody += string.Format("Message-Account: {0}\n", m_MessageAccount);
            MsgSummBody += string.Format("Voice-Message: {0}/{1} ({2}/{3})\n", m_NewVoiceMessages, m_OldVoiceMessages, m_UrgentNewVoiceMessages, m_UrgentOldVoiceMessages);

            return MsgSummBody;
        }

        #endregion
    }
}
