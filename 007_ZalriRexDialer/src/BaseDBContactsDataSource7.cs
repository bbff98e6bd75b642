/*
 * Implements IContactsDataSource8 explicitly by forwarding each call to the protected sweep
 * methods of BaseDBContactsDataSource2. This way interface callers receive the handler ids those
 * sweeps collect, instead of having them discarded.
 */
namespace ZalriRex.Dialer
{
	using System.Collections;
	using System.Collections.Generic;

	/// <summary>
	/// Interfaccia di un gestore di contatti
	/// </summary>
	public abstract class BaseDBContactsDataSource7 : BaseDBContactsDataSource6, IContactsDataSource8
	{
        #region IContactsDataSource8 Members

		/// <summary>
		/// dialingModeOverride lands in the dialInProgressive parameter, which reaches
		/// PrepareVerifyMissed as its dialing mode override. The list is assigned even when the
		/// sweep fails.
		/// </summary>
		void IContactsDataSource8.VerifyMissedAndRetryNotBefore(int count, int consecutiveness, int delayInMinutes, int dialingModeOverride, out IEnumerable<string> targetHandlers)
		{
			VerifyMissedAndRetryNotBefore(count, consecutiveness, delayInMinutes, dialingModeOverride, out targetHandlers);
		}

		void IContactsDataSource8.VerifyMissedAndRetryAt(int count, int consecutiveness, int delayInMinutes, int dialingModeOverride, out IEnumerable<string> targetHandlers)
		{
			VerifyMissedAndRetryAt(count, consecutiveness, delayInMinutes, dialingModeOverride, out targetHandlers);
		}

		/// <summary>
		/// There is no delay or mode to forward here, because this sweep fixes those values itself.
		/// </summary>
		void IContactsDataSource8.VerifyMissedAndDoNotRetry(int count, int consecutiveness, out IEnumerable<string> targetHandlers)
		{
			VerifyMissedAndDoNotRetry(count, consecutiveness, out targetHandlers);
		}

		void IContactsDataSource8.VerifyMissedAndCallback(int count, int consecutiveness, int delayInMinutes, int validityInMinutes, int dialingModeOverride, bool looseTaregtHandler, out IEnumerable<string> targetHandlers)
		{
			VerifyMissedAndCallback(count, consecutiveness, delayInMinutes, validityInMinutes, dialingModeOverride, looseTaregtHandler, out targetHandlers);
		}

        #endregion
    }
}
