/*
 * Accepts a phone only when the DynamicAgentStationValidationRule from the settings passed to Init
 * matches it; before Init, or with no rule set, every phone is rejected.
 */
using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
	public class DefaultAgentStationValidator : IAgentStationValidator
	{
		private ICtiSettings m_Settings;

		public DefaultAgentStationValidator()
		{
		}

		public void Init(ICtiSettings settings)
		{
			m_Settings = settings;
		}

		public bool Validate(string phone)
		{
			return m_Settings != null && m_Settings.DynamicAgentStationValidationRule != null && m_Settings.DynamicAgentStationValidationRule.IsMatch(phone);
		}
	}
}
