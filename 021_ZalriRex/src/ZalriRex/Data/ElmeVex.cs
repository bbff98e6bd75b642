/*
 * Serves an HTML status console for an event and supervision server and runs its background
 * housekeeping cycle. That cycle queues peak-value, production and supervision dispatch requests,
 * triggers a daily state machine reset and reloads selected configuration settings while running.
 * GetStatus is the console entry point: it clears the per-request team aggregation cache, picks a
 * page builder from the "type" key and wraps the builder's HTML fragment in HtmlPage. Page
 * builders read live collections on _SupervisionProcessing and admin data from _adminAccess, and
 * catch their own exceptions so a failing section becomes error text instead of breaking the
 * response. Stop signals the dispatcher, waits for the event queue to drain and serialises what
 * remains of the processing pool to a log file. The nested BelnoliaColors class maps agent and
 * contact states to light and dark display colours and converts between hex and decimal RGB
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using ZalriRex.Tools;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Tools.Threading;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Statistics;

namespace ZalriRex.Data
{


	#region class ElmeVex

	public partial class ElmeVex
	{
		#region Classes
		//--------------------------------------------------------------------------------------------
		public class BelnoliaAgentStateListPerItem
		{
			/// <summary>
			/// Row key printed in the first column of the team, queue and activity tables; the
			/// aggregation code sets it to a queue id, a team id or an activity id depending on
			/// which table the row belongs to.
			/// </summary>
			public String Id = "";
			public String Description = "";
			/// <summary>
			/// Free-text marker read by ActivityAgentList: the exact value "(paused)" adds the CSS
			/// class "paused" to the row, any other value adds "active".
			/// </summary>
			public String Label = "";
			/// <summary>
			/// Agent count per state. Clear seeds every enum member with 0, so aggregation code can
			/// write AgentStates[state]++ for any state without checking the key first; a
			/// SortedList indexer read on a missing key would throw KeyNotFoundException.
			/// </summary>
			public SortedList<AgentStates, Int32> AgentStates = new SortedList<AgentStates, Int32>();
			/// <summary>
			/// Count of Free agents whose contact type state for that medium is Available; only the
			/// outbound activity table shows these numbers.
			/// </summary>
			public SortedList<MediaType, Int32> AgentWaitingMedia = new SortedList<MediaType, Int32>();

			/// <summary>
			/// Seeding in the constructor guarantees both lists hold a key for every enum member
			/// before any counter is incremented.
			/// </summary>
			public BelnoliaAgentStateListPerItem()
			{
				Clear();
			}

			/// <summary>
			/// Empties both lists and re-adds every enum member at zero, so calling it again resets
			/// all counts instead of leaving stale keys behind.
			/// </summary>
			public void Clear()
			{
				AgentStates.Clear();
				// Enum.GetValues returns every declared member, so a member added to AgentStates
				// automatically gets a zero counter and a column in the tables that loop the same
				// enum.
				foreach(AgentStates state in Enum.GetValues(typeof(AgentStates)))
				{
					AgentStates[state] = 0;
				}

				AgentWaitingMedia.Clear();
				foreach(MediaType type in Enum.GetValues(typeof(MediaType)))
				{
					AgentWaitingMedia[type] = 0;
				}
			}

		

		}

		/// <summary>
		/// Colour lookup for display only; every member except the empty instance constructor is
		/// static. The four maps are keyed by the enum member's name as a string, which lets the
		/// two-argument lookups append an id suffix to the key.
		/// </summary>
		public class BelnoliaColors
		{
			#region Fields

			/// <summary>
			/// Light agent colours keyed by AgentStates name, used for the ratio bars in
			/// AgentStateSummary.
			/// </summary>
			static SortedList<string, Color> AgentColorsLight = new SortedList<string, Color>();
			static SortedList<string, Color> AgentColorsDark = new SortedList<string, Color>();
			/// <summary>
			/// Light and dark contact colours keyed by ContactState name; they hold entries only
			/// for the seven states Init adds.
			/// </summary>
			static SortedList<string, Color> ContactColorsLight = new SortedList<string, Color>();
			static SortedList<string, Color> ContactColorsDark = new SortedList<string, Color>();

			#endregion Fields

			#region Constructors

			/// <summary>
			/// Runs once, before the first static member is used, so the Add calls in Init (which
			/// throw on a duplicate key) execute exactly one time.
			/// </summary>
			static BelnoliaColors()
			{
				Init();
			}

			public BelnoliaColors()
			{
			}

			#endregion Constructors

			#region Methods

			/// <summary>
			/// Fills all four maps. Agent maps get one entry per listed AgentStates member; a state
			/// not listed here falls back to Gray or DarkGray in the lookups.
			/// </summary>
			private static void Init()
			{
				AgentColorsLight.Add(AgentStates.LoggedIn.ToString(), Color.FromArgb(250, 243, 157));
				AgentColorsLight.Add(AgentStates.Supervision.ToString(), Color.FromArgb(213, 84, 244));
				AgentColorsLight.Add(AgentStates.Pause.ToString(), Color.FromArgb(248, 67, 67));
				AgentColorsLight.Add(AgentStates.Free.ToString(), Color.FromArgb(250, 150, 84));
				AgentColorsLight.Add(AgentStates.Online.ToString(), Color.FromArgb(180, 233, 60));
				AgentColorsLight.Add(AgentStates.WrapUp.ToString(), Color.FromArgb(255, 245, 100));
				AgentColorsLight.Add(AgentStates.Closing.ToString(), Color.FromArgb(250, 243, 157));
				AgentColorsLight.Add(AgentStates.LoggedOut.ToString(), Color.FromArgb(250, 243, 157));
				AgentColorsLight.Add(AgentStates.Undefined.ToString(), Color.FromArgb(250, 243, 157));

				// The dark agent map uses the single-integer Color.FromArgb overload for several
				// states, which packs alpha, red, green and blue into one 32-bit value.
				AgentColorsDark.Add(AgentStates.LoggedIn.ToString(), Color.FromArgb(0));
				AgentColorsDark.Add(AgentStates.Supervision.ToString(), Color.FromArgb(213, 85, 244));
				AgentColorsDark.Add(AgentStates.Pause.ToString(), Color.FromArgb(191, 85, 87));
				AgentColorsDark.Add(AgentStates.Free.ToString(), Color.FromArgb(200, 119, 60));
				AgentColorsDark.Add(AgentStates.Online.ToString(), Color.FromArgb(133, 153, 70));
				AgentColorsDark.Add(AgentStates.WrapUp.ToString(), Color.FromArgb(156, 153, 72));
				AgentColorsDark.Add(AgentStates.Closing.ToString(), Color.FromArgb(0));
				AgentColorsDark.Add(AgentStates.LoggedOut.ToString(), Color.FromArgb(0));
				AgentColorsDark.Add(AgentStates.Undefined.ToString(), Color.FromArgb(0));

				// Contact maps cover SystemPreprocessing, Ivr, Online, Waiting, Closing, Transfer
				// and WrapUp; any other ContactState falls through to the grey defaults.
				ContactColorsLight.Add(ContactState.SystemPreprocessing.ToString(), Color.FromArgb(10, 136, 246));
				ContactColorsLight.Add(ContactState.Ivr.ToString(), Color.FromArgb(153, 221, 230));
				ContactColorsLight.Add(ContactState.Online.ToString(), Color.FromArgb(180, 238, 60));
				ContactColorsLight.Add(ContactState.Waiting.ToString(), Color.FromArgb(250, 150, 84));
				ContactColorsLight.Add(ContactState.Closing.ToString(), Color.FromArgb(0));
				ContactColorsLight.Add(ContactState.Transfer.ToString(), Color.FromArgb(162, 136, 207));
				ContactColorsLight.Add(ContactState.WrapUp.ToString(), Color.FromArgb(255, 255, 100));

				ContactColorsDark.Add(ContactState.SystemPreprocessing.ToString(), Color.FromArgb(11, 102, 171));
				ContactColorsDark.Add(ContactState.Ivr.ToString(), Color.FromArgb(113, 187, 195));
				ContactColorsDark.Add(ContactState.Online.ToString(), Color.FromArgb(133, 153, 70));
				ContactColorsDark.Add(ContactState.Waiting.ToString(), Color.FromArgb(200, 119, 60));
				ContactColorsDark.Add(ContactState.Closing.ToString(), Color.FromArgb(0));
				ContactColorsDark.Add(ContactState.Transfer.ToString(), Color.FromArgb(124, 102, 154));
				ContactColorsDark.Add(ContactState.WrapUp.ToString(), Color.FromArgb(156, 153, 72));
			}

			/// <summary>
			/// Converts a hex colour such as "#FF8000" or "FF8000" to a decimal "R,G,B" string;
			/// "#FF8000" becomes "255,128,0". Input shorter than 6 or longer than 7 characters
			/// returns an empty string.
			/// </summary>
			public static string convertHTMLtoRGB(string value)
			{
				// Only 6 or 7 characters pass: six hex digits, optionally preceded by one extra
				// character that the next step strips when it is '#'.
				if (value.Length < 6 || value.Length > 7)
				{
					return "";
				}
				else
				{
					string colvalue;
					// With a leading '#' the six digits after it are taken; otherwise the whole
					// value is used, and for a 7-character value without '#' only its first six
					// characters are read below.
					if (value.Substring(0, 1) == "#")
					{
						colvalue = value.Substring(1, 6);
					}
					else
					{
						colvalue = value;
					}
					// Each channel is built from two hex digits as high*16+low, e.g. "8","0" gives
					// 8*16+0 = 128. Convert.ToUInt32(string, 16) throws FormatException on a
					// non-hex digit, which this method does not catch.
					int R = (int) (Convert.ToUInt32(colvalue.Substring(0, 1), 16) * 16 + Convert.ToUInt32(colvalue.Substring(1, 1), 16));
					int G = (int) (Convert.ToUInt32(colvalue.Substring(2, 1), 16) * 16 + Convert.ToUInt32(colvalue.Substring(3, 1), 16));
					int B = (int) (Convert.ToUInt32(colvalue.Substring(4, 1), 16) * 16 + Convert.ToUInt32(colvalue.Substring(5, 1), 16));

					// Channels are joined with commas and no spaces, matching the "r,g,b" form
					// that GetBuildColorLight and GetBuildColorDark parse.
					return R.ToString() + "," + G.ToString() + "," + B.ToString();
				}
			}

			/// <summary>
			/// Converts three 0–255 channels to an upper-case "#RRGGBB" string; (255,128,0) becomes
			/// "#FF8000". Any channel outside 0–255 returns an empty string instead.
			/// </summary>
			public static string convertRGBtoHTML(Int32 valueR, Int32 valueG, Int32 valueB)
			{
				int ctr;
				int cb;
				String Ch = "";

				// Channels are checked in R, G, B order and the first out-of-range one ends the
				// method with "", so no partial hex string is ever returned.
				if ((valueR < 0) || (valueR > 255))
				{
					return "";
				}
				else if ((valueG < 0) || (valueG > 255))
				{
					return "";
				}
				else if ((valueB < 0) || (valueB > 255))
				{
					return "";
				}
				else
				{
					// ctr is the high hex digit and cb the low one. "{0:X2}" pads each to two
					// characters, e.g. 12 gives "0C", and Substring(1,1) keeps the last character;
					// so 200 becomes 12 and 8, giving "C8".
					ctr = valueR / 16;
					cb = valueR % 16;
					Ch = "#" + String.Format("{0:X2}", Convert.ToUInt32(ctr)).Substring(1, 1).ToUpper() + String.Format("{0:X2}", Convert.ToUInt32(cb)).Substring(1, 1).ToUpper();

					ctr = valueG / 16;
					cb = valueG % 16;
					Ch = Ch + String.Format("{0:X2}", Convert.ToUInt32(ctr)).Substring(1, 1).ToUpper() + String.Format("{0:X2}", Convert.ToUInt32(cb)).Substring(1, 1).ToUpper();

					ctr = valueB / 16;
					cb = valueB % 16;
					Ch = Ch + String.Format("{0:X2}", Convert.ToUInt32(ctr)).Substring(1, 1).ToUpper() + String.Format("{0:X2}", Convert.ToUInt32(cb)).Substring(1, 1).ToUpper();
					return Ch;
				}
			}

			/// <summary>
			/// Alpha is ignored; only the R, G and B components of the colour are converted.
			/// </summary>
			public static string convertRGBtoHTML(Color color)
			{
				return convertRGBtoHTML((int) color.R, (int) color.G, (int) color.B);
			}

			/// <summary>
			/// The only lookup overload with a catch: any exception from the two-argument call
			/// yields Beige instead of propagating to the caller.
			/// </summary>
			public static Color GetAgentColor(AgentStates type)
			{
				try
				{
					return GetAgentColor(type, "");
				}
				catch
				{
					return Color.Beige;
				}
			}

			/// <summary>
			/// Tries the key state name plus trimmed id first, e.g. Pause with " 7 " gives
			/// "Pause7", then the plain state name, then Gray. With the empty id passed by the
			/// one-argument overload both lookups use the same key.
			/// </summary>
			public static Color GetAgentColor(AgentStates type, string id)
			{
				// id.Trim() throws NullReferenceException when id is null; only
				// GetAgentColor(AgentStates) catches that.
				string channel = type.ToString() + id.Trim();
				Color color;

				if (AgentColorsLight.TryGetValue(channel, out color))
					return color;
				else if (AgentColorsLight.TryGetValue(type.ToString(), out color))
					return color;
				else return Color.Gray;
			}

			/// <summary>
			/// Unlike GetAgentColor, the dark and contact one-argument overloads have no catch, so
			/// exceptions reach the caller.
			/// </summary>
			public static Color GetAgentColorDark(AgentStates type)
			{
				return GetAgentColorDark(type, "");
			}

			/// <summary>
			/// Same two-step key lookup as GetAgentColor but against the dark map, defaulting to
			/// DarkGray.
			/// </summary>
			public static Color GetAgentColorDark(AgentStates type, string id)
			{
				string channel = type.ToString() + id.Trim();
				Color color;

				if (AgentColorsDark.TryGetValue(channel, out color))
					return color;
				else if (AgentColorsDark.TryGetValue(type.ToString(), out color))
					return color;
				else return Color.DarkGray;
			}

			public static Color GetContactColor(ContactState type)
			{
				return GetContactColor(type, "");
			}

			/// <summary>
			/// Contact lookup with the same key rules: state name plus trimmed id, then the plain
			/// state name, then Gray.
			/// </summary>
			public static Color GetContactColor(ContactState type, string id)
			{
				string channel = type.ToString() + id.Trim();
				Color color;

				if (ContactColorsLight.TryGetValue(channel, out color))
					return color;
				else if (ContactColorsLight.TryGetValue(type.ToString(), out color))
					return color;
				else return Color.Gray;
			}

			public static Color GetContactColorDark(ContactState type)
			{
				return GetContactColorDark(type, "");
			}

			/// <summary>
			/// Dark contact lookup; same key order as the other lookups, defaulting to DarkGray.
			/// </summary>
			public static Color GetContactColorDark(ContactState type, string id)
			{
				string channel = type.ToString() + id.Trim();
				Color color;

				if (ContactColorsDark.TryGetValue(channel, out color))
					return color;
				else if (ContactColorsDark.TryGetValue(type.ToString(), out color))
					return color;
				else return Color.DarkGray;
			}

			/// <summary>
			/// Parses a "light-dark" colour pair such as "250,243,157-200,119,60" and returns the
			/// part before the first '-', here (250,243,157). A string without '-' or with fewer
			/// than three numbers returns Gray.
			/// </summary>
			public static Color GetBuildColorLight(string color)
			{
				// Splitting on '-' means the numbers themselves cannot be negative; "1,2,3" alone
				// has no dash and yields Gray.
				string[] parts = color.Split('-');

				if (parts.Length > 1)
				{
					string[] subparts = parts[0].Split(',');

					// Three numbers are enough and extra ones are ignored. int.Parse throws on
					// non-numeric text and Color.FromArgb throws ArgumentException for a value
					// outside 0–255; neither is caught here.
					if (subparts.Length > 2)
						return Color.FromArgb(
							int.Parse(subparts[0]),
							int.Parse(subparts[1]),
							int.Parse(subparts[2])
						);
					else
						return Color.Gray;
				}
				else
					return Color.Gray;
			}

			/// <summary>
			/// Reads the segment after the first '-', so "250,243,157-200,119,60" gives
			/// (200,119,60); anything after a second '-' is ignored. Missing or short segments
			/// return DarkGray.
			/// </summary>
			public static Color GetBuildColorDark(string color)
			{
				string[] parts = color.Split('-');

				if (parts.Length > 1)
				{
					string[] subparts = parts[1].Split(',');

					if (subparts.Length > 2)
						return Color.FromArgb(
							int.Parse(subparts[0]),
							int.Parse(subparts[1]),
							int.Parse(subparts[2])
						);
					else
						return Color.DarkGray;
				}
				else
					return Color.DarkGray;
			}

			#endregion Methods
		}

		/// <summary>
		/// Per-medium counters for the Contact page: total contacts and how many are older than the
		/// medium's time-out.
		/// </summary>
		public class HtmlMediaStates
		{
			#region Properties

			public int TotalContacts { get; set; }

			/// <summary>
			/// Age limit for the medium; Contact compares each contact's age in seconds against its
			/// TotalSeconds and prints its TotalMinutes in the summary.
			/// </summary>
			public TimeSpan OldContactTimeOut { get; set; }
			public int TotalOldContact { get; set; }

			#endregion Properties

			#region Constructors

			/// <summary>
			/// Both counters start at zero; Contact increments them once per contact of that
			/// medium.
			/// </summary>
			public HtmlMediaStates(TimeSpan oldContactTimeOut)
			{
				this.TotalContacts = 0;
				this.OldContactTimeOut = oldContactTimeOut;
				this.TotalOldContact = 0;
			}

			#endregion Constructors
		}
		#endregion

		#region Fields

		/// <summary>
		/// Configuration file path reread by CheckForConfigChanges; when null or empty, reloading
		/// is skipped entirely.
		/// </summary>
		private string _configFile;
		private HttpDomainSettings _domainSettings;
		private IApplicationDefinition _appDefinition;
		/// <summary>
		/// Current settings. CheckForConfigChanges replaces this reference with a freshly loaded
		/// object, so ThreadCycle and Setting see new values on their next read.
		/// </summary>
		private ElmeVexConfig _configuration;
		/// <summary>
		/// Lazily resolved by the Monitoring property; use the property rather than this field so
		/// the resolution runs.
		/// </summary>
		private IMonitoring _monitoring;
		private MessageList _queueMessages;

		/// <summary>
		/// Background thread handle; Dispose stops it.
		/// </summary>
		private ControlledThread _processing;

		private IDispatcher _disp;
		/// <summary>
		/// Used by the contact detail page to fetch extra item data by key.
		/// </summary>
		private DispatcherClient _dispClient;
		private EventsDispatcher _eventsDispatcher;
		/// <summary>
		/// Provides the named queue pools ("EventQueue", "InternalQueue") used by Stop and
		/// ThreadCycle, and sends state machine resets.
		/// </summary>
		public EventShipping _EventShipping;

		private Admin.AdminAccess _adminAccess;

		public EventProcessing _EventsProcessing;

		public StateMachineSupervisor _SupervisionProcessing;

		/// <summary>
		/// Static counter fields; the static constructor binds performance counter sets against the
		/// ElmeVex type.
		/// </summary>
		public static PerformanceCounter EventQueueCounter;
		public static PerformanceCounter EventProcessingPerSec;

		public static PerformanceCounter SupQueueCounter;
		public static PerformanceCounter SupProcessingPerSec;

		public static PerformanceCounter DispatcherPublisherQueueCounter;
		public static PerformanceCounter DispatcherPublisherProcessingPerSec;

		/// <summary>
		/// Per-request cache of agent state counts per queue. GetStatus sets it to null, and the
		/// first team-related builder to need it fills it through
		/// GenerateBelnoliaAgentStateListTeams.
		/// </summary>
		private SortedList<string, BelnoliaAgentStateListPerItem> _agentStateListTeams = null;

		#endregion Fields

		#region Constructor
		/// <summary>
		/// Binds two performance counter sets against this type once, before its first use.
		/// </summary>
		static ElmeVex()
		{
			try
			{
				// Each Bind sits in its own empty catch, so a failure of one does not prevent the
				// other and cannot make the type initializer throw, which would leave ElmeVex
				// unusable through TypeInitializationException.
				PerformanceCounters.EventServerInstancesCounters.Bind(typeof(ElmeVex), true);
			}
			catch { }
			try
			{
				PerformanceCounters.SupServerInstancesCounters.Bind(typeof(ElmeVex), true);
			}
			catch { }
		}

		/// <summary>
		/// Stores the injected file path, settings, application definition, dispatcher and admin
		/// access before calling Init.
		/// </summary>
		public ElmeVex(string configFile, HttpDomainSettings domainSettings, IApplicationDefinition appDefinition, IDispatcher dispatcher, Admin.AdminAccess adminAccess)
		{
			_domainSettings = domainSettings;
			_appDefinition = appDefinition;
			_configFile = configFile;
			_adminAccess = adminAccess;
			_disp = dispatcher;

			// Runs after every injected field above has been assigned.
			Init();
		}
		#endregion

		#region Properities

		/// <summary>
		/// Resolves the monitor on first use: first the AppDomain data slot "Monitoring", then a
		/// reflection-created monitor whose log level follows the configuration. A setter call
		/// replaces whatever was resolved.
		/// </summary>
		public IMonitoring Monitoring
		{
			get
			{
				if(_monitoring == null)
				{
					// A monitor found in the AppDomain slot keeps its own log level;
					// DebugMonitoringCheck only logs that level.
					_monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
					DebugMonitoringCheck();
				}
				if(_monitoring == null)
				{
					// Fallback monitor created by type name through reflection. Its level becomes
					// All when there is no configuration yet or Debug_Global is on (then the level
					// is logged), otherwise None.
					_monitoring = Activator.CreateInstance(System.Type.GetType("ZalriRex.ApplicationServer.Diagnostics.ServerMonitoring")) as IMonitoring;
					if(_configuration == null) _monitoring.LogLevel = MonitoringLevel.All;
					else
						if(_configuration.Debug_Global) _monitoring.LogLevel = MonitoringLevel.All;

					// The same condition decides whether the level is logged or logging is
					// switched off, so a monitor created with Debug_Global off is silent.
					if (_configuration == null || _configuration.Debug_Global) DebugMonitoringCheck();
					else _monitoring.LogLevel = MonitoringLevel.None;
				}
				return _monitoring;
			}
			set
			{
				_monitoring = value;
			}
		}

		/// <summary>
		/// Public accessor for the dispatcher client that the contact detail page queries.
		/// </summary>
		public DispatcherClient DispatcherClient
		{
			get
			{
				return _dispClient;
			}
			set
			{
				_dispClient = value;
			}
		}

		/// <summary>
		/// Admin data source used by the team and activity pages to resolve teams, queues and
		/// activities.
		/// </summary>
		public Admin.AdminAccess AdminAccess
		{
			get
			{
				return _adminAccess;
			}
			set
			{
				_adminAccess = value;
			}
		}

		#endregion Properities

		#region Public methods

		/// <summary>
		/// Tells the events dispatcher the event server is active.
		/// </summary>
		public void Start()
		{
			_eventsDispatcher.OnEventserverStateChange(true);
		}

		/// <summary>
		/// Shutdown in three steps: announce the server as stopped, wait up to 10 seconds for
		/// "EventQueue" to drain, then serialise the remaining processing pool to a log file.
		/// </summary>
		public void Stop()
		{
			_eventsDispatcher.OnEventserverStateChange(false);

			// This single start time bounds both waits: the 10-second queue drain and the
			// 120-second serialisation phase are measured from the same moment.
			DateTime start = DateTime.Now;
			// Polls every 200 ms; it stops as soon as the queue is empty or 10 seconds have
			// passed, whichever comes first.
			while(_EventShipping.QueuePool("EventQueue").Count > 0 && DateTime.Now.Subtract(start).TotalSeconds < 10)
			{
				System.Threading.Thread.Sleep(200);
			}

				//Serialize data
			if(_EventsProcessing.ProcessingPool.Count > 0)
			{
				// Entered only when items are still in the processing pool after the queue wait.
				Monitoring.Log("SerializeProcessing system start", "ElmeVex");
				// Opens "ProcessingEventPool.log" in the working directory in append mode, so
				// repeated stops add to the same file.
				using(TextWriter sw = new StreamWriter("ProcessingEventPool.log", true))
				{
					// Points the processing pool at the open writer; the writer must stay open
					// until the waiting loop below finishes.
					_EventsProcessing.SetSerializationToFile(sw);

				
					// Starts at 0, so on the first pass only the 120-second limit keeps the loop
					// running.
					int startsize = 0;
					// Continues while items remain and either under 120 s have passed since Stop
					// began or the pool shrank during the last 200 ms. E.g. a pool of 45 at 119.9
					// s and 40 at 120.1 s keeps waiting; it ends at the first poll with no
					// decrease.
					while(_EventsProcessing.ProcessingPool.Count > 0 && (DateTime.Now.Subtract(start).TotalSeconds < 120 || _EventsProcessing.ProcessingPool.Count < startsize))
					{
						startsize = _EventsProcessing.ProcessingPool.Count;
						System.Threading.Thread.Sleep(200);
					}
					// One extra second before the using block disposes the writer.
					System.Threading.Thread.Sleep(1000);
				}




				Monitoring.Log("SerializeProcessing system end", "ElmeVex");
			}
		}

		/// <summary>
		/// Stops the background thread, passing 1000 to ControlledThread.Stop, then logs at
		/// Information level.
		/// </summary>
		public void Dispose()
		{
			_processing.Stop(1000);
			Monitoring.Log("Data activity system stopped", "ElmeVex", MonitoringLevel.Information);
		}

		#endregion Public methods

		#region Private methods

		/// <summary>
		/// Logs the monitor's current LogLevel; returns quietly when no monitor is set and swallows
		/// any logging exception.
		/// </summary>
		private void DebugMonitoringCheck()
		{
			try
			{
				if(_monitoring == null)
				{
					return;
				}
				_monitoring.Log(string.Format("ElmeVex - Monitoring LogLevel : {0}", _monitoring.LogLevel.ToString()), "ElmeVex", MonitoringLevel.Information);
			}
			catch { }
		}

		/// <summary>
		/// Normalises a web-style path by removing every '~' and turning '/' into '\', e.g.
		/// "~/logs/out" becomes "\logs\out".
		/// </summary>
		private string DirInfo(string dir)
		{
			string newDir = dir;
			newDir = newDir.Replace("~", string.Empty);
			newDir = newDir.Replace('/', '\\');
			return newDir;
		}

		/// <summary>
		/// Housekeeping loop run on the controlled thread. After an initial delay it starts the
		/// dispatcher publisher, then on each wake-up checks four independent timers and the daily
		/// reset, each task tracking its own last-run time in milliseconds.
		/// </summary>
		private void ThreadCycle(ControlledThread thread)
		{
			// Starting the reset marker one day back makes the day comparison below differ on the
			// first pass, so a reset can fire on the first day.
			DateTime LastReset = DateTime.Now.Subtract(new TimeSpan(1, 0, 0, 0)) ; // set the starttime to a day before
			// All last-run markers start at 0 while the timer is milliseconds since year 1, so
			// every interval task fires on the first pass.
			long LastSup = 0;
			long LastDispatch = 0;
			long LastDispProd = 0;
			long LastConfigCheck = 0;
			// Sleep accepts the TimeSpan directly; the publisher starts only after this delay.
			System.Threading.Thread.Sleep(_configuration.Supervision_DispatchStartDelay);
			_SupervisionProcessing.DispatcherPublisher.StartProcessing();

			// The loop runs as long as thread.Wait(1000) returns true.
			while(thread.Wait(1000))
			{
				// Ticks are 100 ns, so dividing by 10,000 gives milliseconds.
				long timer = DateTime.Now.Ticks / 10000;
				// Peak values go out five times per configured interval, e.g. a 60-second interval
				// enqueues a request every 12,000 ms. A failed enqueue is logged and the marker
				// still advances, so it is not retried until the next slot.
				if(timer - LastSup >= _configuration.Supervision_DispatchPeakValueInterval.TotalMilliseconds/5)
				{
					try
					{
						_EventShipping.QueuePool("InternalQueue").Enqueue(new StateMachineSendPeakValues());
					}
					catch(Exception e)
					{
						Monitoring.Log("DispatchPeakValues failed", "ElmeVex", MonitoringLevel.Error);
						Monitoring.Log(e.ToString(), "ElmeVex", MonitoringLevel.Error);
					}
					LastSup = timer;
				}

				// The reset window opens only when the current day of month differs from the day
				// of the last reset.
				if(DateTime.Now.Day != LastReset.Day)
				{
					// do the reset
					if(_configuration.StatemachineResetActive)
					{
						// Hour and minute are compared separately against StatemachineResetTime,
						// and both must be at least the configured values.
						if(DateTime.Now.Hour >= _configuration.StatemachineResetTime.Hours && DateTime.Now.Minute >= _configuration.StatemachineResetTime.Minutes)
						{
							StateMachineReset reset = new StateMachineReset();
							DateTime rn = DateTime.Now;
							reset.EventId = 0;
							reset.UTCDateTime = rn.ToUniversalTime();
							reset.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(rn);
							// The reset is sent with EventId 0, the UTC time and the local UTC
							// offset, and no Target, so it applies globally.
							_EventShipping.StateMachineReset(reset);

							// Updated only after a reset is sent; until then the day check keeps
							// matching and the time test is repeated on every pass.
							LastReset = DateTime.Now;
						}
					}
				}

				// Queues a full production refresh every Supervision_DispatchProductionInterval;
				// failures are logged and wait for the next interval.
				if(timer - LastDispProd >= _configuration.Supervision_DispatchProductionInterval.TotalMilliseconds)
				{
					try
					{
						StateMachineSendDispatcher send = new StateMachineSendDispatcher();
						send.Item = DispatcherRefreshItem.Full;
						send.Type = DispatcherRefreshType.Production;
						_EventShipping.QueuePool("InternalQueue").Enqueue(send);
					}
					catch(Exception e)
					{
						Monitoring.Log("DispatchProduction number wrong", "ElmeVex", MonitoringLevel.Error);
						Monitoring.Log(e.ToString(), "ElmeVex", MonitoringLevel.Error);
					}
					LastDispProd = timer;
				}

				// A zero or negative interval disables sending supervision values entirely.
				if(_configuration.Supervision_DispatchInterval > TimeSpan.Zero)
				{
					if(timer - LastDispatch >= _configuration.Supervision_DispatchInterval.TotalMilliseconds)
					{
						try
						{
							StateMachineDispatchSupValues send = new StateMachineDispatchSupValues();
							_EventShipping.QueuePool("InternalQueue").Enqueue(send);																			
						}
						catch(Exception e)
						{
							Monitoring.Log("DispatchSupValues failed", "ElmeVex", MonitoringLevel.Error);
							Monitoring.Log(e.ToString(), "ElmeVex", MonitoringLevel.Error);
						}
						LastDispatch = timer;
					}
				}
				// Reloads configuration every ConfigCheckInterval. The exception is caught so a
				// bad file does not end the loop, and the marker advances either way.
				if (timer - LastConfigCheck >= _configuration.ConfigCheckInterval.TotalMilliseconds)
				{
					try
					{
						this.CheckForConfigChanges();
					}
					catch (Exception ex)
					{
						Monitoring.Log("ElmeVex: exception: " + ex.ToString(), "ElmeVex", MonitoringLevel.Error);
					}
					LastConfigCheck = timer;
				}
			}
		}

		/// <summary>
		/// Returns true and logs both values when they differ by Equals; boxed bools compare by
		/// value, so unchanged flags return false.
		/// </summary>
		private bool debugConfigchange(object oldvalue, object newvalue, string id)
		{
			if (!oldvalue.Equals(newvalue))
			{
				Monitoring.Log(string.Format("ElmeVex = Config Changed for " + id + " old : {0} --- new : {1}", oldvalue.ToString(), newvalue.ToString()), "ElmeVex", MonitoringLevel.Information);
				return true;
			}
			return false;
		}


		/// <summary>
		/// Loads the configuration file again and compares selected settings with the current ones.
		/// Changed values are logged and pushed into the live supervision, dispatcher and
		/// processing objects; the debug flags follow Debug_Global. Finally the new settings object
		/// replaces _configuration.
		/// </summary>
		private void CheckForConfigChanges()
		{
			// No file path means no reload and no change at all.
			if (!string.IsNullOrEmpty(_configFile))
			{

				ElmeVexConfig oldSettings = _configuration as ElmeVexConfig;
				// A separate settings object is loaded so the current one stays intact until the
				// comparison is done.
				ElmeVexConfig newSettings = new ElmeVexConfig(_configFile, false, _domainSettings, _appDefinition.ApplicationID);
				newSettings.DebugActive = false;
				newSettings.GetConfig();

				// Supervision_NotInQueueTime is in milliseconds: e.g. 5000 becomes a
				// MinQueueDuration of 5 seconds.
				if(newSettings.Supervision_NotInQueueTime != oldSettings.Supervision_NotInQueueTime)
				{
					Monitoring.Log(string.Format("ElmeVex = Config Changed for NotInQueueTime --- Old Value {0} : New Value {1}", newSettings.Supervision_NotInQueueTime, oldSettings.Supervision_NotInQueueTime), "ElmeVex", MonitoringLevel.Information);
					oldSettings.Supervision_NotInQueueTime = newSettings.Supervision_NotInQueueTime;
					_SupervisionProcessing.Config.MinQueueDuration = new TimeSpan(0,0,0,0, oldSettings.Supervision_NotInQueueTime);
				}

				// Only stored in the settings; ThreadCycle reads this interval on its next pass.
				if(newSettings.Supervision_DispatchPeakValueInterval != oldSettings.Supervision_DispatchPeakValueInterval)
				{
					Monitoring.Log(string.Format("ElmeVex = Config Changed for Supervision_DispatchPeakValueInterval --- Old Value {0} : New Value {1}", newSettings.Supervision_DispatchPeakValueInterval, oldSettings.Supervision_DispatchPeakValueInterval), "ElmeVex", MonitoringLevel.Information);
					oldSettings.Supervision_DispatchPeakValueInterval = newSettings.Supervision_DispatchPeakValueInterval;
				}

				if(newSettings.AutoStopQueueIvrAfterAgentProcessing != oldSettings.AutoStopQueueIvrAfterAgentProcessing)
				{
					Monitoring.Log(string.Format("ElmeVex = Config Changed for AutoStopQueueIvrAfterAgentProcessing --- Old Value {0} : New Value {1}", newSettings.AutoStopQueueIvrAfterAgentProcessing, oldSettings.AutoStopQueueIvrAfterAgentProcessing), "ElmeVex", MonitoringLevel.Information);
					oldSettings.AutoStopQueueIvrAfterAgentProcessing = newSettings.AutoStopQueueIvrAfterAgentProcessing;
					_SupervisionProcessing.Config.AutoStopQueueIvrAfterAgentProcessing = oldSettings.AutoStopQueueIvrAfterAgentProcessing;
				}

				// System processing time-out is copied into the state machine config when it
				// changes.
				if(newSettings.SystemProcessingTimeOut != oldSettings.SystemProcessingTimeOut)
				{
					Monitoring.Log(string.Format("ElmeVex = Config Changed for SystemProcessingTimeOut --- Old Value {0} : New Value {1}", newSettings.SystemProcessingTimeOut, oldSettings.SystemProcessingTimeOut), "ElmeVex", MonitoringLevel.Information);
					oldSettings.SystemProcessingTimeOut = newSettings.SystemProcessingTimeOut;
					_SupervisionProcessing.Config.SystemProcessingTimeOut = oldSettings.SystemProcessingTimeOut;
				}

				// Dispatch item selection is handed straight to the dispatcher publisher.
				if(newSettings.Supervision_DispatchItems != oldSettings.Supervision_DispatchItems)
				{
					Monitoring.Log(string.Format("ElmeVex = Config Changed for Supervision_DispatchItems --- Old Value {0} : New Value {1}", newSettings.Supervision_DispatchItems, oldSettings.Supervision_DispatchItems), "ElmeVex", MonitoringLevel.Information);
					oldSettings.Supervision_DispatchItems = newSettings.Supervision_DispatchItems;
					_SupervisionProcessing.DispatcherPublisher.DispatchEvents = oldSettings.Supervision_DispatchItems;
				}

				// Becomes true when Debug_Global or any Debug_Level flag changes; it triggers
				// re-applying component flags below and logging the monitor level at the end.
				bool debugcheck = false;

				if (debugConfigchange(newSettings.Debug_Global, oldSettings.Debug_Global, "Debug_Global"))
				{
					debugcheck = true;
				}


				// When this flag changed, the component gets the new value only if Debug_Global is
				// on and false otherwise. When only Debug_Global changed, the else branch
				// re-applies a value from the new settings.
				if (debugConfigchange(newSettings.Debug_Database, oldSettings.Debug_Database, "Debug_Database"))
				{
					if (newSettings.Debug_Global) 
						_EventsProcessing.DebugDatabaseActive = newSettings.Debug_Database;
					else
						_EventsProcessing.DebugDatabaseActive = false;
				}
				else if (debugcheck)
				{
					_EventsProcessing.DebugDatabaseActive = newSettings.Debug_Database;
				}

				if (debugConfigchange(newSettings.Debug_DispatcherClientTriggers, oldSettings.Debug_DispatcherClientTriggers, "Debug_DispatcherClientTriggers"))
				{
					if (newSettings.Debug_Global) 
						_eventsDispatcher.DebugActive = newSettings.Debug_DispatcherClientTriggers;
					else
						_eventsDispatcher.DebugActive = false;
				}
				else if (debugcheck)
				{
					_eventsDispatcher.DebugActive = newSettings.Debug_Database;
				}

				if (debugConfigchange(newSettings.Debug_DispatcherPublisher, oldSettings.Debug_DispatcherPublisher, "Debug_DispatcherPublisher"))
				{
					if (newSettings.Debug_Global) 
						_SupervisionProcessing.DispatcherPublisher.DebugActive = newSettings.Debug_DispatcherPublisher;
					else
						_SupervisionProcessing.DispatcherPublisher.DebugActive = false;
				}
				else if (debugcheck)
				{
					_SupervisionProcessing.DispatcherPublisher.DebugActive = newSettings.Debug_Database;
				}

				if (debugConfigchange(newSettings.Debug_EventServer, oldSettings.Debug_EventServer, "Debug_EventServer"))
				{
					if (newSettings.Debug_Global) 
						_EventsProcessing.DebugActive = newSettings.Debug_EventServer;
					else
						_EventsProcessing.DebugActive = false;
				}
				else if (debugcheck)
				{
					_EventsProcessing.DebugActive = newSettings.Debug_Database;
				}

				if (debugConfigchange(newSettings.Debug_StateMachine, oldSettings.Debug_StateMachine, "Debug_StateMachine"))
				{
					if (newSettings.Debug_Global) 
						_SupervisionProcessing.Config.DebugActive = newSettings.Debug_StateMachine;
					else
						_SupervisionProcessing.Config.DebugActive = false;
				}
				else if (debugcheck)
				{
					_SupervisionProcessing.Config.DebugActive = newSettings.Debug_Database;
				}

				// Level flags do not change any component here; they only set debugcheck so the
				// monitor level is logged after the swap.
				if (debugConfigchange(newSettings.Debug_LevelCritical, oldSettings.Debug_LevelCritical, "Debug_LevelCritical"))
				{
					debugcheck = true;
				}
				if (debugConfigchange(newSettings.Debug_LevelDebug, oldSettings.Debug_LevelDebug, "Debug_LevelDebug"))
				{
					debugcheck = true;
				}
				if (debugConfigchange(newSettings.Debug_LevelError, oldSettings.Debug_LevelError, "Debug_LevelError"))
				{
					debugcheck = true;
				}
				if (debugConfigchange(newSettings.Debug_LevelInfo, oldSettings.Debug_LevelInfo, "Debug_LevelInfo"))
				{
					debugcheck = true;
				}
				if (debugConfigchange(newSettings.Debug_LevelWarning, oldSettings.Debug_LevelWarning, "Debug_LevelWarning"))
				{
					debugcheck = true;
				}
				if (debugConfigchange(newSettings.Debug_LevelCritical, oldSettings.Debug_LevelCritical, "Debug_LevelCritical"))
				{
					debugcheck = true;
				}


				// From here on every reader of _configuration sees the new file's values, not only
				// the settings pushed above.
				this._configuration = newSettings;
				if (debugcheck) DebugMonitoringCheck();
			}
		}

		/// <summary>
		/// Entry point of the status console. Clears the team cache so each request recomputes it,
		/// then picks a page by the "type" value, compared case-sensitively; a missing or unknown
		/// type shows the dashboard and any exception returns "Status not available".
		/// </summary>
		public string GetStatus(SortedDictionary<string, string> command)
		{
			// Clearing the cache here makes the Teams page's queue and activity tables share one
			// fresh aggregation per request.
			_agentStateListTeams = null;
			try
			{
				if(command.ContainsKey("type"))
				{

					if(command["type"] == "modules")
						return HtmlPage(Modules());
					if(command["type"] == "agent")
					{
						return HtmlPage(Agent());
					}
					if(command["type"] == "agentdetail")
						return HtmlPage(Agent(command));
					if(command["type"] == "outbounddetail")
						return HtmlPage(Outbound(command));
					if(command["type"] == "inbounddetail")
						return HtmlPage(Inbound(command));
					if(command["type"] == "contact")
						return HtmlPage(Contact());
					if(command["type"] == "contactdetail")
						return HtmlPage(Contact(command));
					if(command["type"] == "setting")
						return HtmlPage(Setting());
					if(command["type"] == "teams")
						return HtmlPage(Teams());
					if(command["type"] == "queue")
						return HtmlPage(Queue());
					if(command["type"] == "state")
						return HtmlPage(State());
					// The CSV export and the ping reply are returned raw, without the HtmlPage
					// wrapper, so callers get plain text.
					if(command["type"] == "contactlist")
						return ContactRawList();
					if(command["type"] == "ping")
						return Ping();
					// Sends a state machine reset built the same way as the daily one; with an
					// "id" parameter it is limited to that Target, otherwise it is global.
					if(command["type"] == "reset")
					{
						StateMachineReset reset = new StateMachineReset();
						DateTime rn = DateTime.Now;
						reset.EventId = 0;
						reset.UTCDateTime = rn.ToUniversalTime();
						reset.TimezoneOffset = TimeZone.CurrentTimeZone.GetUtcOffset(rn);
						if(command.ContainsKey("id"))
						{
							reset.Target = command["id"];
							_EventShipping.StateMachineReset(reset);
							return "Target reset executed";
						}
						_EventShipping.StateMachineReset(reset);
						return "Global reset executed";
					}
					// A "type" value that matches none of the branches falls back to the
					// dashboard, the same as a request without "type".
					return HtmlPage(Dashboard());
				}

				return HtmlPage(Dashboard());
			}
			catch { return "Status not available"; }
		}

		/// <summary>
		/// Parameterless variant that returns the overview page; unlike the keyed variant it
		/// appends the exception text on failure.
		/// </summary>
		public string GetStatus()
		{
			_agentStateListTeams = null;
			try
			{
				return HtmlPage(Overview());
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Overview page: agent state summary, outbound and inbound activity tables and the queue
		/// table, plus links to the detail pages.
		/// </summary>
		private string Overview()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.Append("<h1>Event Server</h1>");
				sb.AppendLine("<h2>Agent States</h2>");
				sb.AppendLine(AgentStateSummary());
				sb.AppendLine(HtmlLink("agentlist", "Agent List", "agent", ""));
				sb.AppendLine(HtmlLink("teams", "Team List", "teams", ""));
				sb.AppendLine("<h2>Outbound Activities</h2>");
				sb.AppendLine(Outbound());
				sb.AppendLine("<h2>Inbound Activities</h2>");
				sb.AppendLine(Inbound());
				sb.AppendLine("<h2>Queues</h2>");
				sb.AppendLine(QueueList());
				sb.AppendLine(HtmlLink("queue", "Queue List", "queue", ""));
				sb.AppendLine("<h2>Contacts</h2>");
				sb.AppendLine(HtmlLink("contactlink", "Contact List", "contact", ""));
				sb.AppendLine("<h2>State Machine</h2>");
				sb.AppendLine(HtmlLink("state", "State Machine", "state", ""));
				sb.AppendLine("<h2>Modules</h2>");
				sb.AppendLine(HtmlLink("moduleslink", "Loaded Modules", "modules", ""));
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Lists loaded assemblies whose company attribute begins with one of two fixed prefixes
		/// (case-insensitive), with file versions, and ends with a fingerprint of that list.
		/// </summary>
		private string Modules()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				Assembly[] list = AppDomain.CurrentDomain.GetAssemblies();
				List<string> namearray = new List<string>();
				foreach(Assembly asm in list)
				{
					object[] ObjArr = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
					if(ObjArr.Length > 0)
					{
						AssemblyCompanyAttribute attribute = ObjArr[0] as AssemblyCompanyAttribute;
						if(attribute != null)
						{
							// Only the first AssemblyCompanyAttribute is examined; assemblies
							// without one are skipped.
							if(attribute.Company.StartsWith("Belnolia", StringComparison.OrdinalIgnoreCase) || attribute.Company.StartsWith("ZalriRex", StringComparison.OrdinalIgnoreCase))
							{
								// File version comes from the assembly's file on disk; without one
								// only the assembly name is listed.
								System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
								if(versionInfo != null && versionInfo.FileVersion != null)
									namearray.Add(asm.GetName().Name + " " + versionInfo.FileVersion);
								else
									namearray.Add(asm.GetName().Name);
							}
						}
					}
				}
				// Sorting makes the order, and with it the fingerprint below, independent of load
				// order.
				namearray.Sort();
				sb.AppendLine("<h2>Inforamation</h2>");
				sb.Append("<table class=\"dash\">");
				foreach(string item in namearray)
				{
					sb.AppendFormat("<tr><td>{0}</td></tr>", item);
				}
				// MD5 over the comma-joined sorted list, Base64-encoded: the 16-byte digest gives
				// a 24-character string. The same modules and versions always give the same value,
				// and any difference changes it.
				sb.AppendFormat("<tr><td>{0}</td></tr>", Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Default.GetBytes(string.Join(",", namearray.ToArray())))));
				sb.Append("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Static page of links to the other console pages. Detail links pass no id, so those pages
		/// show "Item  not found" until an id is given.
		/// </summary>
		private string Dashboard()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.Append("<h2>Dashboard</h2>");
				sb.Append("<table class=\"dash\">");
				sb.Append("<tr><th>Page</th><th>Info</th></tr>");
				sb.AppendFormat("<tr><td><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td><td>{2}</td></tr>", "agentdetail", "Agent Detail", "");
				sb.AppendFormat("<tr><td colspan=\"2\"><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td></tr>", "agent", "Agents");
				sb.AppendFormat("<tr><td colspan=\"2\"><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td></tr>", "state", "State Machine");
				sb.AppendFormat("<tr><td colspan=\"2\"><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td></tr>", "setting", "Settings");
				sb.AppendFormat("<tr><td><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td><td>{2}</td></tr>", "contactdetail", "Contact Detail", "");
				sb.AppendFormat("<tr><td colspan=\"2\"><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td></tr>", "contact", "Contacts");
				sb.AppendFormat("<tr><td colspan=\"2\"><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td></tr>", "modules", "Modules");
				sb.AppendFormat("<tr><td><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td><td>{2}</td></tr>", "inbounddetail", "Inbound Activity Detail", "");
				sb.AppendFormat("<tr><td><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td><td>{2}</td></tr>", "outbounddetail", "Outbound Activity Detail", "");
				sb.AppendFormat("<tr><td colspan=\"2\"><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td></tr>", "teams", "Teams");
				sb.AppendFormat("<tr><td colspan=\"2\"><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td></tr>", "queue", "Queues");
				sb.Append("</table>");
				sb.Append("<h2>Export</h2>");
				sb.Append("<table class=\"dash\">");
				sb.Append("<tr><th>Page</th><th>Info</th></tr>");
				sb.AppendFormat("<tr><td><a href=\"javascript:loadWindowData('{0}')\">{1}</a></td><td>{2}</td></tr>", "contactlist", "Contact List (csv)", "");
				sb.Append("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Wraps a fragment in a full HTML document with the shared CSS classes and two script
		/// helpers. Every HTML page of the console passes through here.
		/// </summary>
		private string HtmlPage(string content)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.Append("<html><head>");
				sb.Append("<title>Event Server Status</title>");
				sb.Append("<meta http-equiv=\"Cache-Control\" content=\"no-cache\">");
				sb.Append("<style type=\"text/css\">\r\n");
				sb.Append("body { font-family: Verdana, Arial; font-size: 11px; ");
				sb.Append("}\r\n");
				sb.Append("h2 { font-size: 14px; color: #004080; }\r\n");
				sb.Append("table.tbl ");
				sb.Append("{ ");
				sb.Append("border-collapse: collapse; ");
				sb.Append("margin-bottom: 8px; ");
				sb.Append("empty-cells: show; ");
				sb.Append("}\r\n");
				sb.Append("table.tbl th, ");
				sb.Append("table.tbl td ");
				sb.Append("{ ");
				sb.Append("border: 1px solid #888888; ");
				sb.Append("padding: 2px 4px; ");
				sb.Append("}\r\ntable.tbl th { background-color: #ccccff; ");
				sb.Append("border: 1px solid #888888; ");
				sb.Append(" }\r\n");
				sb.Append("tr.darkRow { ");
				sb.Append("background-color: #e3f3f2; ");
				sb.Append(" }\r\n");
				sb.Append("tr.lightRow { ");
				sb.Append("background-color: #f3f6fd; ");
				sb.Append(" }\r\n");
				sb.Append("td.sep { ");
				sb.Append("background-color: #004080; height: 2px; ");
				sb.Append(" }\r\n");
				sb.Append(".subRow { ");
				sb.Append("font-size: 10px; ");
				sb.Append("color: #555555; ");
				sb.Append("background-color: #ffffff; ");
				sb.Append("}\r\n");
				sb.Append("table.tbl td ");
				sb.Append("{ ");
				sb.Append("border: 1px solid #888888; ");
				sb.Append("padding: 2px 4px; ");
				sb.Append("vertical-align: top; ");
				sb.Append("white-space: nowrap; ");
				sb.Append("}\r\n</style>\r\n");
				sb.Append("<script type=\"text/javascript\">\r\n");
				// loadWindowData navigates to "?type=..." and appends "&id=..." only when an id is
				// passed; GetStatus receives these as the command keys.
				sb.Append("function loadWindowData(type, id) ");
				sb.Append("{ var url = '?type=' + type; ");
				sb.Append("if (");
				sb.Append("id) url = url + '&id=' + id; ");
				sb.Append("window.location.href = url; ");
				sb.Append("}\r\n");
				// toggle shows or hides the element with the given id by switching its display
				// style; if no such element exists it navigates to the page for type instead.
				sb.Append("function toggle(id, type) { var e = document.getElementById(id); ");
				sb.Append("if (");
				sb.Append("e) e.style.display = (e.style.display == 'none' ? '' : 'none'); ");
				sb.Append("else loadWindowData(type); ");
				sb.Append("}\r\n");
				sb.Append("</script>");
				sb.Append("</head><body>");
				sb.AppendLine("<div id=\"main\">");
				// Timestamp in the server's local time, rendered with the current culture's
				// default format.
				sb.AppendFormat("<p>Generated : {0}</p>", DateTime.Now);
				sb.Append(content);
				sb.AppendLine("</div></body></html>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Compact queue table for the overview. Email queues are skipped; rows alternate starting
		/// with "darkRow" because the counter starts at 0.
		/// </summary>
		private string QueueList()
		{
			StringBuilder sb = new StringBuilder();
			int ctr = 0;

			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Queue Id</th><th>Queue Description</th><th>Waiting</th><th>Processed</th><th>Processed<br/>(direct)</th><th>Processed<br/>(waiting)</th><th>Processed<br/>(overflow)</th><th>Abandoned</th></tr>");
				foreach(Queue item in _SupervisionProcessing.Queue.Values)
				{
					// Only non-email queues are listed here; Queue shows email queues in a table
					// of their own.
					if(item.Type != QueueType.Email)
					{
						string dis = "lightRow";
						if(ctr % 2 == 0)
							dis = "darkRow";
						sb.AppendFormat("<tr class=\"{8}\"><th scope=\"row\">{0}</th><td>{1}</td><td align=\"center\">{2}</td><td align=\"center\">{3}</td><td align=\"center\">{4}</td><td align=\"center\">{5}</td><td align=\"center\">{6}</td><td align=\"center\">{7}</td></tr>", item.Id, item.Description, NotNull(item.RealTime.Waiting), NotNull(item.History.Processed), NotNull(item.History.ProcessedDirect), NotNull(item.History.ProcessedWaiting), NotNull(item.History.ProcessedOverflow), NotNull(item.History.Abandoned), dis);
						ctr++;
					}
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception ex)
			{
				return "Queue not available : " + ex.ToString();
			}
		}

		/// <summary>
		/// Full queue page with inbound and email queues in separate tables. The stripe counter is
		/// not reset between them, so after three inbound rows the first email row is odd and gets
		/// "lightRow".
		/// </summary>
		private string Queue()
		{
			StringBuilder sb = new StringBuilder();
			int ctr = 0;

			try
			{
				sb.AppendLine("<h2>Queue List</h2>");
				sb.AppendLine("<h2>Inbound Queue</h2>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Queue Id</th><th>Queue Description</th><th>Waiting</th><th>Processed</th><th>Processed<br/>(direct)</th><th>Processed<br/>(waiting)</th><th>Processed<br/>(overflow)</th><th>Abandoned</th></tr>");
				foreach(Queue item in _SupervisionProcessing.Queue.Values)
				{
					if(item.Type != QueueType.Email)
					{
						string dis = "lightRow";
						if(ctr % 2 == 0)
							dis = "darkRow";
						sb.AppendFormat("<tr class=\"{8}\"><th scope=\"row\">{0}</th><td>{1}</td><td align=\"center\">{2}</td><td align=\"center\">{3}</td><td align=\"center\">{4}</td><td align=\"center\">{5}</td><td align=\"center\">{6}</td><td align=\"center\">{7}</td></tr>", item.Id, item.Description, NotNull(item.RealTime.Waiting), NotNull(item.History.Processed), NotNull(item.History.ProcessedDirect), NotNull(item.History.ProcessedWaiting), NotNull(item.History.ProcessedOverflow), NotNull(item.History.Abandoned), dis);
						ctr++;
					}
				}
				sb.AppendLine("</table>");

				sb.AppendLine("<h2>Email Queue</h2>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Queue Id</th><th>Queue Description</th><th>Waiting</th><th>Processed</th><th>Processed<br/>(direct)</th><th>Processed<br/>(waiting)</th><th>Processed<br/>(overflow)</th><th>Abandoned</th></tr>");
				// Second pass over the same collection, this time keeping only email queues.
				foreach(Queue item in _SupervisionProcessing.Queue.Values)
				{
					if(item.Type == QueueType.Email)
					{
						string dis = "lightRow";
						if(ctr % 2 == 0)
							dis = "darkRow";
						sb.AppendFormat("<tr class=\"{8}\"><th scope=\"row\">{0}</th><td>{1}</td><td align=\"center\">{2}</td><td align=\"center\">{3}</td><td align=\"center\">{4}</td><td align=\"center\">{5}</td><td align=\"center\">{6}</td><td align=\"center\">{7}</td></tr>", item.Id, item.Description, NotNull(item.RealTime.Waiting), NotNull(item.History.Processed), NotNull(item.History.ProcessedDirect), NotNull(item.History.ProcessedWaiting), NotNull(item.History.ProcessedOverflow), NotNull(item.History.Abandoned), dis);
						ctr++;
					}
				}
				return sb.ToString();
			}
			catch(Exception ex)
			{
				return "Queue not available : " + ex.ToString();
			}
		}

		/// <summary>
		/// Counts agents per current state and prints totals plus one row per state with a ratio
		/// bar against logged-in agents. Undefined and LoggedOut are excluded from both the rows
		/// and the logged-in total.
		/// </summary>
		private string AgentStateSummary()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				// Pre-seeding each shown state with 0 lets the increment below use the indexer
				// safely and keeps empty states visible as rows.
				SortedList<AgentStates, Int32> totals = new SortedList<AgentStates, Int32>();
				foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
				{
					if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
					{
						totals[type] = 0;
					}
				}

				int agents = 0;
				int loggedIn = 0;
				foreach(AgentDescription item in _SupervisionProcessing.AgentList.Values)
				{
					// A failure reading one agent's state skips that agent but it is still counted
					// in the total, since agents++ runs first.
					try
					{
						agents++;
						if(item.AgentStateList.Current.Value != AgentStates.LoggedOut && item.AgentStateList.Current.Value != AgentStates.Undefined)
						{
							totals[item.AgentStateList.Current.Value]++;
							loggedIn++;
						}
					}
					catch { }
				}

				sb.AppendFormat("<p>Total agents : {0}</p>", agents);
				sb.AppendFormat("<p>Logged in agents : {0}</p>", loggedIn);
				sb.AppendLine("<table class=\"tbl\" width=\"400\">");
				sb.AppendLine("<tr><th>Agent State</th><th>Agents</th><th>Ratio</th></tr>");
				foreach(AgentStates type in totals.Keys)
				{
					// The bar width is count over logged-in agents, e.g. 3 of 12 gives 25% of a
					// 100-pixel bar, coloured by the light agent colour of that state.
					sb.AppendFormat("<tr><td>{0}</td><td align=\"center\">{1}</td><td>{2}</td></tr>", type.ToString(), totals[type].ToString(), GenerateHTMLLineByState(totals[type], loggedIn, 100, BelnoliaColors.GetAgentColor(type)));
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Agent page: the state summary, a table of logged-in agents, then a table of all agents
		/// with each agent's current contacts in a sub-row.
		/// </summary>
		private string Agent()
		{
			// The second table has seven columns, so the contact sub-row spans its full width.
			string colspan = "7";
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.AppendLine("<div id=\"ajaxMask\">Loading...</div>");
				sb.AppendLine("<h2>Agent States</h2>");
				sb.AppendLine(AgentStateSummary());
				sb.AppendLine("<h2>Logged In Agents</h2>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Agent Id</th><th>Name</th><th>Agent Account</th><th>Extension</th><th>Ip Address</th><th>State</th><th>State Starttime</th><th>Supervisor</th><th>History</th><th>Contacts</th></tr>");

				foreach (AgentDescription item in _SupervisionProcessing.AgentList.Values)
				{
					if(item.AgentStateList.Current.Value != AgentStates.LoggedOut && item.AgentStateList.Current.Value != AgentStates.Undefined)
					{
						// Supervisor is "Yes" when bit value 2 is set in UserRoles: OR-ing 2 into
						// the value leaves it unchanged only if that bit is already on, e.g. 6
						// gives Yes and 5 gives No.
						sb.AppendFormat("<tr><td><a href=\"javascript:loadWindowData('agentdetail','{0}')\">{0}</a></td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td align=\"center\">{8}</td><td align=\"center\">{9}</td></tr>",
							item.Parameters.AgentId,
							item.Parameters.AgentFirstName + " " + item.Parameters.AgentLastName,
							item.Parameters.AgentAccount,
							item.Parameters.Extenstion,
							item.Parameters.IpAddress,
							item.AgentStateList.Current.Value.ToString(),
							item.AgentStateList.Current.StartTime.ToString(),
							((int)item.Parameters.UserRoles | 2) == (int)item.Parameters.UserRoles ? "Yes" : "No",
							item.AgentStateList.History.Count,
							item.CurrentContacts.Count);
					}
				}
				sb.AppendLine("</table>");

				sb.AppendLine("<br/>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Agent Id</th><th>Agent Account</th><th>State</th><th>State Starttime</th><th>History</th><th>Status</th><th>Contacts</th></tr>");
				// Second table lists every agent; the status string is used both as the row's CSS
				// class and as a visible cell.
				foreach (AgentDescription item in _SupervisionProcessing.AgentList.Values)
				{
					string status = "loggedIn";
					if(item.AgentStateList.Current.Value == AgentStates.LoggedOut || item.AgentStateList.Current.Value == AgentStates.Undefined)
					{
						status = "loggedOut";
					}
					sb.AppendFormat("<tr class=\"{5}\"><td><a href=\"javascript:loadWindowData('agentdetail','{0}')\">{0}</a></td><td>{1}</td><td>{2}</td><td>{3}</td><td align=\"center\">{4}</td><td>{5}</td><td align=\"center\">{6}</td></tr>",
						item.Parameters.AgentId,
						item.Parameters.AgentAccount,
						item.AgentStateList.Current.Value.ToString(),
						item.AgentStateList.Current.StartTime.ToString(),
						item.AgentStateList.History.Count,
						status,
						item.CurrentContacts.Count);
					// A nested contacts table is added only for agents that currently hold
					// contacts.
					if(item.CurrentContacts.Count > 0)
					{
						sb.AppendFormat("<tr class=\"{0}\"><td colspan=\"{2}\">{1}</td></tr>", "subRow", CurrentContactsList(item), colspan);
					}
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Per-agent contacts table. Role and action are read from each contact's CurrentAgentList
		/// entry for this agent; an exception anywhere turns the whole table into error text.
		/// </summary>
		private string CurrentContactsList(AgentDescription item)
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Contact Id</th><th>Campaign Id</th><th>Activity Id</th><th>Contact Type</th><th>Role</th><th>Action</th><th>Starttime</th></tr>");
				foreach(ContactDescription itemCd in item.CurrentContacts.Values)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td></tr>", itemCd.Parameters.ContactId, itemCd.Parameters.CampaignId, itemCd.Parameters.ActivityId, itemCd.Parameters.ContactTypeDescription, itemCd.CurrentAgentList[item.Parameters.AgentId].Role.ToString(), itemCd.CurrentAgentList[item.Parameters.AgentId].Current.Value.ToString(), itemCd.CurrentAgentList[item.Parameters.AgentId].Current.StartTime.ToString());
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Agent detail page for the "id" parameter: fixed fields, then name/value pairs from the
		/// parameters, the item, the supervision history and production data.
		/// </summary>
		private string Agent(SortedDictionary<string, string> filter)
		{
			string colspan = "2";
			StringBuilder sb = new StringBuilder();
			string titleClass = "sectionTitle";
			try
			{
				string[] names = null;
				string[] values = null;

				sb.AppendLine("<h2>Agent Detail</h2>");

				string curId = "";
				// Without an id the lookup uses "" and normally ends in the "not found" message.
				if(filter.ContainsKey("id")) curId = filter["id"];

				AgentDescription item;
				if(_SupervisionProcessing.AgentList.TryGetValue(curId, out item))
				{
					sb.AppendLine("<h3>Parameters</h3>");
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "General");
					sb.Append(TDRow("Account", item.Parameters.AgentAccount));
					sb.Append(TDRow("First Name", item.Parameters.AgentFirstName));
					sb.Append(TDRow("Last Name", item.Parameters.AgentLastName));
					sb.Append(TDRow("Agent Id", item.Parameters.AgentId));
					sb.Append(TDRow("Ip Address", item.Parameters.IpAddress));
					sb.Append(TDRow("Extension", item.Parameters.Extenstion));
					sb.Append(TDRow("User Roles", item.Parameters.UserRoles.ToString()));
					sb.Append(TDRow("Current Pause Description", item.Parameters.CurrentPauseDescription));
					sb.Append(TDRow("Current Pause Id", item.Parameters.CurrentPauseId));
					sb.Append(TDRow("Last Login Time (Dispatcher)", item.Parameters.LastLoginTimeDispatcher.ToString("yyyy-MM-dd HH:mm:ss")));
					sb.Append(TDRow("Last Login Time (Dispatcher UTC)", item.Parameters.LastLoginTimeDispatcherUtc.ToString("yyyy-MM-dd HH:mm:ss")));
					sb.Append(TDRow("Last Login TimeZone", item.Parameters.LastLoginTimeTimeZone.TotalMilliseconds.ToString() + " ms"));
					sb.Append(TDRow("Last Login Time UTC", item.Parameters.LastLoginTimeUtc.ToString("yyyy-MM-dd HH:mm:ss")));
					sb.AppendLine("</table>");

					sb.AppendLine("<h3>Dispatcher Values</h3>");
					// Names and values arrays are paired by index; the loop runs over the names
					// array's length.
					names = item.Parameters.ToDispatcherPropertyNameArray(2);
					values = item.Parameters.ToDispatcherValueArray();
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Parameters");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.ToDispatcherPropertyNameArray(2);
					values = item.ToDispatcherValueArray();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Item");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.SupervisionHistory.ToDispatcherPropertyNameArray(2);
					values = item.SupervisionHistory.ToDispatcherValueArray();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "History");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.Production.GetDispatcherFieldNames();
					values = item.Production.GetDispatcherValues();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Production");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}
					sb.AppendLine("</table>");
					return sb.ToString();
				}
				// The unknown id is HTML-encoded before it is echoed back.
				sb.AppendFormat("<p>Item {0} not found</p>", WebUtility.HtmlEncode(curId));
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Outbound activity table with real-time state counts; zero counts print as blanks through
		/// NotNull.
		/// </summary>
		private string Outbound()
		{
			StringBuilder sb = new StringBuilder("");
			int ctr = 0;
			try
			{
				int total = 0;
				// Rows go to a separate builder because the dialing total printed above the table
				// is known only after all rows are visited.
				StringBuilder itemsPredictive = new StringBuilder();
				itemsPredictive.AppendLine("<table class=\"tbl\">");
				itemsPredictive.AppendLine("<tr class=\"darkRow\"><th scope=\"col\">Id</th><th>Description</th><th>Mode</th><th>MediaType</th><th>System Preprocessing</th><th>Closing</th><th>Ivr</th><th>Waiting</th><th>Online</th><th>WrapUp</th><th>Transfer</th><th>Overflowing</th><th>Preview</th></tr>");

				foreach (Outbound item in _SupervisionProcessing.Outbound.Values)
				{
					string dis = "lightRow";
					if (ctr % 2 == 0)
						dis = "darkRow";

					itemsPredictive.AppendFormat("<tr class=\"{13}\"><td><a href=\"javascript:loadWindowData('outbounddetail','{0}')\">{0}</a></td><td nowrap=\"\">{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td><td>{9}</td><td>{10}</td><td>{11}</td><td>{12}</td></tr>",
						item.Id, item.Description, item.Mode.ToString(), item.MediaTypeDescription,
						NotNull(item.RealTime.SystemPreprocessing),
						NotNull(item.RealTime.Closing),
						NotNull(item.RealTime.Ivr),
						NotNull(item.RealTime.Waiting),
						NotNull(item.RealTime.Online),
						NotNull(item.RealTime.WrapUp),
						NotNull(item.RealTime.Transfer),
						NotNull(item.RealTime.Overflowing),
						NotNull(item.RealTime.Preview),
						dis);
					// The total adds up SystemPreprocessing counts only, shown as "Total dialing".
					total += item.RealTime.SystemPreprocessing;
					ctr++;
				}

				itemsPredictive.AppendLine("</table>");

				sb.AppendFormat("<b>Total dialing: ({0})</b><br/>", total.ToString());
				sb.AppendLine(itemsPredictive.ToString());
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Outbound detail page for the "id" parameter, built like the agent detail page from
		/// paired dispatcher names and values.
		/// </summary>
		private string Outbound(SortedDictionary<string, string> filter)
		{
			string colspan = "2";
			StringBuilder sb = new StringBuilder();
			string titleClass = "sectionTitle";
			try
			{
				string[] names = null;
				string[] values = null;

				sb.AppendLine("<h2>Outbound Activity Detail</h2>");

				string curId = "";
				if(filter.ContainsKey("id")) curId = filter["id"];

				Outbound item;
				if(_SupervisionProcessing.Outbound.TryGetValue(curId, out item))
				{
					sb.AppendLine("<h3>Parameters</h3>");
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "General");
					sb.Append(TDRow("Id", item.Id));
					sb.Append(TDRow("Description", item.Description));
					sb.Append(TDRow("Campaign Id", item.CampaignId));
					sb.Append(TDRow("Campaign Name", item.CampaignName));
					sb.Append(TDRow("Media Type", item.MediaTypeDescription));
					sb.Append(TDRow("Mode", item.Mode.ToString()));
					sb.AppendLine("</table>");

					sb.AppendLine("<h3>Dispatcher Values</h3>");
					names = item.ToDispatcherPropertyNameArray(2);
					values = item.ToDispatcherValueArray();
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Parameters");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.RealTime.ToDispatcherPropertyNameArray(2);
					values = item.RealTime.ToDispatcherValueArray();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Item");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.History.ToDispatcherPropertyNameArray(2);
					values = item.History.ToDispatcherValueArray();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "History");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.Production.GetDispatcherFieldNames();
					values = item.Production.GetDispatcherValues();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Production");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}
					sb.AppendLine("</table>");
					return sb.ToString();
				}
				sb.AppendFormat("<p>Item {0} not found</p>", WebUtility.HtmlEncode(curId));
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Inbound activity table with real-time counts and the oldest enqueue time.
		/// </summary>
		private string Inbound()
		{
			StringBuilder sb = new StringBuilder();
			int ctr = 0;
			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr class=\"darkRow\"><th scope=\"col\">Id</th><th>Description</th><th>MediaType</th><th>Active</th><th>System Preprocessing</th><th>Closing</th><th>Ivr</th><th>Waiting</th><th>Online</th><th>WrapUp</th><th>Transfer</th><th>Overflowing</th><th>Oldest Enqueue</th></tr>");
				foreach (Inbound item in _SupervisionProcessing.Inbound.Values)
				{
					string dis = "lightRow";
					if (ctr % 2 == 0)
						dis = "darkRow";

					// OldestEnqueue is scaled by 10,000,000 ticks per second into a DateTime
					// counted from year 1; e.g. 86,400 gives one day after DateTime.MinValue, and
					// 0 gives DateTime.MinValue itself.
					DateTime oldest = new DateTime(10000000L * item.RealTime.OldestEnqueue);
					sb.AppendFormat("<tr class=\"{13}\"><td><a href=\"javascript:loadWindowData('inbounddetail','{0}')\">{0}</a></td><td nowrap=\"\">{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td><td>{9}</td><td>{10}</td><td>{11}</td><td nowrap=\"\">{12}</td></tr>",
						item.Id, item.Description, item.MediaTypeDescription,
						NotNull(item.RealTime.ActiveContacts),
						NotNull(item.RealTime.SystemPreprocessing),
						NotNull(item.RealTime.Closing),
						NotNull(item.RealTime.Ivr),
						NotNull(item.RealTime.Waiting),
						NotNull(item.RealTime.Online),
						NotNull(item.RealTime.WrapUp),
						NotNull(item.RealTime.Transfer),
						NotNull(item.RealTime.Overflowing),
						oldest.ToShortDateString() + " " + oldest.ToLongTimeString(),
						dis);
					ctr++;
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Inbound detail page for the "id" parameter; same layout as the outbound detail without
		/// the Mode row.
		/// </summary>
		private string Inbound(SortedDictionary<string, string> filter)
		{
			string colspan = "2";
			StringBuilder sb = new StringBuilder();
			string titleClass = "sectionTitle";
			try
			{
				string[] names = null;
				string[] values = null;

				sb.AppendLine("<h2>Inbound Activity Detail</h2>");

				string curId = "";
				if(filter.ContainsKey("id"))
				{
					curId = filter["id"];
				}

				Inbound item;
				if(_SupervisionProcessing.Inbound.TryGetValue(curId, out item))
				{
					sb.AppendLine("<h3>Parameters</h3>");
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "General");
					sb.Append(TDRow("Id", item.Id));
					sb.Append(TDRow("Description", item.Description));
					sb.Append(TDRow("Campaign Id", item.CampaignId));
					sb.Append(TDRow("Campaign Name", item.CampaignName));
					sb.Append(TDRow("Media Type", item.MediaTypeDescription));
					sb.AppendLine("</table>");

					sb.AppendLine("<h3>Dispatcher Values</h3>");
					names = item.ToDispatcherPropertyNameArray(2);
					values = item.ToDispatcherValueArray();
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Parameters");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.RealTime.ToDispatcherPropertyNameArray(2);
					values = item.RealTime.ToDispatcherValueArray();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Item");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.History.ToDispatcherPropertyNameArray(2);
					values = item.History.ToDispatcherValueArray();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "History");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}

					names = item.Production.GetDispatcherFieldNames();
					values = item.Production.GetDispatcherValues();
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Production");
					for(int i = 0; i < names.Length; i++)
					{
						sb.Append(TDRow(names[i] + " :", values[i]));
					}
					sb.AppendLine("</table>");
					return sb.ToString();
				}
				sb.AppendFormat("<p>Item {0} not found</p>", WebUtility.HtmlEncode(curId));
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Teams page: state summary, then per-team, per-queue and per-activity agent state tables.
		/// </summary>
		private string Teams()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.AppendLine("<div id=\"ajaxMask\">Loading...</div>");
				sb.AppendLine("<h2>Agent State Summary</h2>");
				sb.AppendLine(AgentStateSummary());
				sb.AppendLine("<h2>Teams</h2>");
				sb.AppendLine(QueueTeamList());
				sb.AppendLine("<h2>Queues</h2>");
				sb.AppendLine(QueueAgentList());
				sb.AppendLine("<h2>Activities</h2>");
				sb.AppendLine(ActivityAgentList());
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Fills _agentStateListTeams once per request: for every agent and each of its teams, the
		/// team's distinct crosspoint queues each receive one count for the agent's current state.
		/// Free agents also count toward each available medium.
		/// </summary>
		private void GenerateBelnoliaAgentStateListTeams()
		{
			try
			{
				// Skips all work when the cache is already built for this request.
				if(_agentStateListTeams == null)
				{
					_agentStateListTeams = new SortedList<string, BelnoliaAgentStateListPerItem>();

					foreach(AgentDescription asl in _SupervisionProcessing.AgentList.Values)
					{
						foreach(string team in asl.Parameters.Teams)
						{
							// Teams the admin data cannot resolve contribute nothing.
							ZalriRex.Admin.Team t = _adminAccess.GetTeam(team);
							if(t != null)
							{
								List<string> ids = new List<string>();

								// Queue ids are de-duplicated per team only, so an agent whose
								// several teams share a queue adds one count per such team.
								foreach(ZalriRex.Admin.TeamCrossPoint tcp in t.CrossPoints)
								{
									if(!ids.Contains(tcp.QueueId))
										ids.Add(tcp.QueueId);
								}

								// Counts include every state, LoggedOut and Undefined too, even
								// though the tables skip those columns.
								foreach(string queue in ids)
								{
									BelnoliaAgentStateListPerItem line;
									if(_agentStateListTeams.TryGetValue(queue, out line))
									{
										line.AgentStates[asl.AgentStateList.Current.Value]++;
									}
									else
									{
										// A queue's first contributing agent creates its line; the
										// description comes from the admin queue or "Unknown
										// Queue".
										_agentStateListTeams.Add(queue, new BelnoliaAgentStateListPerItem());
										_agentStateListTeams[queue].Id = queue;
										_agentStateListTeams[queue].AgentStates[asl.AgentStateList.Current.Value]++;

										ZalriRex.Admin.Queue q = _adminAccess.GetQueue(queue);
										if(q != null)
										{
											_agentStateListTeams[queue].Description = q.Description;
										}
										else
										{
											_agentStateListTeams[queue].Description = "Unknown Queue";
										}
									}

                                                        
									// Only Free agents add to waiting media, and only for media
									// whose ContactTypeState entry exists and is Available.
									if(asl.AgentStateList.Current.Value == AgentStates.Free)
									{
										if(asl.ContactTypeState.ContainsKey(MediaType.Mail))
										{
											if(asl.ContactTypeState[MediaType.Mail].Available)
												_agentStateListTeams[queue].AgentWaitingMedia[MediaType.Mail]++;
										}
										if(asl.ContactTypeState.ContainsKey(MediaType.Chat))
										{
											if(asl.ContactTypeState[MediaType.Chat].Available)
												_agentStateListTeams[queue].AgentWaitingMedia[MediaType.Chat]++;
										}
										if(asl.ContactTypeState.ContainsKey(MediaType.Voice))
										{
											if(asl.ContactTypeState[MediaType.Voice].Available)
												_agentStateListTeams[queue].AgentWaitingMedia[MediaType.Voice]++;
										}
                                    
									}
								}
							}
						}
					}
				}

			}
			catch(Exception)
			{
				// On any failure the cache becomes an empty list rather than null, so later
				// builders in the same request render empty tables instead of retrying.
				_agentStateListTeams = new SortedList<string, BelnoliaAgentStateListPerItem>();
			}

		}

		/// <summary>
		/// Per-team table built fresh on each call, grouped by team id from the agents' team lists,
		/// with descriptions from the admin teams or "Unknown Team".
		/// </summary>
		private string QueueTeamList()
		{
			StringBuilder sb = new StringBuilder();
			int ctr = 0;
			try
			{
				SortedList<string, BelnoliaAgentStateListPerItem> _agentStateListTeams_bis = new SortedList<string, BelnoliaAgentStateListPerItem>();

				foreach(AgentDescription asl in _SupervisionProcessing.AgentList.Values)
				{

					foreach(string team in asl.Parameters.Teams)
					{
						// The team id itself is the grouping key here; no crosspoint lookup is
						// done.
						string queue = team;
						BelnoliaAgentStateListPerItem line;
						if(_agentStateListTeams_bis.TryGetValue(queue, out line))
						{
							line.AgentStates[asl.AgentStateList.Current.Value]++;
						}
						else
						{
							_agentStateListTeams_bis.Add(queue, new BelnoliaAgentStateListPerItem());
							_agentStateListTeams_bis[queue].Id = queue;
							_agentStateListTeams_bis[queue].AgentStates[asl.AgentStateList.Current.Value]++;

							ZalriRex.Admin.Team t = _adminAccess.GetTeam(queue);
							if(t != null)
							{
								_agentStateListTeams_bis[queue].Description = t.Description;
							}
							else
							{
								_agentStateListTeams_bis[queue].Description = "Unknown Team";
							}
						}
					}
				}

				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Id</th><th scope=\"col\">Description</th>");

				// Header cells follow the same enum order and exclusions as the row cells below,
				// keeping columns aligned.
				foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
				{
					if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
					{
						sb.AppendFormat("<td align=\"center\">{0}</td>", type.ToString());
					}
				}
				sb.AppendLine("</tr>");

				ctr = 0;
				foreach(BelnoliaAgentStateListPerItem line in _agentStateListTeams_bis.Values)
				{
					string dis = "lightRow";
					if(ctr % 2 == 0)
						dis = "darkRow";

					sb.AppendFormat("<tr class=\"{0}\"><th scope=\"row\">{1}</th><td>&nbsp;{2}&nbsp;</td>", dis, line.Id, line.Description);
					foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
					{
						if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
						{
							sb.AppendFormat("<td align=\"center\">{0}</td>", NotNull(line.AgentStates[type]));
						}
					}
					sb.AppendLine("</tr>");
					ctr++;
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Per-queue table from the shared cache; generates it on first use in the request.
		/// </summary>
		private string QueueAgentList()
		{
			StringBuilder sb = new StringBuilder();
			int ctr = 0;
			try
			{
				if(_agentStateListTeams == null)
				{
					GenerateBelnoliaAgentStateListTeams();
				}

				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Id</th><th scope=\"col\">Description</th>");
				foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
				{
					if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
						sb.AppendFormat("<td align=\"center\">{0}</td>", type.ToString());
				}
				sb.AppendLine("</tr>");

				ctr = 0;
				foreach(BelnoliaAgentStateListPerItem line in _agentStateListTeams.Values)
				{
					string dis = "lightRow";
					if(ctr % 2 == 0)
						dis = "darkRow";

					sb.AppendFormat("<tr class=\"{0}\"><th scope=\"row\">{1}</th><td>&nbsp;{2}&nbsp;</td>", dis, line.Id, line.Description);
					foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
					{
						if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
						{
							sb.AppendFormat("<td align=\"center\">{0}</td>", NotNull(line.AgentStates[type]));
						}
					}
					sb.AppendLine("</tr>");
					ctr++;
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Activity tables derived from the per-queue cache: each active admin activity whose queue
		/// has a cache line is shown with that queue's agent counts, plus real-time contact counts
		/// for outbound activities.
		/// </summary>
		private string ActivityAgentList()
		{
			StringBuilder sb = new StringBuilder();
			int counter = 0;
			try
			{
				if(_agentStateListTeams == null)
				{
					GenerateBelnoliaAgentStateListTeams();
				}

				SortedList<string, BelnoliaAgentStateListPerItem> _agentStateDurationListTeams = new SortedList<string, BelnoliaAgentStateListPerItem>();

				foreach(ZalriRex.Admin.OutboundActivity outb in _adminAccess.OutboundActivities)
				{
					// Activities without a queue or not active are left out.
					if(outb.QueueId != null && outb.Active)
					{
						BelnoliaAgentStateListPerItem line;
						if(_agentStateListTeams.TryGetValue(outb.QueueId, out line))
						{
							// If an activity id appears more than once, the first occurrence wins.
							if(!_agentStateDurationListTeams.ContainsKey(outb.Id))
							{
								_agentStateDurationListTeams.Add(outb.Id, new BelnoliaAgentStateListPerItem());
								_agentStateDurationListTeams[outb.Id].Id = outb.Id;
								_agentStateDurationListTeams[outb.Id].Description = outb.Description;
								// Both lists are assigned by reference, so every activity on the
								// same queue shares and displays the same counters as the queue's
								// cache line.
								_agentStateDurationListTeams[outb.Id].AgentStates = line.AgentStates;
								_agentStateDurationListTeams[outb.Id].AgentWaitingMedia = line.AgentWaitingMedia;
								// Paused activities get the "(paused)" label, which later sets the
								// row's extra CSS class.
								if(outb.Paused)
									_agentStateDurationListTeams[outb.Id].Label = "(paused)";
								else
									_agentStateDurationListTeams[outb.Id].Label = "";
							}
						}
					}
				}

				// Inbound rows share only the agent state counts; their waiting-media list stays
				// the freshly zeroed one, and the inbound table does not show it.
				SortedList<string, BelnoliaAgentStateListPerItem> _agentStateListTeams_bis = new SortedList<string, BelnoliaAgentStateListPerItem>();
				foreach(ZalriRex.Admin.InboundActivity inbn in _adminAccess.InboundActivities)
				{
					if(inbn.QueueId != null && inbn.Active)
					{
						BelnoliaAgentStateListPerItem line;
						if(_agentStateListTeams.TryGetValue(inbn.QueueId, out line))
						{
							if(!_agentStateListTeams_bis.ContainsKey(inbn.Id))
							{
								_agentStateListTeams_bis.Add(inbn.Id, new BelnoliaAgentStateListPerItem());
								_agentStateListTeams_bis[inbn.Id].Id = inbn.Id;
								_agentStateListTeams_bis[inbn.Id].Description = inbn.Description;
								_agentStateListTeams_bis[inbn.Id].AgentStates = line.AgentStates;
							}
						}
					}
				}

				sb.AppendLine("<h3>Outbound Activities</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Id</th><th scope=\"col\">Description</th>");
				foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
				{
					if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
					{
						sb.AppendFormat("<th scope=\"col\">{0}</th>", type.ToString());
					}
				}
				sb.AppendLine("<th scope=\"col\">Voice<br/>Waiting</th><th scope=\"col\">Chat<br/>Waiting</th><th scope=\"col\">Mail<br/>Waiting</th>");
				sb.AppendLine("<th scope=\"col\">System<br/>Preprocessing</th><th scope=\"col\">Waiting</th><th scope=\"col\">Online</th><th scope=\"col\">WrapUp</th>");
				sb.AppendLine("</tr>");

				counter = 0;
				foreach(BelnoliaAgentStateListPerItem line in _agentStateDurationListTeams.Values)
				{
					string dis = "lightRow";
					if(counter % 2 == 0)
						dis = "darkRow";
					if(line.Label == "(paused)")
						dis += " paused";
					else
						dis += " active";

					Outbound outbound;
					// With real-time data the row shows waiting media and
					// preprocessing/waiting/online/wrap-up counts; without it, these cells are
					// filled with dashes.
					if(_SupervisionProcessing.Outbound.TryGetValue(line.Id, out outbound))
					{
						sb.AppendFormat("<tr class=\"{0}\"><th scope=\"row\">{1}</th><td>&nbsp;{2}&nbsp;</td>", dis, line.Id, line.Description);
						foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
						{
							if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
							{
								sb.AppendFormat("<td align=\"center\" class=\"state\">{0}</td>", NotNull(line.AgentStates[type]));
							}
						}
						sb.AppendFormat("<td align=\"center\">{0}</td><td align=\"center\">{1}</td><td align=\"center\">{2}</td>", NotNull(line.AgentWaitingMedia[MediaType.Voice]), NotNull(line.AgentWaitingMedia[MediaType.Chat]), NotNull(line.AgentWaitingMedia[MediaType.Mail]));
						sb.AppendFormat("<td align=\"center\">{0}</td><td align=\"center\">{1}</td><td align=\"center\">{2}</td><td align=\"center\">{3}</td>", NotNull(outbound.RealTime.SystemPreprocessing), NotNull(outbound.RealTime.Waiting), NotNull(outbound.RealTime.Online), NotNull(outbound.RealTime.WrapUp));
						sb.AppendLine("</tr>");
					}
					else
					{
						sb.AppendFormat("<tr class=\"{0}\"><th scope=\"row\">{1}</th><td>&nbsp;{2}&nbsp;</td>", dis, line.Id, line.Description);
						foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
						{
							if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
							{
								sb.AppendFormat("<td align=\"center\">{0}</td>", NotNull(line.AgentStates[type]));
							}
						}
						// The empty cell spans the three waiting-media columns so the four dash
						// cells line up under the contact count headers.
						sb.AppendFormat("<td colspan=\"3\"></td><td align=\"center\">{0}</td><td align=\"center\">{1}</td><td align=\"center\">{2}</td><td align=\"center\">{3}</td>", "-", "-", "-", "-");
						sb.AppendLine("</tr>");
					}
					counter++;
				}
				sb.AppendLine("</table>");

				sb.AppendLine("<h3>Inbound Activities</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Id</th><th scope=\"col\">Description</th>");
				foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
				{
					if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
					{
						sb.AppendFormat("<td align=\"center\">{0}</td>", type.ToString());
					}
				}
				sb.AppendLine("</tr>");
				counter = 0;
				foreach(BelnoliaAgentStateListPerItem line in _agentStateListTeams_bis.Values)
				{
					string dis = "lightRow";
					if(counter % 2 == 0)
						dis = "darkRow";
					sb.AppendFormat("<tr class=\"{0}\"><th scope=\"row\">{1}</th><td>&nbsp;{2}&nbsp;</td>", dis, line.Id, line.Description);
					foreach(AgentStates type in Enum.GetValues(typeof(AgentStates)))
					{
						if(type != AgentStates.Undefined && type != AgentStates.LoggedOut)
						{
							sb.AppendFormat("<td align=\"center\">{0}</td>", NotNull(line.AgentStates[type]));
						}
					}
					sb.AppendLine("</tr>");
					counter++;
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Contact page: contacts split into voice, mail and chat tables with a per-medium summary
		/// of totals and of contacts older than the medium's limit, then the ids in system
		/// processing.
		/// </summary>
		private string Contact()
		{
			StringBuilder sb = new StringBuilder();
			StringBuilder summary = new StringBuilder();
			StringBuilder voice = new StringBuilder();
			StringBuilder mail = new StringBuilder();
			StringBuilder chat = new StringBuilder();
			try
			{
				SortedList<string, HtmlMediaStates> mediaStates = new SortedList<string, HtmlMediaStates>();
				summary.AppendLine("<br/>");

				// Age limits per medium: voice 2 hours, mail 5 days, chat 5 hours; the summary
				// prints them as 120, 7200 and 300 minutes.
				mediaStates.Add("Voice", new HtmlMediaStates(new TimeSpan(2, 0, 0)));
				voice.AppendLine("<h3>Voice Contacts</h3>");
				voice.AppendLine("<table class=\"tbl\">");
				voice.AppendLine("<tr><th scope=\"col\">Contact Id</th><th scope=\"col\">Contact List Id</th><th scope=\"col\">Activity id</th><th scope=\"col\">Contact Type</th><th scope=\"col\">History Starttime</th><th scope=\"col\">Sec Difference</th><th scope=\"col\">Current<br/>State</th><th scope=\"col\">Current<br/>Starttime</th><th scope=\"col\">Is<br/>Disconnected</th><th scope=\"col\">Is<br/>Connected</th><th scope=\"col\">Is<br/>Dialing<br/>Finished</th></tr>");

				mediaStates.Add("Mail", new HtmlMediaStates(new TimeSpan(5, 0, 0, 0)));
				mail.AppendLine("<h3>Mail Contacts</h3>");
				mail.AppendLine("<table class=\"tbl\">");
				mail.AppendLine("<tr><th scope=\"col\">Contact Id</th><th scope=\"col\">Contact List Id</th><th scope=\"col\">Activity id</th><th scope=\"col\">Contact Type</th><th scope=\"col\">History Starttime</th><th scope=\"col\">Sec Difference</th><th scope=\"col\">Current<br/>State</th><th scope=\"col\">Current<br/>Starttime</th><th scope=\"col\">Is<br/>Disconnected</th><th scope=\"col\">Is<br/>Connected</th><th scope=\"col\">Is<br/>Finished</th></tr>");

				mediaStates.Add("Chat", new HtmlMediaStates(new TimeSpan(5, 0, 0)));
				chat.AppendLine("<h3>Chat Contacts</h3>");
				chat.AppendLine("<table class=\"tbl\">");
				chat.AppendLine("<tr><th scope=\"col\">Contact Id</th><th scope=\"col\">Contact List Id</th><th scope=\"col\">Activity id</th><th scope=\"col\">Contact Type</th><th scope=\"col\">History Starttime</th><th scope=\"col\">Sec Difference</th><th scope=\"col\">Current<br/>State</th><th scope=\"col\">Current<br/>Starttime</th><th scope=\"col\">Is<br/>Disconnected</th><th scope=\"col\">Is<br/>Connected</th><th scope=\"col\">Is<br/>Finished</th></tr>");

				foreach(ContactDescription itemCD in _SupervisionProcessing.ContactList.Values)
				{
					StringBuilder target;

					// Age in seconds from the first history entry's start to the current UTC time;
					// a contact without history gets 0 and is never counted as old.
					double sec_diff = itemCD.ContactStateList.History.Count > 0 ? 
                            DateTime.Now.ToUniversalTime().Subtract(itemCD.ContactStateList.History[0].StartTime).TotalSeconds : 0;

                    // Voice and chat go to their own tables; every other contact type, not only
                    // mail, is counted and listed under Mail.
                    if (itemCD.Parameters.ContactType == MediaType.Voice) 
					{
						target = voice;
						mediaStates["Voice"].TotalContacts++;
						if (sec_diff > mediaStates["Voice"].OldContactTimeOut.TotalSeconds) mediaStates["Voice"].TotalOldContact++;
					}
					else if (itemCD.Parameters.ContactType == MediaType.Chat) 
					{
						target = chat;
						mediaStates["Chat"].TotalContacts++;
						if (sec_diff > mediaStates["Chat"].OldContactTimeOut.TotalSeconds) mediaStates["Chat"].TotalOldContact++;
					}
					else 
					{
						target = mail;
						mediaStates["Mail"].TotalContacts++;
						if (sec_diff > mediaStates["Mail"].OldContactTimeOut.TotalSeconds) mediaStates["Mail"].TotalOldContact++;
					}

					target.AppendFormat("<tr><th scope=\"row\"><a href=\"javascript:loadWindowData('contactdetail','{0}')\">{0}</a>&nbsp;</th><td>&nbsp;{1}&nbsp;</td><td>&nbsp;{2}&nbsp;</td><td>&nbsp;{3}&nbsp;</td><td>&nbsp;{4}&nbsp;</td><td>&nbsp;{5}&nbsp;</td><td>&nbsp;{6}&nbsp;</td><td>&nbsp;{7}&nbsp;</td><td>&nbsp;{8}&nbsp;</td><td>&nbsp;{9}&nbsp;</td><td>&nbsp;{10}&nbsp;</td></tr>",
						itemCD.Parameters.ContactId,
						itemCD.Parameters.ContactListId,
						itemCD.Parameters.ActivityId,
						itemCD.Parameters.ContactType.ToString() + " " + itemCD.Parameters.ContactDirection.ToString(),
						(itemCD.ContactStateList.History.Count > 0 ? itemCD.ContactStateList.History[0].StartTime.ToString() : ""),
						(itemCD.ContactStateList.History.Count > 0 ? DateTime.Now.ToUniversalTime().Subtract(itemCD.ContactStateList.History[0].StartTime).TotalSeconds.ToString() : "NA"),
						itemCD.ContactStateList.Current.Value.ToString(),
						itemCD.ContactStateList.Current.StartTime.ToString(),
						itemCD.IsDisconnected.ToString(),
						itemCD.IsConnected.ToString(),
						itemCD.IsDialingFinished.ToString());
				}
				voice.AppendLine("</table>");
				mail.AppendLine("</table>");
				chat.AppendLine("</table>");

				// The summary follows the SortedList key order, so it reads Chat, Mail, Voice
				// while the tables below come in voice, mail, chat order.
				foreach (string key in mediaStates.Keys)
				{
					HtmlMediaStates states = mediaStates[key];
					summary.AppendFormat("<p>{0} : {1} contacts</p>", key, states.TotalContacts);
					summary.AppendFormat("<p>{0} : {1} contacts older than {2} minutes</p>", key, states.TotalOldContact, states.OldContactTimeOut.TotalMinutes);
				}

				sb.AppendLine("<h2>Contact List</h2>");
				sb.Append(summary.ToString());
				sb.Append(voice.ToString());
				sb.Append(mail.ToString());
				sb.Append(chat.ToString());
				sb.AppendLine("</table>");

				sb.AppendLine("<h2>Contacts In System Processing</h2>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Id</th></tr>");

				// Contacts in system processing are listed by id only.
				foreach (string item in _SupervisionProcessing.ContactsInSystemProcessing)
				{
					sb.AppendFormat("<tr><td nowrap=\"\">{0}</td></tr>", item);
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch (Exception ex) { return "Queue not available" + ex.ToString(); }
		}

		/// <summary>
		/// Splits dispatcher data on single spaces and prints one row per three tokens. Leftover
		/// tokens are dropped, e.g. "a b c d e" gives one row (a,b,c); double spaces produce empty
		/// tokens that shift the grouping.
		/// </summary>
		private string Ivr(string input)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				String[] list = input.Split(' ');
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Contact History IverList</th></tr>");
				for(int counter = 0; counter + 2 < list.Length; counter += 3)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", list[counter], list[counter + 1], list[counter + 2]);
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }

		}

		/// <summary>
		/// Same three-token layout as Ivr, applied to the legs data.
		/// </summary>
		private string Legs(string input)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				String[] list = input.Split(' ');
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Contact History IverList</th></tr>");
				for(int counter = 0; counter + 2 < list.Length; counter += 3)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", list[counter], list[counter + 1], list[counter + 2]);
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }

		}

		/// <summary>
		/// Contact detail page for the "id" parameter: general fields, all parameters, list counts,
		/// dispatcher-provided IVR and legs data, then any non-empty current and history lists. An
		/// unknown id returns an empty fragment.
		/// </summary>
		private string Contact(SortedDictionary<string, string> filter)
		{
			string colspan = "2";
			string titleClass = "sectionTitle";
			StringBuilder sb = new StringBuilder();

			try
			{
				string curId = "";
				if(filter.ContainsKey("id"))
				{
					curId = filter["id"];
				}

				ContactDescription curCon;
				// Every section below is built only when the contact exists in the live list.
				if(_SupervisionProcessing.ContactList.TryGetValue(curId, out curCon))
				{
					sb.AppendFormat("<h2>Contact Detail : {0}</h2>", WebUtility.HtmlEncode(curId));
					sb.AppendLine("<h3>Contact</h3>");
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "General");
					sb.Append(TDRow("Id", curCon.Parameters.ContactId));
					sb.Append(TDRow("Activity", curCon.Parameters.ActivityId));
					sb.Append(TDRow("Type", curCon.Parameters.ContactType.ToString() + " " + curCon.Parameters.ContactDirection.ToString()));
					sb.Append(TDRow("Starttime", curCon.ContactStateList.History.Count > 0 ? curCon.ContactStateList.History[0].StartTime.ToString() : ""));
					sb.Append(TDRow("Sec Difference", curCon.ContactStateList.History.Count > 0 ? DateTime.Now.ToUniversalTime().Subtract(curCon.ContactStateList.History[0].StartTime).TotalSeconds.ToString() : "NA"));
					sb.Append(TDRow("State", curCon.ContactStateList.Current.Value.ToString()));
					sb.Append(TDRow("State Starttime", curCon.ContactStateList.Current.StartTime.ToString()));
					sb.Append(TDRow("Is Disconnected", curCon.IsDisconnected.ToString()));
					sb.Append(TDRow("Is Connected", curCon.IsConnected.ToString()));
					sb.Append(TDRow("Is Dialing Finished", curCon.IsDialingFinished.ToString()));
					sb.Append(TDRow("UUI", curCon.Parameters.UUI));
					sb.AppendLine("</table>");

					sb.AppendLine("<h3>Parameters</h3>");
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "General");
					sb.Append(TDRow("ActivityId", curCon.Parameters.ActivityId));
					sb.Append(TDRow("AssData", curCon.Parameters.AssData));
					sb.Append(TDRow("Campaign Id", curCon.Parameters.CampaignId));
					sb.Append(TDRow("ContactDirection", curCon.Parameters.ContactDirection.ToString()));
					sb.Append(TDRow("ContactExternalType", curCon.Parameters.ContactExternalType.ToString()));
					sb.Append(TDRow("ContactId", curCon.Parameters.ContactId));
					sb.Append(TDRow("ContactListId", curCon.Parameters.ContactListId));
					sb.Append(TDRow("ContactType", curCon.Parameters.ContactType.ToString()));
					sb.Append(TDRow("ContactTypeDescription", curCon.Parameters.ContactTypeDescription));
					sb.Append(TDRow("CustomerId", curCon.Parameters.CustomerId));
					sb.Append(TDRow("Destination", curCon.Parameters.Destination));
					sb.Append(TDRow("DialerAction", curCon.Parameters.DialerAction.ToString()));
					sb.Append(TDRow("DialerActionActivityChange", curCon.Parameters.DialerActionActivityChange));
					sb.Append(TDRow("DialerActionTime", curCon.Parameters.DialerActionTime.ToString()));
					sb.Append(TDRow("DialerActionTriggerName", curCon.Parameters.DialerActionTriggerName));
					sb.Append(TDRow("DialingMode", curCon.Parameters.DialingMode.ToString()));
					sb.Append(TDRow("DialReason", curCon.Parameters.DialReason.ToString()));
					sb.Append(TDRow("DisconnectParty", curCon.Parameters.DisconnectParty.ToString()));
					sb.Append(TDRow("DisconnectReasons", curCon.Parameters.DisconnectReasons.ToString()));
					sb.Append(TDRow("LastAgentActionId", curCon.Parameters.LastAgentActionId.ToString()));
					sb.Append(TDRow("LockedDialing", curCon.Parameters.LockedDialing.ToString()));
					sb.Append(TDRow("MappedReason", curCon.Parameters.MappedReason.ToString()));
					sb.Append(TDRow("Memo", curCon.Parameters.Memo));
					sb.Append(TDRow("Originator", curCon.Parameters.Originator));
					sb.Append(TDRow("RecordingId", curCon.Parameters.RecordingId));
					sb.Append(TDRow("ServerId", curCon.Parameters.ServerId));
					sb.Append(TDRow("SiteId", curCon.Parameters.SiteId));
					sb.Append(TDRow("Subject", curCon.Parameters.Subject));
					sb.Append(TDRow("TimeZone", curCon.Parameters.TimeZone.ToString()));
					sb.Append(TDRow("UUI", curCon.Parameters.UUI));
					sb.AppendLine("</table>");

					sb.AppendLine("<h3>Lists</h3>");
					sb.AppendLine("<table class=\"tbl\">");
					sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "General");
					sb.Append(TDRow("History Count", curCon.ContactStateList.History.Count.ToString()));
					sb.Append(TDRow("Current Agent List Count", curCon.CurrentAgentList.Count.ToString()));
					sb.Append(TDRow("Current Consult List Count", curCon.CurrentConsultList.Count.ToString()));
					sb.Append(TDRow("Current Ivr List Count", curCon.CurrentIvrList.Count.ToString()));
					sb.Append(TDRow("Current Queue List Count", curCon.CurrentQueueList.Count.ToString()));
					sb.Append(TDRow("History Agent List Count", curCon.HistoryAgentList.Count.ToString()));
					sb.Append(TDRow("History Consult List Count", curCon.HistoryConsultList.Count.ToString()));
					sb.Append(TDRow("History Ivr List Count", curCon.HistoryIvrList.Count.ToString()));
					sb.Append(TDRow("History Queue List Count", curCon.HistoryQueueList.Count.ToString()));
					sb.Append(TDRow("Overflow List Count", curCon.OverflowList.Count.ToString()));
					sb.Append(TDRow("Topic List Count", curCon.TopicList.Count.ToString()));
					sb.AppendLine("</table>");

					sb.AppendLine("<h3>Detailed Information</h3>");
					string cmp_cust = string.Empty;
					try
					{
						// Extra data is read from the dispatcher per contact; a failed call or a
						// value that is not a string leaves the text empty and shows the "No
						// Available" note.
						cmp_cust = (string)_dispClient.GetItemData(DispatcherItemTypes.Contact, curCon.Parameters.ContactId, "cmp_cust");
					}
					catch { }
					if(! string.IsNullOrEmpty(cmp_cust))
					{

						sb.AppendLine(Ivr(cmp_cust));
					}
					else
						sb.AppendLine("<p>No Available Information</p>");

					sb.AppendLine("<h3>Legs</h3>");
					string DispLegs = string.Empty;
					try
					{
						DispLegs = (string)_dispClient.GetItemData(DispatcherItemTypes.Contact, curCon.Parameters.ContactId, "DispLegs");
					}
					catch { }
					if(!string.IsNullOrEmpty(DispLegs))
						sb.AppendLine(Legs(DispLegs));
					else
						sb.AppendLine("<p>No Available Legs Information</p>");

					// Each list section is printed only when it has entries.
					if(curCon.CurrentIvrList.Count > 0)
					{
						sb.AppendLine("<h3>CurrentIvrList</h3>");
						sb.AppendLine(CurrentIvrList(curCon));
					}
					if(curCon.CurrentQueueList.Count > 0)
					{
						sb.AppendLine("<h3>CurrentQueueList</h3>");
						sb.AppendLine(CurrentQueueList(curCon));
					}
					if(curCon.CurrentAgentList.Count > 0)
					{
						sb.AppendLine("<h3>CurrentAgentList</h3>");
						sb.AppendLine(CurrentAgentList(curCon));
					}
					if(curCon.HistoryIvrList.Count > 0)
					{
						sb.AppendLine("<h3>HistoryIvrList</h3>");
						sb.AppendLine(HistoryIvrList(curCon));
					}
					if(curCon.HistoryQueueList.Count > 0)
					{
						sb.AppendLine("<h3>HistoryQueueList</h3>");
						sb.AppendLine(HistoryQueueList(curCon));
					}
					if(curCon.HistoryAgentList.Count > 0)
					{
						sb.AppendLine("<h3>HistoryAgentList</h3>");
						sb.AppendLine(HistoryAgentList(curCon));
					}
				}
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Current IVR entries; the end time and duration columns are filled with empty strings.
		/// </summary>
		private string CurrentIvrList(ContactDescription item)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Id<br/>Ivr</th><th scope=\"col\">StartDateTime<br/>Ivr</th><th scope=\"col\">EndDateTime<br/>Ivr</th><th scope=\"col\">Duration<br/>Ivr</th><th scope=\"col\">End State<br/>Ivr</th></tr>");
				foreach(ContactIvrInformation curQu in item.CurrentIvrList.Values)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>", curQu.Id, curQu.StartDateTime, "", "", curQu.EndState);
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Current queue entries with seconds elapsed from their start to the current UTC time.
		/// </summary>
		private string CurrentQueueList(ContactDescription item)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">QueueId</th><th scope=\"col\">Starttime<br/>Queue</th><th scope=\"col\">Sec Difference<br/>Queue</th><th scope=\"col\">Reason</th></tr>");
				foreach(ContactQueueInformation itemQueue in item.CurrentQueueList.Values)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", itemQueue.Id, itemQueue.StartDateTime.ToString(), DateTime.Now.ToUniversalTime().Subtract(itemQueue.StartDateTime).TotalSeconds, itemQueue.Reason.ToString());
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Current agent entries; agents with action history get a nested events table in a sub-row
		/// that spans the eight columns.
		/// </summary>
		private string CurrentAgentList(ContactDescription item)
		{
			string colspan = "8";
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">AgentId</th><th scope=\"col\">Action</th><th scope=\"col\">Role</th><th scope=\"col\">ScriptId</th><th scope=\"col\">ScriptPopup</th><th scope=\"col\">TeamId</th><th scope=\"col\">StartTime</th><th scope=\"col\">Sec Difference</th></tr>");
				foreach (ContactAgentActionList curAl in item.CurrentAgentList.Values)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td></tr>",
						curAl.AgentId,
						curAl.Current.Value.ToString(),
						curAl.Role,
						curAl.ScriptId,
						curAl.ScriptPopup.ToString(),
						curAl.TeamId,
						(curAl.History.Count > 0 ? curAl.History[0].StartTime.ToString() : ""),
						(curAl.History.Count > 0 ? DateTime.Now.ToUniversalTime().Subtract(curAl.History[0].StartTime).TotalSeconds.ToString() : "NA"));
					// The sub-row starts with an empty cell, so its colspan of eight runs one past
					// the header's eight columns.
					if(curAl.History.Count > 0)
					{
						sb.AppendFormat("<tr class=\"{0}\"><td>&nbsp;</td><td colspan=\"{2}\">{1}</td></tr>", "subRow", ItemEvents(curAl), colspan);
					}
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// IVR history with duration and the stored identity and saved flags.
		/// </summary>
		private string HistoryIvrList(ContactDescription item)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Id</th><th scope=\"col\">StartDateTime</th><th scope=\"col\">EndDateTime</th><th scope=\"col\">&nbsp;</th><th scope=\"col\">End State</th><th scope=\"col\">Duration</th><th scope=\"col\">identity</th><th scope=\"col\">Issaved</th></tr>");
				foreach (ContactIvrInformation curIvr in item.HistoryIvrList)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td></tr>", curIvr.Id, curIvr.StartDateTime, "", "", curIvr.EndState, curIvr.Duration.ToString(), curIvr.sysIdentity, curIvr.sysIsSaved);
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }

		}

		/// <summary>
		/// Queue history, including overflow flag and reason.
		/// </summary>
		private string HistoryQueueList(ContactDescription item)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">QueueId</th><th scope=\"col\">StartDateTime</th><th scope=\"col\">Duration</th><th scope=\"col\">IsToOverflow</th><th scope=\"col\">Reason</th><th scope=\"col\">identity</th><th scope=\"col\">Issaved</th></tr>");
				foreach (ContactQueueInformation curQu in item.HistoryQueueList)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td></tr>", curQu.Id, curQu.StartDateTime.ToString(), curQu.Duration, curQu.IsToOverflow.ToString(), curQu.Reason.ToString(), curQu.sysIdentity, curQu.sysIsSaved);
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Agent history in the same layout as the current agent table, with the sub-row class
		/// "subRowHistory".
		/// </summary>
		private string HistoryAgentList(ContactDescription item)
		{
			string colspan = "8";
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">AgentId</th><th scope=\"col\">Action</th><th scope=\"col\">Role</th><th scope=\"col\">ScriptId</th><th scope=\"col\">ScriptPopup</th><th scope=\"col\">TeamId</th><th scope=\"col\">StartTime</th><th scope=\"col\">Sec Difference</th></tr>");
				foreach (ContactAgentActionList curAl in item.HistoryAgentList)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td></tr>",
						curAl.AgentId,
						curAl.Current.Value.ToString(),
						curAl.Role,
						curAl.ScriptId,
						curAl.ScriptPopup.ToString(),
						curAl.TeamId,
						(curAl.History.Count > 0 ? curAl.History[0].StartTime.ToString() : ""),
						(curAl.History.Count > 0 ? DateTime.Now.ToUniversalTime().Subtract(curAl.History[0].StartTime).TotalSeconds.ToString() : "NA"));
					if(curAl.History.Count > 0)
					{
						sb.AppendFormat("<tr class=\"{0}\"><td>&nbsp;</td><td colspan=\"{2}\">{1}</td></tr>", "subRowHistory", ItemEvents(curAl), colspan);
					}
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Nested table of one agent's actions on a contact: value, start, duration, useful
		/// duration and data.
		/// </summary>
		private string ItemEvents(ContactAgentActionList item)
		{
			string Name = "Agent Actions";
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendFormat("<tr><th scope=\"col\">{0}</th><th scope=\"col\">startTime</th><th scope=\"col\">Duration</th><th scope=\"col\">UsefullDuration</th><th scope=\"col\">Data</th></tr>", Name);
				foreach (ContactAgentActionItem curAc in item.History)
				{
					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>", curAc.Value, curAc.StartTime.ToString(), curAc.Duration, curAc.UsefullDuration, curAc.Data);
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }

		}

		/// <summary>
		/// State machine page: object totals, then per-agent and per-contact list sizes for both
		/// the contact history list and the live contact list.
		/// </summary>
		private string State()
		{
			string colspan = "2";
			string titleClass = "sectionTitle";
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.AppendLine("<h2>State Machine</h2>");
				sb.AppendLine("<h3>Totals</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendFormat("<tr><th colspan=\"{0}\" class=\"{1}\">{2}</th></tr>", colspan, titleClass, "Objects");
				sb.Append(TDRow("Agents", _SupervisionProcessing.AgentList.Count.ToString()));
				// "Contact Instances" counts ContactHistoryList and "Contacts in Memory" counts
				// ContactList; both lists get their own table below.
				sb.Append(TDRow("Contact Instances", _SupervisionProcessing.ContactHistoryList.Count.ToString()));
				sb.Append(TDRow("Contacts in Memory", _SupervisionProcessing.ContactList.Count.ToString()));
				sb.Append(TDRow("Contacts in Process", _SupervisionProcessing.ContactsInSystemProcessing.Count.ToString()));
				sb.Append(TDRow("Contacts To Dispatch", _SupervisionProcessing.DispatcherPublisher.QueueProcessing.Count.ToString()));
				sb.Append(TDRow("Inbound Activities", _SupervisionProcessing.Inbound.Count.ToString()));
				sb.Append(TDRow("Outbound Activities", _SupervisionProcessing.Outbound.Count.ToString()));
				sb.Append(TDRow("Queues", _SupervisionProcessing.Queue.Count.ToString()));
				sb.Append(TDRow("Teams", _SupervisionProcessing.Teams.Count.ToString()));
				sb.AppendLine("</table>");

				sb.AppendLine("<h3>Agents</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Agent Id</th><th>Agent Account</th><th>State Events</th><th>ContactType Events</th><th>Current Contacts</th><th>Teams</th><th>Ready Inbound</th><th>Ready Queues</th><th>Ready Teams</th><th>Waiting Events</th></tr>");
				foreach (AgentDescription item in _SupervisionProcessing.AgentList.Values)
				{
					sb.AppendFormat("<tr><td nowrap=\"\">{0}</td><td nowrap=\"\">{1}</td><td align=\"center\">{2}</td><td align=\"center\">{3}</td><td align=\"center\">{4}</td><td align=\"center\">{5}</td><td align=\"center\">{6}</td><td align=\"center\">{7}</td><td align=\"center\">{8}</td><td align=\"center\">{9}</td></tr>",
						item.Parameters.AgentId,
						item.Parameters.AgentAccount + "<br>" + item.Parameters.AgentFirstName + " " + item.Parameters.AgentLastName,
						item.AgentStateList.History.Count,
						item.ContactTypeState.Count,
						item.CurrentContacts.Count,
						item.Parameters.Teams.Count,
						item.ReadyInbound.Count,
						item.ReadyQueues.Count,
						item.ReadyTeams.Count,
						item.AgentWaitingList.History.Count);
				}
				sb.AppendLine("</table>");

				sb.AppendLine("<h3>Contact History</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Contact Id</th><th>Type</th><th>History</th><th>Current<br/>Agents</th><th>Current<br/>Consults</th><th>Current<br/>Ivr</th><th>Current<br/>Queues</th><th>History<br/>Agents</th><th>History<br/>Consults</th><th>History<br/>Ivr</th><th>History<br/>Queues</th><th>Overflow</th><th>Topics</th></tr>");
				foreach (ContactDescription item in _SupervisionProcessing.ContactHistoryList.Values)
				{
					sb.AppendFormat("<tr><td nowrap=\"\">{0}</td><td nowrap=\"\">{1}</td><td align=\"center\">{2}</td><td align=\"center\">{3}</td><td align=\"center\">{4}</td><td align=\"center\">{5}</td><td align=\"center\">{6}</td><td align=\"center\">{7}</td><td align=\"center\">{8}</td><td align=\"center\">{9}</td><td align=\"center\">{10}</td><td align=\"center\">{11}</td><td align=\"center\">{12}</td></tr>",
						item.Parameters.ContactId,
						item.Parameters.ContactType.ToString() + " " + item.Parameters.ContactDirection.ToString() + " - " + item.Parameters.ContactTypeDescription,
						item.ContactStateList.History.Count.ToString(),
						item.CurrentAgentList.Count.ToString(),
						item.CurrentConsultList.Count.ToString(),
						item.CurrentIvrList.Count.ToString(),
						item.CurrentQueueList.Count.ToString(),
						item.HistoryAgentList.Count.ToString(),
						item.HistoryConsultList.Count.ToString(),
						item.HistoryIvrList.Count.ToString(),
						item.HistoryQueueList.Count.ToString(),
						item.OverflowList.Count.ToString(),
						item.TopicList.Count.ToString());
				}
				sb.AppendLine("</table>");

				sb.AppendLine("<h3>Contacts</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th>Contact Id</th><th>Type</th><th>History</th><th>Current<br/>Agents</th><th>Current<br/>Consults</th><th>Current<br/>Ivr</th><th>Current<br/>Queues</th><th>History<br/>Agents</th><th>History<br/>Consults</th><th>History<br/>Ivr</th><th>History<br/>Queues</th><th>Overflow</th><th>Topics</th></tr>");
				foreach (ContactDescription item in _SupervisionProcessing.ContactList.Values)
				{
					sb.AppendFormat("<tr><td nowrap=\"\">{0}</td><td nowrap=\"\">{1}</td><td align=\"center\">{2}</td><td align=\"center\">{3}</td><td align=\"center\">{4}</td><td align=\"center\">{5}</td><td align=\"center\">{6}</td><td align=\"center\">{7}</td><td align=\"center\">{8}</td><td align=\"center\">{9}</td><td align=\"center\">{10}</td><td align=\"center\">{11}</td><td align=\"center\">{12}</td></tr>",
						item.Parameters.ContactId,
						item.Parameters.ContactType.ToString() + " " + item.Parameters.ContactDirection.ToString() + " - " + item.Parameters.ContactTypeDescription,
						item.ContactStateList.History.Count.ToString(),
						item.CurrentAgentList.Count.ToString(),
						item.CurrentConsultList.Count.ToString(),
						item.CurrentIvrList.Count.ToString(),
						item.CurrentQueueList.Count.ToString(),
						item.HistoryAgentList.Count.ToString(),
						item.HistoryConsultList.Count.ToString(),
						item.HistoryIvrList.Count.ToString(),
						item.HistoryQueueList.Count.ToString(),
						item.OverflowList.Count.ToString(),
						item.TopicList.Count.ToString());
				}
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Liveness reply returned unwrapped, so a client only checks for "OK".
		/// </summary>
		private string Ping()
		{
			return "OK";
		}

		/// <summary>
		/// Semicolon-separated export of live contacts with a header row and CRLF line ends; values
		/// are written as they are, without quoting.
		/// </summary>
		private string ContactRawList()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.AppendLine("ContactId;ActivityId;CampaignId;ContactType;Starttime;State;StateStarttime;Originator;Destination;MediaType;Direction");
				foreach (ContactDescription item in _SupervisionProcessing.ContactList.Values)
				{
					sb.AppendFormat("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}\r\n",
						item.Parameters.ContactId,
						item.Parameters.ActivityId,
						item.Parameters.CampaignId,
						item.Parameters.ContactTypeDescription,
						item.ContactStateList.History.Count > 0 ? item.ContactStateList.History[0].StartTime.ToString() : "",
						item.ContactStateList.Current.Value.ToString(),
						item.ContactStateList.Current.StartTime.ToString(),
						item.Parameters.Originator,
						item.Parameters.Destination,
						item.Parameters.ContactType,
						item.Parameters.ContactDirection);
				}
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Settings page: configuration values grouped by area, each row showing key, value, value
		/// type and an info note such as "Dynamic".
		/// </summary>
		private string Setting()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				string info;
				// Shared four-column row template for every settings row.
				string row = "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>";

				sb.AppendLine("<h2>SupervisionAdmin settings</h2>");
				sb.AppendLine("<h3>General</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Key</th><th scope=\"col\">Value</th><th scope=\"col\">Value Type</th><th scope=\"col\">Info</th></tr>");
				// "Dynamic" marks settings that take effect without a restart: ThreadCycle reads
				// this interval again after each reload.
				sb.AppendFormat(row, "ConfigCheckInterval", _configuration.ConfigCheckInterval, _configuration.ConfigCheckInterval.GetType().ToString(), "Dynamic");
				sb.AppendLine("</table>");

				sb.AppendLine("<h3>Database</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Key</th><th scope=\"col\">Value</th><th scope=\"col\">Value Type</th><th scope=\"col\">Info</th></tr>");
				sb.AppendFormat(row, "EventDBConnectionString", _configuration.EventDBConnectionString, _configuration.EventDBConnectionString.GetType().ToString(), "");
				sb.AppendFormat(row, "EventDBType", _configuration.EventDBType, _configuration.EventDBType.GetType().ToString(), "");
				sb.AppendFormat(row, "EventMultiTable", _configuration.EventMultiTable, _configuration.EventMultiTable.GetType().ToString(), "");
				sb.AppendFormat(row, "EventsDatabaseTimeout", _configuration.EventsDatabaseTimeout, _configuration.EventsDatabaseTimeout.GetType().ToString(), "");
				sb.AppendFormat(row, "EventsDatabaseUpdate", _configuration.EventsDatabaseUpdate, _configuration.EventsDatabaseUpdate.GetType().ToString(), "");
				sb.AppendLine("</table>");

				sb.AppendLine("<h3>Supervision</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Key</th><th scope=\"col\">Value</th><th scope=\"col\">Value Type</th><th scope=\"col\">Info</th></tr>");
				sb.AppendFormat(row, "Supervision_QueueActive", _configuration.Supervision_QueueActive.ToString(), _configuration.Supervision_QueueActive.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_AgentStateMinDuration", _configuration.Supervision_AgentStateMinDuration.TotalMilliseconds, _configuration.Supervision_AgentStateMinDuration.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_AgentAutoLogin", _configuration.Supervision_AgentAutoLogin, _configuration.Supervision_AgentAutoLogin.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_ContactKeepHistory", _configuration.Supervision_ContactKeepHistory, _configuration.Supervision_ContactKeepHistory.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_ContactKeepHistoryParameters", _configuration.Supervision_ContactKeepHistoryParameters, _configuration.Supervision_ContactKeepHistoryParameters.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_ContactStateMinDuration", _configuration.Supervision_ContactStateMinDuration.TotalMilliseconds, _configuration.Supervision_ContactStateMinDuration.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_DispatchStartDelay", _configuration.Supervision_DispatchStartDelay.TotalMilliseconds, _configuration.Supervision_DispatchStartDelay.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_DispatchItems", _configuration.Supervision_DispatchItems, _configuration.Supervision_DispatchItems.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Supervision_DispatchInterval", _configuration.Supervision_DispatchInterval.TotalMilliseconds, _configuration.Supervision_DispatchInterval.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_DispatchProductionInterval", _configuration.Supervision_DispatchProductionInterval.TotalMilliseconds, _configuration.Supervision_DispatchProductionInterval.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_DispatchProductionValueNotActiveAgents", _configuration.Supervision_DispatchProductionValueNotActiveAgents, _configuration.Supervision_DispatchProductionValueNotActiveAgents.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_DispatchPeakValueInterval", _configuration.Supervision_DispatchPeakValueInterval.TotalMilliseconds, _configuration.Supervision_DispatchPeakValueInterval.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Supervision_DispatchPeakValue", _configuration.Supervision_DispatchPeakValue, _configuration.Supervision_DispatchPeakValue.GetType().ToString(), "");
				sb.AppendFormat(row, "-", "-", "-", "-");
				sb.AppendFormat(row, "AutoStopQueueIvrAfterAgentProcessing", _configuration.AutoStopQueueIvrAfterAgentProcessing, _configuration.AutoStopQueueIvrAfterAgentProcessing.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Supervision_ContactStateMinDuration", _configuration.Supervision_ContactStateMinDuration, _configuration.Supervision_ContactStateMinDuration.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_DispatchItems (value)", _configuration.Supervision_DispatchItems, _configuration.Supervision_DispatchItems.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_DispatchInterval (value)", _configuration.Supervision_DispatchInterval, _configuration.Supervision_DispatchInterval.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_IvrInfoPositive", _configuration.Supervision_IvrInfoPositive, _configuration.Supervision_IvrInfoPositive.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_LoginEventDelay", _configuration.Supervision_LoginEventDelay, _configuration.Supervision_LoginEventDelay.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_NotInQueueTime", _configuration.Supervision_NotInQueueTime, _configuration.Supervision_NotInQueueTime.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Supervision_OnLogOutDeleteAgent", _configuration.Supervision_OnLogOutDeleteAgent, _configuration.Supervision_OnLogOutDeleteAgent.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_OnLogOutDeleteAgentHistory", _configuration.Supervision_OnLogOutDeleteAgentHistory, _configuration.Supervision_OnLogOutDeleteAgentHistory.GetType().ToString(), "");
				int counter = 0;
				// Priority contact states are numbered by their position in the list, starting at
				// 0.
				foreach(ContactState item in _configuration.Supervision_PriorityContactStateList)
				{
					sb.AppendFormat(row, "Supervision_PriorityContactState_" + counter.ToString(), item.ToString(), item.GetType().ToString(), "");
					counter++;
				}
				sb.AppendFormat(row, "Supervision_SaveStateMachine", _configuration.Supervision_SaveStateMachine, _configuration.Supervision_SaveStateMachine.GetType().ToString(), "");
				sb.AppendFormat(row, "Supervision_StateMachineReset", _configuration.Supervision_StateMachineReset, _configuration.Supervision_StateMachineReset.GetType().ToString(), "");
				// The state info text is read once with a fallback to "" for the textarea content.
				try { info = _configuration.SupPauseStateInfo.ToString(); }
				catch { info = ""; }
				sb.AppendFormat(row, "SupPauseStateInfo", _configuration.SupPauseStateInfo.ToString() + "<textarea cols=50 rows=5 readonly=\"readonly\">" + info + "</textarea>", "StateInfoDisplay", "");
				try { info = _configuration.SupWaitingStateInfo.ToString(); }
				catch { info = ""; }
				sb.AppendFormat(row, "SupWaitingStateInfo", _configuration.SupWaitingStateInfo.ToString() + "<textarea cols=50 rows=5 readonly=\"readonly\">" + info + "</textarea>", "StateInfoDisplay", "");
				sb.AppendFormat(row, "SystemProcessingTimeOut", _configuration.SystemProcessingTimeOut, _configuration.SystemProcessingTimeOut.GetType().ToString(), "");
				sb.AppendLine("</table>");

				sb.AppendLine("<h3>Debug</h3>");
				sb.AppendLine("<table class=\"tbl\">");
				sb.AppendLine("<tr><th scope=\"col\">Key</th><th scope=\"col\">Value</th><th scope=\"col\">Value Type</th><th scope=\"col\">Info</th></tr>");
				sb.AppendFormat(row, "Debug_Database", _configuration.Debug_Database, _configuration.Debug_Database.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_DispatcherClientTriggers", _configuration.Debug_DispatcherClientTriggers, _configuration.Debug_DispatcherClientTriggers.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_DispatcherPublisher", _configuration.Debug_DispatcherPublisher, _configuration.Debug_DispatcherPublisher.GetType().ToString(), "Dynamic (with Debug_Global)");
				sb.AppendFormat(row, "Debug_EventServer", _configuration.Debug_EventServer, _configuration.Debug_EventServer.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_Global", _configuration.Debug_Global, _configuration.Debug_Global.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_StateMachine", _configuration.Debug_StateMachine, _configuration.Debug_StateMachine.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_LevelCritical", _configuration.Debug_LevelCritical, _configuration.Debug_LevelCritical.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_LevelDebug", _configuration.Debug_LevelDebug, _configuration.Debug_LevelDebug.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_LevelError", _configuration.Debug_LevelError, _configuration.Debug_LevelError.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_LevelInfo", _configuration.Debug_LevelInfo, _configuration.Debug_LevelInfo.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_LevelWarning", _configuration.Debug_LevelWarning, _configuration.Debug_LevelWarning.GetType().ToString(), "Dynamic");
				sb.AppendFormat(row, "Debug_LevelDetail", _configuration.Debug_LevelDetail, _configuration.Debug_LevelDetail.GetType().ToString(), "");
				sb.AppendLine("</table>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Turns zero into an empty string so counts of 0 show as blank cells; other values print
		/// as digits.
		/// </summary>
		private string NotNull(Int32 input)
		{
			try
			{
				if(input == 0)
					return "";
				return input.ToString();
			}
			catch(Exception e)
			{
				return "Expection : " + e.ToString();
			}
		}

		/// <summary>
		/// Writes a named anchor followed by a link that calls loadWindowData with the same name.
		/// </summary>
		private string HtmlAnchor(string name, string title)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendFormat("<a name=\"{0}\"></a>", name);
				sb.AppendFormat("<a href=\"javascript:loadWindowData('{0}')\">{1}</a>", name, title);
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Builds a div with the given id containing a page link, a "[+]" link that passes the
		/// div's own id to toggle, and the info text.
		/// </summary>
		private string HtmlLink(string id, string title, string type, string info)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendFormat("<div id=\"{0}\"><a href=\"javascript:loadWindowData('{1}')\">{2}</a>", id, type, title);
				sb.AppendFormat("&nbsp;<a href=\"javascript:toggle('{0}','{1}')\" title=\"{2}\">[+]</a>", id, type, title);
				sb.AppendFormat("&nbsp;{0}</div>", info);
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Draws a proportional bar: an outer div of fixed pixel width and an inner coloured div
		/// whose width is value/total as a whole percentage.
		/// </summary>
		private string GenerateHTMLLineByState(float value, float total, int width, Color color)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendFormat("<div style=\"width:{0}px\">", width);
				// Convert.ToInt16 rounds to the nearest integer, halves to even, e.g. 1 of 3 gives
				// 33.33 and then 33; a total of 0 writes "NA" instead of a number.
				sb.AppendFormat("<div style=\"width:{0}%; background-color:{1}\">&nbsp;</div>", total != 0 ? Convert.ToInt16(value / total * 100f).ToString() : "NA", BelnoliaColors.convertRGBtoHTML(color));
				sb.Append("</div>");
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		/// <summary>
		/// Two-column row with the default top alignment and no CSS class.
		/// </summary>
		private string TDRow(string name, string value)
		{
			string style = "vertical-align:top";
			string cssClass = "";
			return TDRow(name, value, style, cssClass);
		}

		/// <summary>
		/// Name and value are HTML-encoded; style and class are inserted as passed.
		/// </summary>
		private string TDRow(string name, string value, string style, string cssClass)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				sb.AppendFormat("<tr style=\"{0}\" class=\"{1}\"><td>{2}</td><td>{3}</td></tr>", style, cssClass, WebUtility.HtmlEncode(name), WebUtility.HtmlEncode(value));
				return sb.ToString();
			}
			catch(Exception e) { return "Queue not available" + e.ToString(); }
		}

		#endregion Private methods

	}
	#endregion

}
