/*
 * Bundles what a notification carries: the event, the affected item (null when built without one),
 * a data key and value, and a persistence flag. Neither constructor sets WaitHandle or
 * ReturnValue.
 */
using System.Threading;

namespace ZalriRex.Dispatcher
{
  internal class NotificationInfo
  {
    public DispatcherEventInfo EventInfo;
    public ItemInfo Info;
    public string DataKey;
    public object DataValue;
    public bool Persistent;
    public EventWaitHandle WaitHandle;
    public object ReturnValue;

    public NotificationInfo(DispatcherEventInfo eventInfo, ItemInfo info, string dataKey, object dataValue, bool persist)
    {
      EventInfo = eventInfo;
      Info = info;
      DataKey = dataKey;
      DataValue = dataValue;
      Persistent = persist;
    }
    public NotificationInfo(DispatcherEventInfo eventInfo, string dataKey, object dataValue, bool persist)
    {
      EventInfo = eventInfo;
      DataKey = dataKey;
      DataValue = dataValue;
      Persistent = persist;
    }
  }
}
