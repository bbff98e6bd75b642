using System;
using System.Globalization;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// How the values of a supervision object add up over several objects: summed, or the peak.
    /// </summary>
    public enum SumTypes
    {
        Sum,
        Peak
    }

    /// <summary>
    /// Reads the typed values of a published raw row: texts, numbers, "True"/"False", and dates
    /// sent as whole seconds since 0001-01-01. A missing or unreadable value reads as the type's
    /// default.
    /// </summary>
    public abstract class BaseSupervisionRawRow
    {
        protected string[] m_RawValues = new string[0];

        protected object GetRawValue(int index)
        {
            if (index < 0 || index >= m_RawValues.Length)
                return null;
            return m_RawValues[index];
        }

        protected static string StringValue(object value)
        {
            return value as string;
        }

        protected static int IntValue(object value)
        {
            int result;
            int.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            return result;
        }

        protected static bool BoolValue(object value)
        {
            bool result;
            bool.TryParse(value as string, out result);
            return result;
        }

        protected static DateTime DateTimeValue(object value)
        {
            long seconds;
            if (long.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds) && seconds > 0 && seconds < DateTime.MaxValue.Ticks / 10000000L)
                return new DateTime(seconds * 10000000L);
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// A supervision object whose columns are listed by an enumeration (arrayType): one name per
    /// position of the raw row.
    /// </summary>
    public abstract class BaseSupervisionObjectList : BaseSupervisionRawRow
    {
        protected SumTypes m_SumType = SumTypes.Sum;

        protected BaseSupervisionObjectList(Type objectType, Type arrayType)
        {
            m_RawValues = new string[Enum.GetNames(arrayType).Length];
        }
    }

    /// <summary>
    /// A supervision object whose properties read fixed positions of the raw row.
    /// </summary>
    public abstract class BaseSupervisionObject<T> : BaseSupervisionRawRow
        where T : BaseSupervisionObject<T>
    {
        protected string StringValue(int index)
        {
            return StringValue(GetRawValue(index));
        }

        protected int IntValue(int index)
        {
            return IntValue(GetRawValue(index));
        }

        protected DateTime DateTimeValue(int index)
        {
            return DateTimeValue(GetRawValue(index));
        }
    }

    /// <summary>
    /// Columns of the agent parameters row, in their positions (see AgentParametersV2).
    /// </summary>
    public enum AgentParametersArray
    {
        AgentId, Account, Firstname, Lastname, SiteId, Server, TeamId, PauseId, PauseDescription,
        Groupkey, Active, LoginDateTime, LoginDateTimeUtc, IpAddress, Extension, SupGroup
    }

    /// <summary>
    /// Columns of the agent real-time row, in their positions (see AgentRealtimeV2).
    /// </summary>
    public enum AgentRealtimeArray
    {
        StatusIndex, Status, StatusStartTime, VoiceState, VoiceAvailable, ChatState, ChatAvailable,
        EmailState, EmailAvailable, ListCurrentContactId, ActiveContactId, PerQueWaiting,
        PerQueAbandoned, PerQueProcessed, PerQueEnQueue
    }

    public class AgentRealtime : BaseSupervisionObject<AgentRealtime>
    {
    }

    public class AgentHistory : BaseSupervisionObject<AgentHistory>
    {
    }

    public class AgentProduction : BaseSupervisionObject<AgentProduction>
    {
    }

    public class AgentPeriodProduction : BaseSupervisionObject<AgentPeriodProduction>
    {
    }
}
