/*
 * Defines the three value sets used by an outbound item: a real-time snapshot of counters, a
 * history of counts mostly paired with durations, and dial remarks with two ratios and an alert
 * level. In each class the RawDataIndex values run from zero without gaps. The remarks set also
 * derives a translated, comma-joined text from the raw DialRemark on every read, and signals that
 * this text changed whenever DialRemark is set.
 */
using BelnoliaClientLink.Commons;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Belnolia.ClientV2
{
  /// <summary>
  /// Current counters for an outbound item; NumericCustom1 to 10 sit at indexes 10 to 19 here, not
  /// 8 to 17 as on the campaign item, so a shared name does not mean a shared index.
  /// </summary>
  public class OutboundRealTimeValues : SupervisionDataCollection
  {
    [SupervisionDataAttribute(RawDataIndex = 0)]
    public int SystemPreprocessing { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 1)]
    public int Closing { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 2)]
    public int Ivr { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 3)]
    public int Waiting { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 4)]
    public int Online { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 5)]
    public int WrapUp { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 6)]
    public int Transfer { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 7)]
    public int Overflowing { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 8)]
    public int Preview { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 9)]
    public int AlertLevel { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 10)]
    public int NumericCustom1 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 11)]
    public int NumericCustom2 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 12)]
    public int NumericCustom3 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 13)]
    public int NumericCustom4 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 14)]
    public int NumericCustom5 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 15)]
    public int NumericCustom6 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 16)]
    public int NumericCustom7 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 17)]
    public int NumericCustom8 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 18)]
    public int NumericCustom9 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 19)]
    public int NumericCustom10 { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 20)]
    public int ActiveTargetedCallbacks { get; internal set; }
  }

  /// <summary>
  /// Mostly a count at an even index followed by its TimeSpan at the next odd one, such as Dialled
  /// at 0 with DialledTime at 1; OverflowCount at 12 and OverflowContact at 13 have no duration,
  /// and pairing resumes with ToAgent at 14 and ToAgentTime at 15.
  /// </summary>
  public class OutboundHistoryValues : SupervisionDataCollection
  {
    [SupervisionDataAttribute(RawDataIndex = 0)]
    public int Dialled { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 1)]
    public TimeSpan DialledTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 2)]
    public int EndInSystemProcessing { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 3)]
    public TimeSpan EndInSystemProcessingTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 4)]
    public int EndInIvr { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 5)]
    public TimeSpan EndInIvrTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 6)]
    public int IvrFinish { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 7)]
    public TimeSpan IvrFinishTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 8)]
    public int IvrAbandoned { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 9)]
    public TimeSpan IvrAbandonedTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 10)]
    public int Abandoned { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 11)]
    public TimeSpan AbandonedTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 12)]
    public int OverflowCount { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 13)]
    public int OverflowContact { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 14)]
    public int ToAgent { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 15)]
    public TimeSpan ToAgentTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 16)]
    public int Direct { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 17)]
    public TimeSpan DirectTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 18)]
    public int Waiting { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 19)]
    public TimeSpan WaitingTime { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 20)]
    public int Transfer { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 21)]
    public TimeSpan TransferTime { get; internal set; }
  }

  public class OutboundRemarksValues : SupervisionDataCollection
  {
    /// <summary>
    /// Static and public, so every remarks set shares this one context, and reassigning it changes
    /// translation for all of them.
    /// </summary>
    public static TranslationContext TranslationContext = new TranslationContext("BelnoliaSupervisionOutbound");
    string m_DialRemark;
    [SupervisionDataAttribute(RawDataIndex = 0)]
    public string DialRemark
    {
      get { return m_DialRemark; }
      // Raises the change for TranslatedDialRemark because that property has no storage of its own
      // and is rebuilt from DialRemark; without this call, listeners of the translated text would
      // not learn of a new remark.
      internal set
      {
        m_DialRemark = value;
        FirePropertyChanged(nameof(TranslatedDialRemark));
      }
    }

    public string TranslatedDialRemark
    {
      get
      {
        // Rebuilt on each get: the list gathers one translated message per matched phrase.
        var results = new List<string>();

        // A null DialRemark gives empty text.
        if (DialRemark == null)
          return string.Empty;
        // Paused, Up and running and the dialing-group text are exclusive and tested in that
        // order, so a remark holding both Paused and Up and running yields only the Paused
        // translation and no limit reasons are checked.
        if (DialRemark.Contains("Paused"))

          results.Add(TranslationContext.Translate("Paused"));

        else if (DialRemark.Contains("Up and running"))

          results.Add(TranslationContext.Translate("Up and running"));

        else if (DialRemark.Contains("Not linked to a dialing group (no associated agent?)"))

          results.Add(TranslationContext.Translate("Not linked to a dialing group (no associated agent?)"));

        else
        {
          // Otherwise every limit phrase is tested on its own by substring, so several can match:
          // a remark with the abandon-rate and line-restriction phrases becomes their two
          // translations joined as A, B. The longer congestion phrase contains the shorter one, so
          // a remark with the longer text adds both congestion translations.
          if (DialRemark.Contains("Abandon rate is the limit"))
            results.Add(TranslationContext.Translate("Abandon rate is the limit"));
          if (DialRemark.Contains("Congestion ratio is abnormally high"))
            results.Add(TranslationContext.Translate("Congestion ratio is abnormally high"));
          if (DialRemark.Contains("Congestion ratio is abnormally high, peventing new dialing"))
            results.Add(TranslationContext.Translate("Congestion ratio is abnormally high, peventing new dialing"));
          if (DialRemark.Contains("Limited by lines restrictions"))
            results.Add(TranslationContext.Translate("Limited by lines restrictions"));
          if (DialRemark.Contains("Limited by the amount of dialable records"))
            results.Add(TranslationContext.Translate("Limited by the amount of dialable records"));
          if (DialRemark.Contains("Max dial per agent is the limit"))
            results.Add(TranslationContext.Translate("Max dial per agent is the limit"));
          if (DialRemark.Contains("More locked calls in progress than locked agents -> cancelling"))
            results.Add(TranslationContext.Translate("More locked calls in progress than locked agents -> cancelling"));
        }

        // With no phrase matched, results is empty and the join returns an empty string.
        return string.Join(", ", results);
      }
    }

    /// <summary>
    /// These two floats are the only properties in this file that name a converter type,
    /// NumericToFloatConverterFactory.
    /// </summary>
    [SupervisionDataAttribute(RawDataIndex = 1, ConverterType = typeof(NumericToFloatConverterFactory))]
    public float ConnectionProbability { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 2, ConverterType = typeof(NumericToFloatConverterFactory))]
    public float CongestionRatio { get; internal set; }

    [SupervisionDataAttribute(RawDataIndex = 3)]
    public int AlertLevel { get; internal set; }
  }
}
