/*
 * Holds one campaign's supervision data as typed properties. Eighteen flat values carry
 * RawDataIndex 0 to 17 without gaps: identity and grouping strings, inbound and outbound strings
 * each followed by a count, an alert level and ten numeric custom values. Three nested value sets,
 * for overall production, period production and contact-list info, hang off the item.
 */
using BelnoliaClientLink.Commons;


namespace Belnolia.ClientV2
{
  /// <summary>
  /// The description property is named through nameof, so renaming Description keeps this reference
  /// in step at compile time.
  /// </summary>
  [SupervisionDescriptionProperty(nameof(Description))]
  public class CampaignItem : SupervisionItem
  {
    [SupervisionDataAttribute(RawDataIndex = 0)]
    public string Id { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 1)]
    public string Description { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 2)]
    public string Group { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 3)]
    public string Inbound { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 4)]
    public int InboundCount { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 5)]
    public string Outbound { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 6)]
    public int OutboundCount { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 7)]
    public int AlertLevel { get; internal set; }

    /// <summary>
    /// NumericCustom1 to 10 sit at indexes 8 to 17 here; other classes put the same names at other
    /// indexes.
    /// </summary>
    [SupervisionDataAttribute(RawDataIndex = 8)]
    public int NumericCustom1 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 9)]
    public int NumericCustom2 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 10)]
    public int NumericCustom3 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 11)]
    public int NumericCustom4 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 12)]
    public int NumericCustom5 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 13)]
    public int NumericCustom6 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 14)]
    public int NumericCustom7 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 15)]
    public int NumericCustom8 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 16)]
    public int NumericCustom9 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 17)]
    public int NumericCustom10 { get; internal set; }

    /// <summary>
    /// No code in this class assigns these three sets, and the private setters keep outside code
    /// from replacing them.
    /// </summary>
    [SupervisionAutoInitProperty]
    public ProductionValues Production { get; private set; }

    [SupervisionAutoInitProperty]
    public ProductionValues PeriodProduction { get; private set; }

    [SupervisionAutoInitProperty]
    public ContactListInfoValues ContactListInfo { get; private set; }
  }
}
