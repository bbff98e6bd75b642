/*
 * Holds one subscriber's registration: its id, the chosen item and event types, its data mode, the
 * delegate to call, and a sequence counter starting at zero.
 */
namespace ZalriRex.Dispatcher
{
  internal class EventSink
  {
    public string Id;
    public DispatcherItemTypes Items;
    public DispatcherEventTypes Types;
    public DispatcherDataModes DataMode;
    public DispatcherSinkDelegate Sink;
    public long LastSequence = 0;

    public EventSink(string id, DispatcherItemTypes items, DispatcherEventTypes types, DispatcherDataModes dataMode, DispatcherSinkDelegate sink)
    {
      Id = id;
      Items = items;
      Types = types;
      DataMode = dataMode;
      Sink = sink;
    }
  }
}
