/*
 * Defines the controller's performance counter category, with two 32-bit item counts for queued
 * stats events and queued dialer requests; ProjectInstaller adds its Installer at install time.
 */
using ZalriRex.Tools.Diagnostics;
using System.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics
{
	/// <summary> Summary description for ControllerPerformanceCounters. </summary>
	public class ControllerPerformanceCounters
	{
		#region Public constructor

		/// <summary> Constructor </summary>
		public ControllerPerformanceCounters(){ }
		#endregion

		#region Well known counters' names definition

		/// <summary>
		/// Must stay above CommonCounters, because static initializers run in textual order and
		/// that registration reads this array.
		/// </summary>
		private static readonly GlobalCounterInfo[] CommonCountersInfo =
		{
			new GlobalCounterInfo("StatsEventsQueueLength", "Stats events queued", "", PerformanceCounterType.NumberOfItems32),
			new GlobalCounterInfo("DialerRequestsQueueLength", "Dialer requests queued", "", PerformanceCounterType.NumberOfItems32)
		};
		#endregion

		#region Performance counters registered by the Controller manager

		/// <summary> Controller Manager Performance counters </summary>
		public static CounterRegistration CommonCounters = new CounterRegistration("ZalriRex Controller", "No help available", true, CommonCountersInfo);
		#endregion
	}
}
