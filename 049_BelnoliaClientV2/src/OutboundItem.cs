/*
 * Holds one outbound item's supervision data. Ten flat values carry indexes 0 to 9: id,
 * description, group key, campaign id and name, media type as text and number, plugin id, mode and
 * a running flag. Six nested value sets cover real-time counters, history, overall and period
 * production, contact-list info and dial remarks.
 */
using BelnoliaClientLink.Commons;


namespace Belnolia.ClientV2
{
  [SupervisionDescriptionProperty(nameof(Description))]
  public class OutboundItem : SupervisionItem
  {
    [SupervisionDataAttribute(RawDataIndex = 0)]
    public string Id { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 1)]
    public string Description { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 2)]
    public string GroupKey { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 3)]
    public string CampaignId { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 4)]
    public string CampaignName { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 5)]
    public string MediaType { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 6)]
    public int MediaTypeId { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 7)]
    public string PluginId { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 8)]
    public string Mode { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 9)]
    public bool Running { get; internal set; }

    /// <summary>
    /// No code in this class assigns the six value sets; their private setters let outside code
    /// read them but not replace them.
    /// </summary>
    [SupervisionAutoInitProperty]
    public OutboundRealTimeValues RealTime { get; private set; }

    [SupervisionAutoInitProperty]
    public OutboundHistoryValues History { get; private set; }

    [SupervisionAutoInitProperty]
    public ProductionValues Production { get; private set; }

    [SupervisionAutoInitProperty]
    public ProductionValues PeriodProduction { get; private set; }

    [SupervisionAutoInitProperty]
    public ContactListInfoValues ContactListInfo { get; private set; }

    [SupervisionAutoInitProperty]
    public OutboundRemarksValues Remarks { get; private set; }
  }
}
