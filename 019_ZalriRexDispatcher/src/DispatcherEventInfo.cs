/*
 * Describes one dispatcher event: the originating sink, the event type, the source item type and
 * id, the moment in UTC, and the local offset in minutes. The constructors differ only in where
 * the time and offset come from. Those without an explicit zone use the static TimeZone, which
 * every instance shares and which can be replaced at any time. ToString packs the six fields into
 * a colon-separated string that the string constructor parses back, so both must keep the same
 * field order.
 */
using System;
using System.Configuration.Install;

namespace ZalriRex.Dispatcher
{
  // Implement event info
  public class DispatcherEventInfo
  {
    /// <summary>
    /// Shared by all instances. It starts as the machine's current zone and is read only at
    /// construction time, so changing it affects later events only.
    /// </summary>
    private static TimeZone m_TimeZone;
    private string m_OriginatorSinkId;
    private DispatcherEventTypes m_EventType;
    private DispatcherItemTypes m_SourceType;
    private string m_SourceId;
    private DateTime m_EventUtcTime;
    private int m_EventUtcOffset;

    static DispatcherEventInfo()
    {
      m_TimeZone = TimeZone.CurrentTimeZone;
    }
  
    // Use this when setting who the current event cycle is for.
    public DispatcherEventInfo(string originatorSinkId, DispatcherEventTypes eventType, DispatcherItemTypes sourceType, string sourceId)
    {
      m_OriginatorSinkId = originatorSinkId;
      m_EventType = eventType;
      m_SourceType = sourceType;
      m_SourceId = sourceId;
      DateTime utcNow = DateTime.UtcNow;
      // The offset is taken at the local wall time, so the daylight-saving offset in effect now is
      // recorded. For example, a zone at UTC+1 during summer time gives 120.
      DateTime now = m_TimeZone.ToLocalTime(utcNow);
      m_EventUtcOffset = Convert.ToInt32(m_TimeZone.GetUtcOffset(now).TotalMinutes);
      m_EventUtcTime = utcNow;
    }
    public DispatcherEventInfo(string originatorSinkId, DispatcherEventTypes eventType, DispatcherItemTypes sourceType, string sourceId, DateTime eventTime)
    {
      m_OriginatorSinkId = originatorSinkId;
      m_EventType = eventType;
      m_SourceType = sourceType;
      m_SourceId = sourceId;
      m_EventUtcOffset = Convert.ToInt32(m_TimeZone.GetUtcOffset(eventTime).TotalMinutes);
      // A UTC time is kept as it is. Any other kind is treated as local to the static zone and
      // converted.
      if(eventTime.Kind == DateTimeKind.Utc)
      {
        m_EventUtcTime = eventTime;
      }
      else
      {
        m_EventUtcTime = m_TimeZone.ToUniversalTime(eventTime);
      }
    }
    public DispatcherEventInfo(string originatorSinkId, DispatcherEventTypes eventType, DispatcherItemTypes sourceType, string sourceId, DateTime eventTime, int eventUtcOffset)
    {
      m_OriginatorSinkId = originatorSinkId;
      m_EventType = eventType;
      m_SourceType = sourceType;
      m_SourceId = sourceId;
      m_EventUtcOffset = eventUtcOffset;
      // SpecifyKind only relabels the value as UTC without shifting its ticks, so the caller must
      // pass a time that is already UTC.
      m_EventUtcTime = DateTime.SpecifyKind(eventTime, DateTimeKind.Utc);
    }
    public DispatcherEventInfo(string originatorSinkId, DispatcherEventTypes eventType, DispatcherItemTypes sourceType, string sourceId, DateTime eventTime, TimeZone eventTimeZone)
    {
      m_OriginatorSinkId = originatorSinkId;
      m_EventType = eventType;
      m_SourceType = sourceType;
      m_SourceId = sourceId;
      // Uses the supplied zone instead of the static one, for both the offset and the conversion.
      m_EventUtcOffset = Convert.ToInt32(eventTimeZone.GetUtcOffset(eventTime).TotalMinutes);
      if(eventTime.Kind == DateTimeKind.Utc)
      {
        m_EventUtcTime = eventTime;
      }
      else
      {
        m_EventUtcTime = eventTimeZone.ToUniversalTime(eventTime);
      }
    }
    public static TimeZone TimeZone
    {
      get
      {
        return m_TimeZone;
      }
      set
      {
        m_TimeZone = value;
      }
    }
    public string OriginatorSinkId
    {
      get
      {
        return m_OriginatorSinkId;
      }
    }
    public DispatcherEventTypes EventType
    {
      get
      {
        return m_EventType;
      }
    }
    public DispatcherItemTypes SourceType
    {
      get
      {
        return m_SourceType;
      }
    }
    public string SourceId
    {
      get
      {
        return m_SourceId;
      }
    }
    public DateTime EventUtcTime
    {
      get
      {
        return m_EventUtcTime;
      }
    }
    public int EventUtcOffset
    {
      get
      {
        return m_EventUtcOffset;
      }
    }
    public override string ToString()
    {
      // Enums are written as their integer values and the time through ToBinary, which keeps both
      // ticks and kind, e.g. "sinkA:2:1:item7:<binary>:60".
      return m_OriginatorSinkId + ":" + 
        ((int)m_EventType).ToString() + ":" + 
        ((int)m_SourceType).ToString() + ":" + 
        m_SourceId + ":" + 
        m_EventUtcTime.ToBinary().ToString() + ":" + 
        m_EventUtcOffset.ToString();
    }
    public DispatcherEventInfo(string encodedValue)
    {
      if(string.IsNullOrEmpty(encodedValue))
        throw new ArgumentException();
      // Expects exactly six fields in ToString's order. Enum.Parse accepts the numeric text
      // written there.
      string[] fields = encodedValue.Split(':');
      if(fields.Length!=6)
        throw new ArgumentException();
      m_OriginatorSinkId = fields[0];
      m_EventType = (DispatcherEventTypes)Enum.Parse(typeof(DispatcherEventTypes),fields[1]);
      m_SourceType = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes),fields[2]);
      m_SourceId = fields[3];
      m_EventUtcTime = DateTime.FromBinary(Convert.ToInt64(fields[4]));
      m_EventUtcOffset = Convert.ToInt32(fields[5]);
    }

    // Extend a known DispatcherEvent to a new type
    public DispatcherEventInfo(DispatcherEventInfo baseInfo, DispatcherEventTypes newEventType)
    {
      // Copies every field except the event type, so the derived event keeps the original source
      // and time.
      m_OriginatorSinkId = baseInfo.m_OriginatorSinkId;
      m_EventType = newEventType;
      m_SourceType = baseInfo.m_SourceType;
      m_SourceId = baseInfo.m_SourceId;
      m_EventUtcTime = baseInfo.m_EventUtcTime;
      m_EventUtcOffset = baseInfo.m_EventUtcOffset;
    }
  }
}
