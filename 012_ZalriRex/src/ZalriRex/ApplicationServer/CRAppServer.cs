/*
 * Hosts the application server as a Windows service and also handles setup tasks from the command
 * line. Main acts on the first install, uninstall, license or console switch it finds; install and
 * license relaunch the program elevated when the administrator check fails. Install and uninstall
 * run a TransactedInstaller over this executable and over each DLL beside it that exports a type
 * marked RunInstaller(true). OnStart sets up monitoring, can wait for another service, creates the
 * TCP and UDP servers, loads add-ons, registers type factories, reads channel and device settings,
 * and then starts add-ons and servers. OnStop shuts the servers down and then stops the add-ons.
 * Most state is static and is also published through AppDomain data slots for other components.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Diagnostics;

using System.Configuration.Install;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Principal;

using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Tools.Threading;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Summary description for appsrvr.
    /// </summary>
    public class CRAppServer : System.ServiceProcess.ServiceBase , IApplicationServer
    {
        /// <summary>
        /// These counters stay null until something assigns them; the static constructor hands this
        /// type to CommonCounters.Bind. Their one use in OnStart, UpTimeCounter, sits in a try
        /// block, so a null counter there is swallowed and does not fail the start.
        /// </summary>
        internal static ZalriRex.Tools.Diagnostics.PerformanceCounter RequestsPerSec = null;
        internal static ZalriRex.Tools.Diagnostics.PerformanceCounter ActiveSessions = null;
        internal static ZalriRex.Tools.Diagnostics.PerformanceCounter QueuedRequests = null;
        internal static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncRequests = null;
        internal static ZalriRex.Tools.Diagnostics.PerformanceCounter UpTimeCounter = null;

        /// <summary>
        /// Source name passed to most m_Monitoring.Log calls in this class; the wait-for-service
        /// messages in OnStart are logged without it.
        /// </summary>
        private const string _Source = "CrAppServer";

        /// <summary>
        /// Set to the instance in OnStart before add-ons load, so Running is non-null while add-on
        /// OnLoad and OnStart run; it is null before the first OnStart.
        /// </summary>
        private static CRAppServer m_RunningServer = null;

        /// <summary>
        /// Both managers are created in the static constructor over this assembly's resources, and
        /// the GetString and GetHttpString helpers read through them.
        /// </summary>
        private static ResourceManager m_ResourceManager;
        private static ResourceManager m_HttpResourceManager;
        /// <summary>
        /// Configuration, channel and device settings, monitoring and both servers are filled in by
        /// OnStart and stay null until then, so OnStop, AddAddOn, OnNewChannel and the power
        /// handlers need OnStart to have run.
        /// </summary>
        private static ConfigurationHandler m_Configuration;
        private static ChannelSettingsContainer m_ChannelSettings;
        private static DevicesSettingsContainer m_DevicesSettings;
        /// <summary>
        /// Chosen in OnStart from the MonitoringType setting, with TraceMonitoring as the fallback.
        /// </summary>
        private static ZalriRex.ApplicationServer.Diagnostics.IMonitoring m_Monitoring = null;
        /// <summary>
        /// Created with the type, unlike the fields OnStart fills, so AppSettings is usable before
        /// the service starts.
        /// </summary>
        private static AppSettings m_AppSettings = new AppSettings();

        /// <summary>
        /// Each holds either the plain or the async variant, picked in OnStart from TcpServerMode
        /// and UdpServerMode.
        /// </summary>
        private static TcpServer m_TcpServer = null;
        private static UdpServer m_UdpServer = null;

        /// <summary>
        /// Add-ons in the order they were loaded. OnStart, AddAddOn and OnStop lock this list while
        /// reading or changing it, and OnStop walks it in that order.
        /// </summary>
        private ArrayList m_AddOns = new ArrayList();
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Runs once before the first use of the class, so the resource managers and working
        /// directory are set before Main parses any switch.
        /// </summary>
        static CRAppServer()
        {
            // The base names must match resource sets embedded in this assembly; when no such set
            // exists, GetString throws MissingManifestResourceException and does not return null.
            m_ResourceManager = new ResourceManager("CRAppServer.strings", Assembly.GetExecutingAssembly());
            m_HttpResourceManager = new ResourceManager("CRAppServer.http", Assembly.GetExecutingAssembly());

            // Relative paths used later, such as CRAppServer.install.log and
            // CRAppServer.install.state, then resolve against the program folder, whatever
            // directory the process was started from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                // A failed bind is traced, using the inner exception when there is one (such as
                // one wrapped by reflection), and type initialization still completes.
                ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters.CommonCounters.Bind(typeof(CRAppServer), true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine((ex.InnerException?? ex).ToString());
            }
        }

        /// <summary>
        /// Gives the raw tick count stored as the up-time baseline in OnStart.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long value);
        /// <summary>
        /// These three console functions are used only by the license switch in Main, to give
        /// LicenceMain a console.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AllocConsole();
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();
        [DllImport("kernel32", SetLastError = true)]
        static extern bool AttachConsole(uint dwProcessId);

        public CRAppServer()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                return CRAppServer.m_ResourceManager;
            }
        }

        public static ResourceManager HttpResourceManager
        {
            get
            {
                return CRAppServer.m_HttpResourceManager;
            }
        }

        /// <summary>
        /// Returns String.Empty in place of null when the key is absent for the culture and its
        /// fallbacks; a null culture uses the current UI culture.
        /// </summary>
        public static string GetHttpString(string name, CultureInfo culture)
        {
            string s = HttpResourceManager.GetString(name, culture);
            return (s == null) ? String.Empty : s;
        }

        public static string GetHttpString(string name)
        {
            string s = HttpResourceManager.GetString(name);
            return (s == null) ? String.Empty : s;
        }

        /// <summary>
        /// The integer is turned into its decimal text, so 12 looks up the key "12".
        /// </summary>
        public static string GetHttpString(int name, CultureInfo culture)
        {
            string s = HttpResourceManager.GetString(name.ToString(), culture);
            return (s == null) ? String.Empty : s;
        }

        public static string GetHttpString(int name)
        {
            string s = HttpResourceManager.GetString(name.ToString());
            return (s == null) ? String.Empty : s;
        }

        public static string GetString(string name, CultureInfo culture)
        {
            string s = ResourceManager.GetString(name, culture);
            return (s == null) ? String.Empty : s;
        }

        /// <summary>
        /// Unlike the overloads without a default, a missing key returns defaultValue, which may
        /// itself be null.
        /// </summary>
        public static string GetString(string name, string defaultValue, CultureInfo culture)
        {
            string s = ResourceManager.GetString(name, culture);
            return (s == null) ? defaultValue : s;
        }
        
        public static string GetString(string name)
        {
            string s = ResourceManager.GetString(name);
            return (s == null) ? String.Empty : s;
        }

        public static string GetString(string name, string defaultValue)
        {
            string s = ResourceManager.GetString(name);
            return (s == null) ? defaultValue : s;
        }

        /// <summary>
        /// Null until OnStart has run on some instance.
        /// </summary>
        internal static CRAppServer Running
        {
            get
            {
                return m_RunningServer;
            }
        }

        public static ConfigurationHandler Configuration
        {
            get
            {
                return m_Configuration;
            }
        }

        public static ChannelSettingsContainer ChannelSettings
        {
            get
            {
                return m_ChannelSettings;
            }
        }

        public static AppSettings AppSettings
        {
            get
            {
                return m_AppSettings;
            }
        }

        internal static TcpServer TcpServer
        {
            get
            {
                return m_TcpServer;
            }
        }

        internal static UdpServer UdpServer
        {
            get
            {
                return m_UdpServer;
            }
        }

        /// <summary>
        /// Resolves dependencies while FindAssembliesToInstall loads DLLs for inspection only.
        /// ReflectionOnlyLoad either returns an assembly or throws, so ass is null only after a
        /// failure. The fallback then loads the assembly normally just to learn its file location,
        /// and loads that file again for inspection. An exception from that normal load is not
        /// caught here and propagates out of the handler.
        /// </summary>
        private static Assembly ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName assName = new AssemblyName(args.Name);
            Assembly ass = null;
            try
            {
                ass = Assembly.ReflectionOnlyLoad(assName.FullName);
            }
            catch
            {
                // just catch exceptions
            }

            if (ass == null)
            {
                ass = Assembly.Load(assName);
                ass = Assembly.ReflectionOnlyLoadFrom(ass.Location);
            }

            return ass;
        }

        /// <summary>
        /// Returns the paths of DLLs in the executable's own folder that export at least one type
        /// marked RunInstaller(true); subfolders are not searched. Each file is loaded for
        /// inspection only, with the resolve handler hooked for the whole scan so dependencies can
        /// be found. A file that cannot be loaded or inspected is skipped without any message.
        /// </summary>
        private static string [] FindAssembliesToInstall()
        {
            List<string> list = new List<string>();

            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(ReflectionOnlyAssemblyResolve);
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.dll", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Assembly asm = Assembly.ReflectionOnlyLoadFrom(f);
                    foreach (Type type in asm.GetExportedTypes())
                    {
                        bool create = false;
                        foreach (CustomAttributeData data in CustomAttributeData.GetCustomAttributes(type))
                        {
                            if (data.Constructor.DeclaringType.FullName == "System.ComponentModel.RunInstallerAttribute")
                            {
                                // Two forms are accepted. With no constructor argument, the first
                                // named argument must be a bool set to true, and the loop stops at
                                // this attribute whatever its value. Otherwise the first
                                // constructor argument must be a bool true; a false value lets the
                                // search go on through the remaining attributes and types.
                                if (data.ConstructorArguments.Count == 0)
                                {
                                    bool v = data.NamedArguments.Count > 0 && data.NamedArguments[0].TypedValue.ArgumentType.Equals(typeof(bool)) && (bool) data.NamedArguments[0].TypedValue.Value;
                                    if (v) create = true;
                                    break;
                                }
                                else
                                {
                                    if (data.ConstructorArguments[0].ArgumentType.Equals(typeof(bool)) && (bool)data.ConstructorArguments[0].Value)
                                    {
                                        create = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (create)
                        {
                            if (!list.Contains(f))
                                list.Add(f);
                            // One qualifying type is enough, so the loop over the file's remaining
                            // types stops here.
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // just catch exceptions
                }
            }

            // Removing a newly built delegate works because delegates compare equal when they wrap
            // the same static method, so this detaches the handler added before the scan.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= new ResolveEventHandler(ReflectionOnlyAssemblyResolve);

            return list.ToArray();
        }

        /// <summary>
        /// Writes an installer saved-state dictionary as nested XML, one element per key. Keys must
        /// be strings, or the foreach cast throws, and must be usable as element names. Nested
        /// dictionaries recurse under a "dictionary" attribute naming their type. An IDictionary[]
        /// gets an "array" attribute and one child per entry, named by its index and carrying a
        /// "type" attribute. For example, key "a" holding two dictionaries yields &lt;a
        /// array="System.Collections.IDictionary"&gt;&lt;0 type="…"&gt;…&lt;/0&gt;&lt;1
        /// type="…"&gt;…&lt;/1&gt;&lt;/a&gt;.
        /// </summary>
        private static void SerializeState(XmlWriter w, IDictionary ht)
        {
            foreach (string key in ht.Keys)
            {
                w.WriteStartElement(key);
                if (ht[key] is IDictionary)
                {
                    // save dictionary
                    w.WriteAttributeString("dictionary", ht[key].GetType().FullName);
                    SerializeState(w, (IDictionary)ht[key]);
                }
                else if (ht[key] is IDictionary [])
                {
                    // save dictionary
                    IDictionary[] dicts = (IDictionary [])ht[key];

                    w.WriteAttributeString("array", typeof(IDictionary).FullName);
                    for (int i = 0; i < dicts.Length; i++)
                    {
                        w.WriteStartElement(i.ToString());
                        w.WriteAttributeString("type", dicts[i].GetType().FullName);
                        SerializeState(w, dicts[i]);
                        w.WriteEndElement();
                    }
                }
                else
                {
                    // A null value fails here at GetType, and a type XmlSerializer cannot handle
                    // fails below. Main ignores errors from this method, so the state element then
                    // keeps only what was written before the failure.
                    w.WriteAttributeString("type", ht[key].GetType().FullName);
                    // just save using serializer
                    XmlSerializer s = new XmlSerializer(ht[key].GetType());
                    s.Serialize(w, ht[key]);
                }
                w.WriteEndElement();
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            ExceptionShooting.Program.Wrap();
            // SustainedLowLatency asks the garbage collector to avoid blocking full collections
            // while the process runs.
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            // The same single instance serves both console mode and service mode.
            ServiceBase[] servicesToRun = new ServiceBase[] 
			{ 
				new CRAppServer()
			};

            // Only arguments longer than one character that start with '-' or '/' count as
            // switches, compared in lower case after the prefix. At the first install, uninstall,
            // license or console switch, Main returns or the process ends. Other switches, such as
            // -wait, are passed over here and read by OnStart. If none matches, the loop ends and
            // ServiceBase.Run starts the service.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];

                if (a.Length > 1 && "-/".IndexOf(a[0]) >= 0)
                {
                    if (a.ToLower().Substring(1).StartsWith("install") ||
                        a.ToLower().Substring(1).StartsWith("uninstall"))
                    {
                        // Because && binds tighter than ||, the installer runs directly in two
                        // cases. One is a switch already ending in "installas", as with -installAs
                        // or -uninstallAs from the relaunch below. The other is when Console.In is
                        // not of the StreamReader.Null type and the user is in the Administrators
                        // role. Under UAC a non-elevated token is not in that role, so an ordinary
                        // prompt takes the relaunch path.
                        if (a.ToLower().Substring(1).EndsWith("installas") ||
                            (Console.In.GetType () != StreamReader.Null.GetType()) && 
                            new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                        {
                            // find any assemblies which have installers
                            string[] assemblies = FindAssembliesToInstall();

                            // create installer
                            TransactedInstaller transactedInstaller = new TransactedInstaller();

                            // Only the switch and the arguments after it go to the context: {"-x",
                            // "-install", "/a=1"} gives {"-install", "/a=1"}. Each
                            // AssemblyInstaller below still gets the full args.
                            List<string> arguments = new List<string>();
                            for (int j = i; j < args.Length; j++)
                                arguments.Add(args[j]);

                            // setup the context - use the log file as specified for all installers
                            transactedInstaller.Context = new InstallContext("CRAppServer.install.log", arguments.ToArray());
                            transactedInstaller.Context.Parameters["assemblypath"] = Assembly.GetExecutingAssembly().Location;
                            // ExeInstaller is added first, so it precedes the assembly installers
                            // in the transaction's list.
                            transactedInstaller.Installers.Add(new ExeInstaller());
                            
                            // for each assembly, create an assembly installer
                            foreach (string asm in assemblies)
                            {
                                AssemblyInstaller assemblyInstaller = new AssemblyInstaller(asm, args);
                                
                                // Sharing the transacted context with UseNewContext false makes
                                // each assembly installer log to CRAppServer.install.log and see
                                // the same parameters, without a context of its own.
                                assemblyInstaller.Context = transactedInstaller.Context;
                                assemblyInstaller.UseNewContext = false;
                        
                                transactedInstaller.Installers.Add(assemblyInstaller);
                            }

                            // Exceptions from Uninstall, or from Rollback after a failed install,
                            // end in the empty catch below, so Main returns quietly either way.
                            try
                            {
                                // Only the lowercase text after the prefix decides: "uninstall…"
                                // does not start with "install", so -uninstall and -uninstallAs
                                // take the else branch.
                                if (a.ToLower().Substring(1).StartsWith("install"))
                                {
                                    // install
                                    Hashtable savedState = new Hashtable();

                                    try
                                    {
                                        // The state file is written only after Install succeeds.
                                        // An exception from Install or from writing the file rolls
                                        // back with whatever savedState holds, then returns. The
                                        // file lands in the program folder set by the static
                                        // constructor and lists the assembly paths, followed by
                                        // the serialized state.
                                        transactedInstaller.Install(savedState);
                                        using (XmlTextWriter xmlWriter = new XmlTextWriter("CRAppServer.install.state",
                                                   System.Text.Encoding.UTF8))
                                        {
                                            xmlWriter.WriteStartDocument();
                                            xmlWriter.WriteStartElement("install");
                                            xmlWriter.WriteStartElement("assemblies");
                                            foreach (string asmName in assemblies)
                                            {
                                                xmlWriter.WriteElementString("assembly", asmName);
                                            }
                                            xmlWriter.WriteEndElement();
                                            xmlWriter.WriteStartElement("state");
                                            // Serialization errors are ignored so the document can
                                            // still be closed, which may leave the state element
                                            // partial.
                                            try {
                                                SerializeState(xmlWriter, savedState);
                                            } catch { }
                                            xmlWriter.WriteEndElement();
                                            xmlWriter.WriteEndElement();

                                            xmlWriter.WriteEndDocument();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        transactedInstaller.Rollback(savedState);
                                        return;
                                    }
                                }
                                else
                                {
                                    // Uninstall gets no saved state; CRAppServer.install.state is
                                    // not read back here.
                                    transactedInstaller.Uninstall(null);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            // Relaunches this program through the runas verb, which needs
                            // UseShellExecute and shows the elevation prompt. The switch gets "As"
                            // appended so the new process passes the check above: {"-install",
                            // "/a=1"} becomes the quoted arguments "-installAs" "/a=1". The parent
                            // waits at most 60 seconds and returns without checking the exit code.
                            ProcessStartInfo procInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().Location);
                            args[i] += "As";
                            procInfo.Arguments = "\"" + String.Join("\" \"", args) + "\"";
                            procInfo.Verb = "runas";
                            procInfo.UseShellExecute = true;
                            Process process = new Process();
                            process.StartInfo = procInfo;
                            process.Start();

                            process.WaitForExit(60 * 1000);

                        }

                        return;
                    }
                    else if (a.ToLower().Substring(1).StartsWith("license"))
                    {
                        // Same test as for installing: runs directly for -licenseAs, or for an
                        // administrator with a console, and otherwise relaunches elevated.
                        if (a.ToLower().Substring(1).EndsWith("licenseas") ||
                            (Console.In.GetType () != StreamReader.Null.GetType()) &&
                            new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                        {
                            bool consoleAttached = false;
                            try
                            {
                                // UInt32.MaxValue is ATTACH_PARENT_PROCESS, so the launching
                                // process's console is reused when there is one. Otherwise a new
                                // console is allocated, and only that one is freed afterwards.
                                if (AttachConsole(UInt32.MaxValue)) consoleAttached = true;
                            }
                            catch
                            {
                            }
                            try { if (!consoleAttached) AllocConsole(); } catch { } // no console API under Mono
                            try
                            {
                                try
                                {
                                    // LicenceMain receives the whole argument list, including the
                                    // switch itself. An exception is traced and rethrown, leaving
                                    // Main after the console cleanup.
                                    License.Program.LicenceMain(args);
                                }
                                catch (Exception exc)
                                {
                                    System.Diagnostics.Trace.WriteLine(exc.ToString());
                                    throw exc;
                                }
                            }
                            finally
                            {
                                try { if (!consoleAttached) FreeConsole(); } catch { }
                            }

                            // Reached only when licensing returns normally; the process ends at
                            // once, so this invocation never starts the service.
                            Process.GetCurrentProcess().Kill();
                        }
                        else
                        {
                            try
                            {
                                ProcessStartInfo procInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().Location);
                                // Unlike the install relaunch, only the arguments after the switch
                                // are kept, with "-licenseAs" put in front. {"-a", "-license",
                                // "b"} gives "-licenseAs" "b", and earlier arguments are dropped.
                                List<string> largs = new List<string>(args).GetRange (i +1, args.Length - i - 1);
                                largs.Insert(0, "-licenseAs");
                                procInfo.Arguments = "\"" + String.Join("\" \"", largs.ToArray()) + "\"";
                                procInfo.Verb = "runas";
                                procInfo.UseShellExecute = true;
                                Process process = new Process();
                                process.StartInfo = procInfo;
                                process.Start();

                                // Waits up to 60 seconds. A failure to start or wait is traced and
                                // rethrown out of Main.
                                process.WaitForExit(60 * 1000);
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.Trace.WriteLine(exc.ToString());
                                throw exc;
                            }

                            return;
                        }
                    }
                    else if (a.ToLower().Substring(1) == "console")
                    {
                        // Console mode calls OnStart with the full argument list, so OnStart can
                        // see -console and skip asking the service controller for more time. The
                        // thread then sleeps in 100 ms steps while exit stays true.
                        bool exit = true;

                        foreach (CRAppServer server in servicesToRun)
                        {
                            server.OnStart(args);
                        }

                        while (exit)
                        {
                            Thread.Sleep(100);
                        }

                        foreach (CRAppServer server in servicesToRun)
                        {
                            server.OnStop();
                        }

                        return;
                    }
                }
            }

            // Default service startup.
			ServiceBase.Run(servicesToRun);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // CRAppServer
            // 
            this.ServiceName = "CRAppServer";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Disposes the designer container when one exists, then lets ServiceBase release its
            // own resources.
            if ( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

 		/// <summary>
        /// Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Any exception escaping the steps below is traced and rethrown, so a start failure
            // reaches ServiceBase, or Main in console mode.
            try
            {
                string waitServiceName = null;
                bool console = false;


                // -wait takes the next argument as a service name and skips past it; -wait given
                // last leaves the name null. Matching here is exact and case-sensitive, unlike
                // Main. So /Console starts console mode in Main but leaves console false here, and
                // RequestAdditionalTime is then tried and any failure ignored.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Length > 0 && "-/".IndexOf(args[i][0]) >= 0)
                    {
                        string s = args[i].Substring(1);
                        if (s.Equals("wait"))
                        {
                            if (++i < args.Length)
                                waitServiceName = args[i];
                        }
                        else if (s.Equals("console"))
                        {
                            console = true;
                        }
                    }

                }

                // The thread helper classes get a TraceMonitoring of their own, set before and
                // independently of the monitor chosen below from MonitoringType.
                ZalriRex.ApplicationServer.Diagnostics.IMonitoring traceMonitoring = new ZalriRex.ApplicationServer.Diagnostics.TraceMonitoring();
                ControlledThread.Monitoring = traceMonitoring;
                QueueProcessingThread.Monitoring = traceMonitoring;

                // allow components to find us by creating a unique gui
                AppDomain.CurrentDomain.SetData("ApplicationServerInstanceId", Guid.NewGuid().ToString("N"));
                AppDomain.CurrentDomain.SetData("ApplicationServer", this);

                // find a monitoring component
                Type monType = null;
                try
                {
                    // Type.GetType here ignores case and returns null for an unknown name without
                    // throwing. On a first start, TraceMonitoring is used, with a
                    // DefaultMonitoring alert, in four cases: the setting is empty, the type is
                    // not found, construction throws, or the type does not implement IMonitoring.
                    string s = ConfigurationManager.AppSettings["MonitoringType"];
                    if (!string.IsNullOrEmpty(s))
                        monType = Type.GetType(ConfigurationManager.AppSettings["MonitoringType"], false, true);
                }
                catch
                {
                }
                if (monType != null)
                {
                    try
                    {
                        m_Monitoring = Activator.CreateInstance(monType) as ZalriRex.ApplicationServer.Diagnostics.IMonitoring;
                    }
                    catch
                    {
                    }
                }

                if (m_Monitoring == null)
                {
                    m_Monitoring = new ZalriRex.ApplicationServer.Diagnostics.TraceMonitoring();
                    m_Monitoring.Alert(GetString("DefaultMonitoring"));
                }

                // The log level is forced to this combination whichever monitor was chosen.
                m_Monitoring.LogLevel = MonitoringLevel.Warning | MonitoringLevel.Information | MonitoringLevel.Verbose | MonitoringLevel.Debug | MonitoringLevel.Trace;
                AppDomain.CurrentDomain.SetData("Monitoring", m_Monitoring);
                
                // wait for other service to start
                try
                {
                    // Makes at most 10 passes. Each pass asks the service controller for 60 more
                    // seconds unless in console mode. With a -wait name it starts that service if
                    // stopped; while the service is not yet Running, it logs, sleeps 5 seconds and
                    // tries again. It leaves as soon as the service runs, when no name was given,
                    // or when a ServiceController call throws, for example for an unknown name,
                    // since the inner catch falls through to break. After 10 waiting passes, about
                    // 50 seconds, startup simply continues.
                    int i = 0;
                    while (i++ < 10)
                    {
                        try
                        {
                            if (!console)
                                RequestAdditionalTime(60000);
                        }
                        catch
                        {
                        }

                        if (!string.IsNullOrEmpty(waitServiceName))
                        {
                            try
                            {
                                using (ServiceController sc = new ServiceController(waitServiceName))
                                {
                                    if (sc.Status == ServiceControllerStatus.Stopped)
                                    {
                                        m_Monitoring.Log("Starting " + sc.DisplayName);
                                        sc.Start();
                                        sc.Refresh();
                                    }

                                    if (sc.Status != ServiceControllerStatus.Running)
                                    {
                                        m_Monitoring.Log("Waiting for " + sc.DisplayName);
                                        System.Threading.Thread.Sleep(5000);
                                        continue;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        break;
                    }
                }
                catch
                {
                }

                try
                {
                    // record the current counter value as the baseline of up time
                    long ms = 0;
                    // The variable holds raw performance-counter ticks, not milliseconds; a failed
                    // call or a null UpTimeCounter is ignored.
                    QueryPerformanceCounter(out ms);
                    UpTimeCounter.RawValue = ms;
                }
                catch
                {
                }

                // Only the value "async", in any letter case, selects the asynchronous server; a
                // missing setting gives the plain TcpServer. UdpServerMode follows the same rule.
                if ("async".Equals(ConfigurationManager.AppSettings["TcpServerMode"], StringComparison.OrdinalIgnoreCase))
                    m_TcpServer = new TcpAsyncServer();
                else
                    m_TcpServer = new TcpServer();
                if ("async".Equals(ConfigurationManager.AppSettings["UdpServerMode"], StringComparison.OrdinalIgnoreCase))
                    m_UdpServer = new UdpAsyncServer();
                else
                    m_UdpServer = new UdpServer();

                AppDomain.CurrentDomain.SetData("TcpServer", m_TcpServer);
                AppDomain.CurrentDomain.SetData("UdpServer", m_UdpServer);

                // Published before add-ons load so Running is available to their OnLoad and
                // OnStart.
                m_RunningServer = this;

                // GetSection gives null when the applicationServer section is absent, and the as
                // cast gives null when another handler type serves it. A default
                // ConfigurationHandler is then used after logging DefaultConfig.
                m_Configuration = ConfigurationManager.GetSection("applicationServer") as ConfigurationHandler;

                m_Monitoring.Log(String.Format(GetString("StartingApp"), Assembly.GetExecutingAssembly().FullName), _Source);
                // Logs x64 for a 64-bit process, Wow64 for a 32-bit process on a 64-bit OS, and
                // x86 otherwise.
                m_Monitoring.Log("Run mode " + (RunningEnvironment.Is64BitOS ? (RunningEnvironment.Is64BitProcess ? "x64" : "Wow64") : "x86"), _Source);
                
                // The feedback event is static, so each OnStart call in the same process adds
                // another subscription.
                PowerStatusMonitoring.ProvideFeedback += new PowerStatusMonitoring.PowerStatusFeedback(OnPowerFeedback);

                if (m_Configuration == null)
                {
                    m_Monitoring.Log(GetString("DefaultConfig"), _Source);
                    m_Configuration = new ConfigurationHandler();
                }
                // Add-ons load in configuration order. A type that cannot be created, does not
                // implement IApplicationServerAddOn, or whose OnLoad throws is logged and left out
                // of m_AddOns, so it gets neither OnStart nor OnStop; later entries still load.
                ConfigurationHandler.AddOnDefinition[] addOnDefs = m_Configuration.AddOns.AddOns;

                foreach (ConfigurationHandler.AddOnDefinition a in addOnDefs)
                {
                    IApplicationServerAddOn addOn = null;
                    try
                    {
                        addOn = Activator.CreateInstance(a.Type) as IApplicationServerAddOn;
                        if (addOn == null)
                        {
                            m_Monitoring.Log(String.Format("Addon module '{0}' not loaded", a.Name), _Source, MonitoringLevel.Debug);
                            continue;
                        }
                        IApplicationServerAddOn3 addOn3 = addOn as IApplicationServerAddOn3;
                        IApplicationServerAddOn2 addOn2 = addOn as IApplicationServerAddOn2;
                        // The newest interface wins. Version 3 and version 2 both get ExtraSettings
                        // for the last argument; the two orders must not be swapped,
                        // because a type implementing both would then take the older path.
                        if (addOn3 != null)
                            addOn3.OnLoad(this, args, a.Settings, a.ExtraSettings);
                        else if (addOn2 != null)
                            addOn2.OnLoad(this, args, a.Settings, a.ExtraSettings);
                        else
                            addOn.OnLoad(this, args, a.Settings);
                        
                        m_Monitoring.Log(String.Format("Addon module '{0}' loaded", a.Name), _Source, MonitoringLevel.Debug);
                        lock (m_AddOns)
                        {
                            m_AddOns.Add(addOn);
                        }
                    }
                    catch (Exception e)
                    {
                        m_Monitoring.Log(e, _Source);
                    }
                }

                // Registered after add-ons load. Registration uses SortedList.Add, so if an add-on
                // already registered either name, this throws and the outer catch aborts the whole
                // start.
                RegisterTypeFactory("NatCheck", new NatCheckTypeFactory());
                RegisterTypeFactory("NetStat", new NetStatTypeFactory());

                // now load channels
                string path = ConfigurationManager.AppSettings["ChannelsConfiguration"];

                // pick up configuration file from root installation folder...
                if (path == null)
                    path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "channels.config");
                // When ChannelsConfiguration is not set, channels.config beside the entry
                // executable is used, and device settings follow the same pattern with
                // devicesfeatures.config. The handler is attached before Reload so each channel
                // found there is passed to OnNewChannel. The servers exist by now but are started
                // only at the end of OnStart.
                m_ChannelSettings = new ChannelSettingsContainer(path);
                m_ChannelSettings.NewChannel += new SettingsChangedDelegate(OnNewChannel);
                m_ChannelSettings.Reload();

                path = ConfigurationManager.AppSettings["DevicesConfiguration"];

                // pick up configuration file from root installation folder...
                if (path == null)
                    path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "devicesfeatures.config");
                m_DevicesSettings = new DevicesSettingsContainer(path);
                m_DevicesSettings.Reload();

                AppDomain.CurrentDomain.SetData("ChannelSettings", m_ChannelSettings);
                AppDomain.CurrentDomain.SetData("DevicesSettings", m_DevicesSettings);

                // Add-ons are started from a copy taken under the lock, so add-on code runs
                // without holding it and the list can change meanwhile; add-ons added by AddAddOn
                // start themselves. A failing OnStart is logged and the add-on stays in m_AddOns,
                // so it still receives OnStop.
                ArrayList l = null;
                lock (m_AddOns)
                {
                    l = new ArrayList(m_AddOns);
                }
                for (int i = 0; i < l.Count; i++)
                {
                    IApplicationServerAddOn a = l[i] as IApplicationServerAddOn;
                    try
                    {
                        a.OnStart(this);
                        m_Monitoring.Log(String.Format("Addon module '{0}' started", a.GetType()), _Source, MonitoringLevel.Debug);
                    }
                    catch (Exception e)
                    {
                        m_Monitoring.Log(e, _Source);
                    }
                }

                // Servers start last, after channels are registered and add-ons have started.
                m_TcpServer.Start();
                m_UdpServer.Start();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
                throw e;
            }
        }
        
        /// <summary>
        /// Loads and starts one add-on at run time. Returns true at once, loading nothing, if an
        /// add-on of exactly that type is already listed. Returns false when the name does not
        /// resolve, when the type does not implement IApplicationServerAddOn, or when any step
        /// throws. Type.GetType needs an assembly-qualified name for types outside this assembly
        /// and mscorlib.
        /// </summary>
        public bool AddAddOn (
            string typeName, 
            object settings,
            object domainSettings)
        {
            IApplicationServerAddOn newAddOn = null;
            try
            {
                Type addOnType = Type.GetType(typeName);
                if (addOnType == null)
                {
                    m_Monitoring.Log(String.Format("Could not get type '{0}' while adding addon! (*)", typeName), _Source, MonitoringLevel.Debug);
                    return false;
                }

                lock (m_AddOns)
                {
                    // check if already running
                    for (int i =0; i < m_AddOns.Count; i++)
                    {
                        IApplicationServerAddOn addOn = m_AddOns[i] as IApplicationServerAddOn;
                        // Matching is by exact runtime type, so a derived type counts as
                        // different.
                        if (addOn.GetType() == addOnType)
                            return true;
                    }
                    // can load anything which supports interface
                    newAddOn = Activator.CreateInstance(addOnType) as IApplicationServerAddOn;
                    if (newAddOn == null)
                    {
                        m_Monitoring.Log(String.Format("Addon module '{0}' not loaded (*)", typeName), _Source, MonitoringLevel.Debug);
                        return false;
                    }

                    // start
                    string configFile = null;
                    // When settings is an XmlDocument, the configFile attribute of its root
                    // Settings element becomes the configFile argument; a missing element or
                    // attribute leaves it null.
                    XmlDocument xmlSettings = settings as XmlDocument;
                    if (xmlSettings != null)
                    {
                        try
                        {
                            configFile = xmlSettings.SelectSingleNode("Settings").Attributes["configFile"].Value;
                        }
                        catch
                        {
                        }
                    }
                    // Only version 3 is checked here, and it also receives the settings object as
                    // a whole. Any other add-on, including one implementing version 2, gets the
                    // basic OnLoad with no argument array.
                    IApplicationServerAddOn3 newAddOn3 = newAddOn as IApplicationServerAddOn3;
                    if (newAddOn3 != null)
                    {
                        newAddOn3.OnLoad(this, null, configFile, settings);
                    }
                    else
                    {
                        newAddOn.OnLoad(this, null, configFile);
                    }
                    m_Monitoring.Log(String.Format("Addon module '{0}' loaded (*)", typeName), _Source, MonitoringLevel.Debug);
                    
                    // The add-on is listed before OnStart, all inside the lock. If its OnStart
                    // throws, it stays listed, will still get OnStop, and this method returns
                    // false.
                    m_AddOns.Add(newAddOn);

                    newAddOn.OnStart(this);
                    m_Monitoring.Log(String.Format("Addon module '{0}' started (*)", typeName), _Source, MonitoringLevel.Debug);
                    return true;
                }
            }
            catch (Exception e)
            {
                m_Monitoring.Log(e, _Source);
            }
            return false;
        }

        /// <summary>
        /// Runs for each channel raised through the NewChannel event; the channel's Udp flag picks
        /// the UDP server, otherwise the TCP server.
        /// </summary>
        public void OnNewChannel(BaseSettings settings)
        {
            ChannelSettings s = settings as ChannelSettings;
            if (s.Udp)
            {
                UdpServer.Listen (s);
            }
            else
            {
                TcpServer.Listen(s);
            }
        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            // Servers are shut down before any add-on is stopped. Add-ons then stop in load order,
            // each failure logged without stopping the rest, and the method blocks 3 seconds
            // before returning. m_AddOns is not cleared.
            m_Monitoring.Log("Service stop requested...", _Source);
            TcpServer.Shutdown();
            UdpServer.Shutdown();

            lock (m_AddOns)
            {
                for (int i = 0 ; i < m_AddOns.Count; i++)
                {
                    IApplicationServerAddOn a = m_AddOns[i] as IApplicationServerAddOn;
                    try
                    {
                        a.OnStop(this);
                    }
                    catch (Exception e)
                    {
                        m_Monitoring.Log(e, _Source);
                    }
                }

            }
            m_Monitoring.Log("Service stopped", _Source);

            System.Threading.Thread.Sleep (3000);
        }

        protected override void OnShutdown()
        {
            // Logs, then runs the same stop sequence as OnStop.
            m_Monitoring.Log("System shutdown requested", _Source);
            OnStop();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Returning false to QuerySuspend refuses the suspend request. On a power status
            // change, a fresh SystemPowerStatus showing AC offline turns periodic feedback on, and
            // the Enabled check keeps repeated events from logging again. Other events go straight
            // to the base class.
            switch (powerStatus)
            {
                case PowerBroadcastStatus.QuerySuspend:
                    m_Monitoring.Log("Request to suspend system denied", _Source);
                    return false;
                case PowerBroadcastStatus.PowerStatusChange:
                    {
                        SystemPowerStatus pwrStatus = new SystemPowerStatus();
                        if (pwrStatus.LineStatus == SystemPowerStatus.ACLineStatus.ACOffline)
                        {
                            if (!PowerStatusMonitoring.Enabled)
                            {
                                m_Monitoring.Log("Power failure.  Regular feedback will be provided.", _Source);
                                PowerStatusMonitoring.Enabled = true;
                            }
                        }
                        break;
                    }
            }
            return base.OnPowerEvent(powerStatus);
        }


        /// <summary>
        /// Process power status feedback
        /// </summary>
        protected void OnPowerFeedback(SystemPowerStatus Status)
        {
            // Handler for the periodic feedback subscribed in OnStart. Each report is logged, and
            // a report showing line power back while feedback is on turns it off, closing the
            // cycle OnPowerEvent started.
            m_Monitoring.Log(Status.ToString(), _Source);

            if (Status.LineStatus != SystemPowerStatus.ACLineStatus.ACOffline)
            {
                if (PowerStatusMonitoring.Enabled)
                {
                    PowerStatusMonitoring.Enabled = false;
                    m_Monitoring.Log("Normal power operation restored.", _Source);
                }
            }
        }

        /// <summary>
        /// Names are stored in lower case, so lookups ignore case: NatCheck is stored as "natcheck"
        /// and GetTypeFactory("NATCHECK") finds it. SortedList.Add throws on a name already
        /// registered, and a null name throws at ToLowerInvariant. Exceptions from a version 2
        /// factory's OnRegister are ignored, and the factory stays registered.
        /// </summary>
        public void RegisterTypeFactory(string typeName, IApplicationServerTypeFactory typeFactory)
        {
            m_TypeFactories.Add(typeName.ToLowerInvariant(), typeFactory);
            IApplicationServerTypeFactory2 typeFactory2 = typeFactory as IApplicationServerTypeFactory2;
            if (typeFactory2 != null)
            {
                try
                {
                    typeFactory2.OnRegister();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// An unknown name is a no-op, since the indexer gives null and Remove leaves the list
        /// unchanged. The factory is removed before OnUnregister runs, and that call's exceptions
        /// are ignored.
        /// </summary>
        public void UnregisterTypeFactory(string typeName)
        {
            object o = m_TypeFactories[typeName.ToLowerInvariant()];
            m_TypeFactories.Remove(typeName.ToLowerInvariant());
            IApplicationServerTypeFactory2 typeFactory2 = o as IApplicationServerTypeFactory2;
            if (typeFactory2 != null)
            {
                try
                {
                    typeFactory2.OnUnregister();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns null for a null name, an unknown name, or an entry that is not a type factory;
        /// matching ignores case as in RegisterTypeFactory.
        /// </summary>
        public IApplicationServerTypeFactory GetTypeFactory(string typeName)
        {
            if (typeName == null)
                return null;

            return m_TypeFactories[typeName.ToLowerInvariant()] as IApplicationServerTypeFactory;
        }

        /// <summary>
        /// Keyed by lowercase name and kept per server instance, unlike the static fields above.
        /// </summary>
        SortedList m_TypeFactories = new SortedList();
    }

}
