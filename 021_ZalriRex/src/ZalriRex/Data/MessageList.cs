using System;
using System.Globalization;

namespace ZalriRex.Data
{
    /// <summary>
    /// Numbered log messages of one kind (errors, informations, monitoring messages). The texts
    /// are not part of this build: a message is given as its kind and number, so the log line
    /// still tells which message was meant.
    /// </summary>
    public class MessageList
    {
        public enum MessageListType
        {
            Error,
            Info,
            MonitoringMessages
        }

        private MessageListType m_Type;

        public MessageList(MessageListType type)
        {
            m_Type = type;
        }

        public MessageListType Type
        {
            get { return m_Type; }
        }

        public string Message(int id)
        {
            return "[" + m_Type.ToString() + " " + id.ToString(CultureInfo.InvariantCulture) + "]";
        }

        /// <summary>
        /// Message named by a member of a message enum (StateMachineMessages): its value is the
        /// number.
        /// </summary>
        public string Message(Enum id)
        {
            return Message(Convert.ToInt32(id, CultureInfo.InvariantCulture));
        }

        public string GetMessageText(int id)
        {
            return Message(id);
        }
    }
}
