using ZalriRex.Data;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// The dialer engine's settings: pacing, predictive tuning (IM values), statistics sizes and
    /// the engine's own retry rules per disconnection reason.
    /// </summary>
    public interface IDialerSettings
    {
        DBConnectionProperties DialerConnection { get; }
        string ContactsProviderType { get; }
        /// <summary>Stored procedure run periodically on the contact lists; its rows give activities' profits.</summary>
        string DBAction { get; }

        int DialingDelay { get; }
        int MinimumDurationBeforeCancel { get; }
        int ActivityMaximumLockDuration { get; }
        int DBActionDelay { get; }
        int SupInfoDelay { get; }
        int DefaultCallbackValidity { get; }
        int MaxConsecutiveCongestions { get; }
        int CongestionDelay { get; }
        int CongestionDelayDeviation { get; }
        bool SendDialInfoToAgents { get; }
        int SendDialInfoToAgentsMaxRate { get; }
        float AbandonProximityCoef { get; }

        bool NeverNeedsProgressive { get; }
        bool IncludeWrapupInRestrictedPowerDialing { get; }
        bool IncludeOnlineInPredictiveComputations { get; }
        bool IgnoreCallbackRulesInSearchMode { get; }

        float IMInitialValue { get; }
        float IMIncrementValue { get; }
        float IMDecrementValue { get; }
        float IMMinimumValue { get; }
        float IMMaximumValue { get; }
        int IMMinutesBeforeReset { get; }

        int DialerStatsMaxAgentsTransitionsSamples { get; }
        int DialerStatsMaxActivityDialingSamples { get; }
        double DialerStatsMovingAverageInertia { get; }

        DialerSettings.DialerRuleDefinition FaxRule { get; }
        DialerSettings.DialerRuleDefinition DisturbedRule { get; }
        DialerSettings.DialerRuleDefinition NoAnswerRule { get; }
        DialerSettings.DialerRuleDefinition AnsweringMachineRule { get; }
        DialerSettings.DialerRuleDefinition BusyRule { get; }
        DialerSettings.DialerRuleDefinition ValidityEllapsedRule { get; }
        DialerSettings.DialerRuleDefinition AgentUnavailableRule { get; }
        DialerSettings.DialerRuleDefinition AbandonedRule { get; }
        DialerSettings.DialerRuleDefinition CallbackRule { get; }
    }
}
