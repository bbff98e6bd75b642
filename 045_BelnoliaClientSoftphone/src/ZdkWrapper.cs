/*
 * Wraps the SDK's Context, Account and Call objects behind IPhoneControl and turns their callbacks
 * into bindable properties and events. Init starts activation. On success, either directly or
 * through the activation-completed callback, ContextThread runs on a new thread: it starts the
 * context, builds and registers one SIP account, and loads saved audio settings from the current
 * user's registry. Account status callbacks drive RegisterState, which in turn sets HealthDetails
 * and State. Call callbacks drive State and gather network statistics into a
 * ZdkNetworkQualityFeedback object that is published through NetworkQualityFeedbackChanged. The
 * Context and its event handler are static and shared by every instance, while the account,
 * feedback object and audio backups belong to each instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using ZDK_NET;
using Microsoft.Win32;
using System.Threading;
using System.Runtime.Remoting.Messaging;
namespace Belnolia.Client.Softphone
{
    public class ZdkWrapper : IPhoneControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Shared by all instances. Some callers pass already formatted strings with runtime values
        /// through Translate, so those lookups see the full text, numbers included.
        /// </summary>
        private static global::Belnolia.TranslationContext m_TranslationContext = new global::Belnolia.TranslationContext("TaltaNo");
        private static string Translate(string text)
        {
            return m_TranslationContext.Translate(text);
        }

        private string m_HealthDetails = null;
        private double m_MinInputLevel = 0.0;
        private double m_MinOutputLevel = 0.0;
        /// <summary>
        /// Passed to StartSDK as the activation cache file, together with ActivationUser and
        /// ActivationPassword. All three must be set before Init is called.
        /// </summary>
        private string m_ActivationCacheFile = "zdklic";
        private string m_ActivationUser = null;
        private string m_ActivationPassword = null;

        private string m_RegistrationUser = null;
        private string m_RegistrationDomain = null;
        /// <summary>
        /// Parsed in ContextThread on ';', ',' or '|' into codec enum values, so changes made after
        /// the context thread has run have no effect on the account.
        /// </summary>
        private string m_AllowedCodecs = "PCMA,G729";

        private RegisterState m_RegisterState;
        public RegisterState RegisterState
        {
            get { return m_RegisterState; }
            internal set
            {
                // Nothing happens when the same state is set again. HealthDetails, State and both
                // notifications change only on a real transition.
                if (m_RegisterState != value)
                {
                    m_RegisterState = value;
                    // Only Registered maps to State.Idle; every other listed state maps to
                    // NotConnected. A value not listed here still updates the field and raises the
                    // events, but leaves HealthDetails and State as they were.
                    switch (m_RegisterState)
                    {
                        case RegisterState.RegistrationFailure:
                            HealthDetails = Translate("Registration failure");
                            State = State.NotConnected;
                            break;
                        case RegisterState.NotRegistered:
                            HealthDetails = Translate("Not registered");
                            State = State.NotConnected;
                            break;
                        case RegisterState.Registered:
                            HealthDetails = Translate("Successfully registered");
                            State = State.Idle;
                            break;
                        case RegisterState.Registering:
                            HealthDetails = Translate("Registration in progress");
                            State = State.NotConnected;
                            break;
                        case RegisterState.Unregistered:
                            HealthDetails = Translate("Unregistered");
                            State = State.NotConnected;
                            break;
                        case RegisterState.Unregistering:
                            HealthDetails = Translate("Unregistering");
                            State = State.NotConnected;
                            break;
                    }
                    // HealthDetails and State have already raised their own notifications above,
                    // so listeners of RegisterState see them already updated.
                    FirePropertyChanged("RegisterState");
                    if (RegisterStateChanged != null) RegisterStateChanged(m_RegisterState);
                }
            }
        }

        private ZdkNetworkQualityFeedback m_ZdkNetworkQualityFeedback;
        public INetworkQualityFeedback NewtworkQualityFeedback
        {
            get { return m_ZdkNetworkQualityFeedback; }
            internal set
            {
                // The cast throws InvalidCastException for any other INetworkQualityFeedback
                // implementation. Null passes through and turns off the statistics handling below,
                // which checks the field for null.
                m_ZdkNetworkQualityFeedback = (ZdkNetworkQualityFeedback)value;
                FirePropertyChanged("NewtworkQualityFeedback");
            }
        }

        public string HealthDetails
        {
            get { return m_HealthDetails; }
            internal set
            {
                if (m_HealthDetails != value)
                {
                    m_HealthDetails = value;
                    FirePropertyChanged("HealthDetails");
                }
            }
        }

        private State m_State;
        public State State
        {
            get { return m_State; }
            internal set
            {
                if (m_State != value)
                {
                    m_State = value;
                    FirePropertyChanged("State");
                }
            }
        }



        public double MinInputLevel
        {
            get { return m_MinInputLevel; }
            set { m_MinInputLevel = value; }
        }

        public double MinOutputLevel
        {
            get { return m_MinOutputLevel; }
            set { m_MinOutputLevel = value; }
        }

        public bool Muted
        {
            get
            {
                // Reads the first active call only. If there is no account yet or no active call,
                // First or ZAccount throws, the exception is swallowed, and the result is false.
                try { return ZAccount.GetActiveCalls().First().Muted; } catch { }
                return false;
            }
            set
            {
                // PropertyChanged is raised even when no call exists and nothing was changed.
                try { ZAccount.GetActiveCalls().First().Muted = value; } catch { }
                FirePropertyChanged("Muted");
            }
        }


        public string ActivationUser
        {
            get { return m_ActivationUser; }
            set { m_ActivationUser = value; }
        }

        public string ActivationPassword
        {
            get { return m_ActivationPassword; }
            set { m_ActivationPassword = value; }
        }

        public string ActivationCacheFile
        {
            get { return m_ActivationCacheFile; }
            set { m_ActivationCacheFile = value; }
        }

        public string RegistrationUser
        {
            get { return m_RegistrationUser; }
            set { m_RegistrationUser = value; }
        }

        public string RegistrationDomain
        {
            get { return m_RegistrationDomain; }
            set { m_RegistrationDomain = value; }
        }

        public string AllowedCodecs
        {
            get { return m_AllowedCodecs; }
            set { m_AllowedCodecs = value; }
        }

        /// <summary>
        /// Static, so a second Init, even on another instance, replaces the handler that the shared
        /// context reports to.
        /// </summary>
        private static ContextEventsHandler ZCtxEventHandler;
        /// <summary>
        /// Created once in the static constructor and never recreated. After Dispose stops it,
        /// later instances still work with this same object.
        /// </summary>
        private static Context ZContext;
        /// <summary>
        /// Null until ContextThread has started the context successfully. The public members that
        /// use it wrap the access in try/catch for that reason.
        /// </summary>
        private Account ZAccount;
        private static TraceSwitch m_TraceSwitch = new TraceSwitch("Belnolia.Client.Softphone", "");
        private double m_InputEnergyLevel;
        private double m_OutputEnergyLevel;

        public double InputEnergyLevel { get { return m_InputEnergyLevel; } }
        public double OutputEnergyLevel { get { return m_OutputEnergyLevel; } }


        public event PropertyChangedEventHandler PropertyChanged;
        
        public event NetworkQualityFeedbackChangedDelegate NetworkQualityFeedbackChanged;

        public event RegisterStateChangedDelegate RegisterStateChanged;

        public event CallOfferedDelegate CallOffered;

        /// <summary>
        /// Raised on whatever thread delivered the underlying SDK callback or started
        /// ContextThread, not on a UI thread.
        /// </summary>
        private void FirePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        static ZdkWrapper()
        {
            Trace.WriteLineIf(m_TraceSwitch.TraceInfo, "Info tracing active", "ZdkControl");
            Trace.WriteLineIf(m_TraceSwitch.TraceVerbose, "Verbose tracing active", "ZdkControl");
        
            ZContext = new Context();
        }

        /// <summary>
        /// The activation and registration properties must be set before this call. The call
        /// returns at once; registration completes later on a separate thread.
        /// </summary>
        public void Init() 
        {
           // The handler is replaced on each Init call, and Dispose only detaches from the current
           // one.
           ZCtxEventHandler = new ContextEventsHandler();
           ZCtxEventHandler.OnContextActivationCompleted += new OnContextActivationCompleted(OnZContextActivationCompleted);
           ZCtxEventHandler.OnContextSecureCertStatus += new OnContextSecureCertStatus(OnZContextSecureCertError);
           ZContext.SetStatusListener(ZCtxEventHandler);
           if (!ZContext.Activation.Activated)
           {
               // Only the result text is traced here. The outcome of activation arrives later
               // through OnZContextActivationCompleted, which starts ContextThread on success.
               Result result = ZContext.Activation.StartSDK(ActivationCacheFile, ActivationUser, ActivationPassword);
               Trace.WriteLine(result.Text, "ZdkControl");
           }
           else
           {
               // Already activated, for example by an earlier instance sharing the static context,
               // so the callback will not fire again and the context thread is started directly.
               new System.Threading.Thread(ContextThread).Start();
           }
        }

        /// <summary>
        /// Runs on its own thread. The configuration values must be set before StartContext, and
        /// the listeners and account configuration must be in place before CreateUser and
        /// RegisterAccount.
        /// </summary>
        private void ContextThread()
        {      
            //Contect Convigration
            ZContext.Configuration.SIPUdpPort = 5069;
            ZContext.Configuration.RTPPort = 10000;
            ZContext.Configuration.UserAgent = "ZdkNCS";

            // Everything below, including loading stored audio settings, runs only if the context
            // started. Otherwise the failure is only traced and ZAccount stays null.
            var result = ZContext.StartContext();
            if (result.Code == ResultCode.Success)
            {
                var handler = new AudioEventsHandler();
                handler.OnEnergyLevelChange += new OnEnergyLevelChange(OnEnergyLevelChange);
                ZContext.AudioControls.AddStatusListener(handler);

                ZAccount = ZContext.AccountProvider.CreateUserAccount();
                ZAccount.AccountName = RegistrationUser;
                AccountConfig accountConfig = ZContext.AccountProvider.CreateAccountConfiguration();
                accountConfig.UserName = RegistrationUser;
                accountConfig.Type = ProtocolType.SIP;
                accountConfig.SIP = ZContext.AccountProvider.CreateSIPConfiguration();
                accountConfig.SIP.RTCPFeedback = RTCPFeedbackType.Off;
                accountConfig.SIP.EnablePreconditions = true;
                accountConfig.SIP.Transport = TransportType.UDP;
                accountConfig.SIP.Domain = RegistrationDomain;
                accountConfig.SIP.EnableVideoFMTP = false;
                accountConfig.SIP.EnablePrivacy = false;
                accountConfig.SIP.HeaderDump = true;

                List<AudioVideoCodecs> codecs = new List<AudioVideoCodecs>();

                // Names that Enum.TryParse rejects are skipped silently, and the match is
                // case-sensitive. For example, "PCMA;;g729|G729" yields PCMA and G729, because the
                // empty entry is removed and "g729" fails to parse. Numeric strings also parse as
                // enum values.
                string[] zdkcodecs = m_AllowedCodecs.Split(new string[] { ";", ",", "|" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var zc in zdkcodecs)
                {
                    AudioVideoCodecs codec;
                    if (Enum.TryParse<AudioVideoCodecs>(zc, out codec))
                    {
                        codecs.Add(codec);
                    }
                }
                
                ZAccount.MediaCodecs = codecs;

                var eventsHandler = new AccountEventsHandler();
                eventsHandler.OnAccountStatusChanged += new OnAccountStatusChanged(OnZAccountStatusChanged);
                eventsHandler.OnAccountExtendedError += new OnAccountExtendedError(OnZAccountExtendedError);
                eventsHandler.OnAccountRetryingRegistration += new OnAccountRetryingRegistration(OnZAccountRetryingRegistration);
                eventsHandler.OnAccountIncomingCall += new OnAccountIncomingCall(OnZAccountIncomingCall);
                eventsHandler.OnStunNetworkDiscovered += new OnStunNetworkDiscovered(OnZStunNetworkDiscovered);
                
                // The listener is attached before CreateUser and RegisterAccount so that the first
                // status changes already reach OnZAccountStatusChanged.
                ZAccount.SetStatusEventListener(eventsHandler);
                ZAccount.Configuration = accountConfig;


                // RegisterAccount is attempted only if the user was created. Its own result is not
                // examined; the outcome is reported through the account status callback.
                // LoadSettingsFromStorage runs in both cases.
                var result2 = ZAccount.CreateUser();

                if (result2.Code == ResultCode.Success)
                {
                    result2 = ZAccount.RegisterAccount();
                }

                // Load settings saved in storage
                LoadSettingsFromStorage();
            }
            else
            {
                Trace.WriteLine("Start context failed: " + result.Code + ", " + result.Text, "ZdkControl");
            }
        }

        static void OnZContextSecureCertError(Context context, SecureCertData secureCert)
        {
            Trace.WriteLine("Certificate error", "ZdkControl");
        }

        /// <summary>
        /// Invoked by the SDK after StartSDK from Init. On success it continues the same path that
        /// Init takes when activation already exists.
        /// </summary>
        private void OnZContextActivationCompleted(Context context, ActivationResult activationResult)
        {
            Trace.WriteLine("Activation completed", "ZdkControl");

            if (activationResult.Status == ActivationStatus.Success)
            {
                new System.Threading.Thread(ContextThread).Start();
            }
            else
            {
                Trace.WriteLine("Activation failed: " + activationResult.Status + ", " + activationResult.Reason, "ZdkControl");
                // RegisterState is set first because its setter writes its own HealthDetails text.
                // The activation failure text written next replaces it. Reversing the two lines
                // would leave only "Not registered" visible.
                RegisterState = RegisterState.NotRegistered;
                HealthDetails = Translate(string.Format("Activation failed: {0}", activationResult.Reason));
            }
        }

        private void OnZStunNetworkDiscovered(Account account, NetworkType networkType)
        {       
            Trace.WriteLine("STUN discovered", "ZdkControl");
        }

        /// <summary>
        /// Each incoming call gets a fresh feedback object, so statistics from an earlier call do
        /// not carry over.
        /// </summary>
        private void OnZAccountIncomingCall(Account account, Call call)
        {
            Trace.WriteLine(String.Format("Incoming call from {0}", call.CalleeNumber), "ZdkControl");

            NewtworkQualityFeedback = new ZdkNetworkQualityFeedback();

            var handler = new CallEventsHandler();
            handler.OnCallSipHeaderFields += new OnCallSipHeaderFields(OnCallSipHeaderFields);
            handler.OnCallExtendedError += new OnCallExtendedError(OnCallExtendedError);
            handler.OnCallNetworkQualityLevel += new OnCallNetworkQualityLevel(OnCallNetworkQualityLevel);
            handler.OnCallNetworkStatistics += new OnCallNetworkStatistics(OnCallNetworkStatistics);
            handler.OnCallStatusChanged += new OnCallStatusChanged(OnCallStatusChanged);
            // Called once by hand with the call's current status so that State reflects the call
            // before the listener is attached; later changes come through the listener. If that
            // status is IncomingCall, the switch takes the closing branch and sets State to Idle.
            OnCallStatusChanged(call, call.Status);
            call.SetCallStatusListener(handler);

            // CallOffered is raised only after ringing has been signalled, so subscribers see
            // State and the feedback object already set up.
            call.Ringing();

            if (CallOffered != null) CallOffered();
        }

        private void OnZAccountRetryingRegistration(Account account, int isRetrying, int inSeconds)
        {
            Trace.WriteLine("Retrying registration", "ZdkControl");
        }

        private void OnZAccountExtendedError(Account account, ExtendedError error)
        {
            Trace.WriteLine(String.Format("Error {0}", error.Message), "ZdkControl");
        }

        private void OnZAccountStatusChanged(Account account, AccountStatus status, int statusCode)
        {
            // Maps the SDK account status one to one onto RegisterState; the setter then derives
            // HealthDetails and State. Statuses not listed leave RegisterState unchanged.
            switch (status)
            {
                case AccountStatus.Unknown:
                    RegisterState = RegisterState.NotRegistered;
                    break;
                case AccountStatus.RegistrationFailed:
                    RegisterState = RegisterState.RegistrationFailure;
                    break;
                case AccountStatus.Registered:
                    RegisterState = RegisterState.Registered;
                    break;
                case AccountStatus.Registering:
                    RegisterState = RegisterState.Registering;
                    break;
                case AccountStatus.Unregistered:
                    RegisterState = RegisterState.Unregistered;
                    break;
                case AccountStatus.Unregistering:
                    RegisterState = RegisterState.Unregistering;
                    break;
            }
            Trace.WriteLine("Status changed: " + status, "ZdkControl");
        }

        private void OnCallSipHeaderFields(Call call, List<HeaderField> headerFields)
        {
            // Logs every header as "Name:value1,value2", joined by '|'. For example, two headers
            // produce "From:a|Call-Info:x,y".
            Trace.WriteLine("Sip headers fields: " + String.Join("|", headerFields.Select((a) =>
            {
                return a.Name + ":" + String.Join(",", a.Values);
            })), "ZdkControl");

            HeaderField info = headerFields.FirstOrDefault((a) => a.Name == "Call-Info");
            if (info != null)
            {
                // Only the first value of the first Call-Info header is checked. A value
                // containing answer-after=0 auto-accepts the call, but only while its line status
                // is Connecting or Connected.
                if (info.Values[0].Contains("answer-after=0") && (call.Status.LineStatus == CallLineStatus.Connecting || call.Status.LineStatus == CallLineStatus.Connected))
                    call.AcceptCall();
            }
        }

        private void OnCallExtendedError(Call call, ExtendedError error)
        {
            Trace.WriteLine(String.Format("Call extended error {0}", error.Message), "ZdkControl");
        }

        /// <summary>
        /// Closes one quality period. The SDK level is mapped to the local enum, with QL_Fair
        /// reported as Bad; the averages gathered since the last Reset are formatted into
        /// HealthDetails; the level is stored; a final (non-intermediate) notification is raised;
        /// and the accumulator is cleared.
        /// </summary>
        private void OnCallNetworkQualityLevel(Call call, int callChannel, ZDK_NET.NetworkQualityLevel qLevel)
        {
            Belnolia.Client.Softphone.NetworkQualityLevel nqLevel = Softphone.NetworkQualityLevel.Unknown;
            switch (qLevel)
            {
                case ZDK_NET.NetworkQualityLevel.QL_Bad:
                    nqLevel = Softphone.NetworkQualityLevel.Bad;
                    break;
                case ZDK_NET.NetworkQualityLevel.QL_Excellent:
                    nqLevel = Softphone.NetworkQualityLevel.Excellent;
                    break;
                case ZDK_NET.NetworkQualityLevel.QL_Fair:
                    nqLevel = Softphone.NetworkQualityLevel.Bad;
                    break;
                case ZDK_NET.NetworkQualityLevel.QL_Good:
                    nqLevel = Softphone.NetworkQualityLevel.Good;
                    break;
                case ZDK_NET.NetworkQualityLevel.QL_Poor:
                    nqLevel = Softphone.NetworkQualityLevel.Poor;
                    break;
                case ZDK_NET.NetworkQualityLevel.QL_Unknown:
                    nqLevel = Softphone.NetworkQualityLevel.Unknown;
                    break;
            }
            Trace.WriteLineIf(m_TraceSwitch.TraceVerbose, String.Format("Call network quality level {0} {1}", callChannel, nqLevel), "ZdkControl");
            if (m_ZdkNetworkQualityFeedback != null)
            {
                // Built before UpdateQualityLevel and Reset, so the text shows the figures for the
                // period that is ending.
                HealthDetails = Translate(String.Format("Quality level {0} (Avg input: {1}b/s, Avg output: {2}b/s, Avg Jitter: {3}ms, Avg Losses: {4}‰, Max Jitter: {5}ms, Max Losses: {6}‰)", Translate(nqLevel.ToString()), m_ZdkNetworkQualityFeedback.AvgInputBitRate, m_ZdkNetworkQualityFeedback.AvgOutputBitRate, m_ZdkNetworkQualityFeedback.AvgJitter, m_ZdkNetworkQualityFeedback.AvgLoss, m_ZdkNetworkQualityFeedback.MaxJitter, m_ZdkNetworkQualityFeedback.MaxLoss));
                m_ZdkNetworkQualityFeedback.UpdateQualityLevel(nqLevel);

                if (NetworkQualityFeedbackChanged != null)
                {
                    // Locks the same object as OnCallNetworkStatistics, so the Intermediate flag
                    // and the notification are not interleaved with an intermediate publish.
                    // Subscribers receive this live instance, which is reset right after they
                    // return.
                    lock (m_ZdkNetworkQualityFeedback)
                    {
                        m_ZdkNetworkQualityFeedback.Intermediate = false;
                        NetworkQualityFeedbackChanged(m_ZdkNetworkQualityFeedback);
                    }
                }

                m_ZdkNetworkQualityFeedback.Reset();
            }
        }

        /// <summary>
        /// Shared across calls for the lifetime of the instance. Because it starts at MinValue, the
        /// first statistics sample always publishes.
        /// </summary>
        DateTime m_LastNetworkFeedback = DateTime.MinValue;

        /// <summary>
        /// Adds one statistics sample to the feedback object and, at most every five seconds,
        /// publishes it as intermediate. Jitter is passed as a constant 0, both in the trace and in
        /// UpdateDetails.
        /// </summary>
        private void OnCallNetworkStatistics(Call call, NetworkStatistics networkStatistics)
        {
            Trace.WriteLineIf(m_TraceSwitch.TraceVerbose, String.Format("Call network stats I:{0}b/s  O:{1}b/s Jitter:{2} LOS:{3}", networkStatistics.CurrentInputBitrate, networkStatistics.CurrentOutputBitrate, 0, networkStatistics.CurrentInputLossPermil), "ZdkControl");
            if (m_ZdkNetworkQualityFeedback != null)
            {
                m_ZdkNetworkQualityFeedback.UpdateDetails(networkStatistics.CurrentInputBitrate, networkStatistics.CurrentOutputBitrate, 0, networkStatistics.CurrentInputLossPermil);
                // Writes the backing field directly, so HealthDetails changes here raise no
                // PropertyChanged. Bound views only see this text after a later notifying update.
                m_HealthDetails = Translate(String.Format("Quality level {0} (Avg input: {1}b/s, Avg output: {2}b/s, Avg Jitter: {3}ms, Avg Losses: {4}‰, Max Jitter: {5}, Max Losses: {6}‰)", m_ZdkNetworkQualityFeedback.QualityLevel, m_ZdkNetworkQualityFeedback.AvgInputBitRate, m_ZdkNetworkQualityFeedback.AvgOutputBitRate, m_ZdkNetworkQualityFeedback.AvgJitter, m_ZdkNetworkQualityFeedback.AvgLoss, m_ZdkNetworkQualityFeedback.MaxJitter, m_ZdkNetworkQualityFeedback.MaxLoss));
                
                if (NetworkQualityFeedbackChanged != null)
                {
                    var timestamp = DateTime.Now;
                    // The gap must strictly exceed five seconds. With samples at 0 s, 3 s and 6 s,
                    // publishes happen at 0 s and 6 s; exactly 5 s would not publish.
                    if (timestamp.Subtract(m_LastNetworkFeedback).TotalSeconds > 5)
                    {
                        m_LastNetworkFeedback = timestamp;

                        lock (m_ZdkNetworkQualityFeedback)
                        {
                            m_ZdkNetworkQualityFeedback.Intermediate = true;
                            NetworkQualityFeedbackChanged(m_ZdkNetworkQualityFeedback);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the call's line status onto State. IncomingCall, Closed and Disconnecting all end
        /// the call from this class's view: they publish a final quality summary, reset it, and
        /// return to Idle with mute cleared.
        /// </summary>
        private void OnCallStatusChanged(Call call, CallStatus status)
        {
            Trace.WriteLineIf(m_TraceSwitch.TraceInfo, String.Format("Call status {0}", status.LineStatus), "ZdkControl");
            switch (status.LineStatus)
            {
                case CallLineStatus.Ringing:
                    {
                        State = State.Ringing;
                        break;
                    }
                case CallLineStatus.Connecting:
                    {
                        State = State.OutboundOffered;
                        break;
                    }
                case CallLineStatus.Connected:
                    {
                        State = State.InCall;
                        break;
                    }
                case CallLineStatus.Hold:
                    {
                        State = State.Held;
                        break;
                    }
                case CallLineStatus.IncomingCall:
                case CallLineStatus.Closed:
                case CallLineStatus.Disconnecting:
                    {
                        if (m_ZdkNetworkQualityFeedback != null)
                        {
                            HealthDetails = Translate(String.Format("Quality level {0} (Avg input: {1}b/s, Avg output: {2}b/s, Avg Jitter: {3}ms, Avg Losses: {4}‰, Max Jitter: {5}ms, Max Losses: {6}‰)", Translate(m_ZdkNetworkQualityFeedback.QualityLevel.ToString()), m_ZdkNetworkQualityFeedback.AvgInputBitRate, m_ZdkNetworkQualityFeedback.AvgOutputBitRate, m_ZdkNetworkQualityFeedback.AvgJitter, m_ZdkNetworkQualityFeedback.AvgLoss, m_ZdkNetworkQualityFeedback.MaxJitter, m_ZdkNetworkQualityFeedback.MaxLoss));
                            // Reapplies the last known level, since no new SDK level is available
                            // when the call ends, then publishes the accumulated figures as final.
                            m_ZdkNetworkQualityFeedback.UpdateQualityLevel(m_ZdkNetworkQualityFeedback.QualityLevel);

                            if (NetworkQualityFeedbackChanged != null)
                            {
                                lock (m_ZdkNetworkQualityFeedback)
                                {
                                    m_ZdkNetworkQualityFeedback.Intermediate = false;
                                    NetworkQualityFeedbackChanged(m_ZdkNetworkQualityFeedback);
                                }
                            }

                            m_ZdkNetworkQualityFeedback.Reset();
                        }
                        State = State.Idle;
                        // Goes through the Muted setter, which only acts if an active call still
                        // exists, and always raises PropertyChanged for Muted.
                        Muted = false;
                        break;
                    }
            }
        }
        /// <summary>
        /// Stores both levels before raising the notifications, so handlers for either property
        /// read matching values.
        /// </summary>
        private void OnEnergyLevelChange(double inlevel, double outlevel)
        {
            m_InputEnergyLevel = inlevel;
            m_OutputEnergyLevel = outlevel;
            Trace.WriteLine(inlevel + " " + outlevel);
            FirePropertyChanged("InputEnergyLevel");
            FirePropertyChanged("OutputEnergyLevel");
        }
        
        /// <summary>
        /// Each step has its own try/catch so that a failure in hanging up or unregistering does
        /// not skip releasing the account or stopping the shared context.
        /// </summary>
        public void Dispose()
        {            
            Trace.WriteLine("Disposing...", "ZdkControl");
            if (ZAccount != null)
            {
                try
                {
                    List<Call> callsList = ZAccount.GetActiveCalls();
                    foreach (var c in callsList)
                    {
                        c.HangUp();
                    }
                }
                catch
                {
                }

                try
                {
                    // Only accounts that are Registered or in the middle of Registering are
                    // unregistered; other states go straight to Dispose.
                    if (ZAccount.RegistrationStatus == AccountStatus.Registered || ZAccount.RegistrationStatus == AccountStatus.Registering)
                        ZAccount.UnRegister();
                }
                catch
                {
                }

                try
                {
                    ZAccount.Dispose();
                }
                catch
                {
                }
            }

            if (ZCtxEventHandler != null)
            {
                // Detaches only from the handler currently stored in the static field. A handler
                // replaced by an earlier Init keeps its delegates.
                ZCtxEventHandler.OnContextActivationCompleted -= OnZContextActivationCompleted;
                ZCtxEventHandler.OnContextSecureCertStatus -= OnZContextSecureCertError;
            }

            if (ZContext != null)
            {
                try
                {
                    // A new, empty handler is installed so the shared context stops calling back
                    // into this instance before it is stopped.
                    ZContext.SetStatusListener(new ContextEventsHandler());
                }
                catch
                {
                }

                try
                {
                    // StopContext affects the static context used by every instance. It is called
                    // only if the context reports that it is running.
                    if (ZContext.ContextRunning) ZContext.StopContext();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Audio settings are captured before the dialog opens. OK persists the current values to
        /// the registry; any other result, including closing the window (null), restores the
        /// captured values.
        /// </summary>
        public void ShowConfigurationDialog()
        {
            ConfigurationDialog configDialog = new ConfigurationDialog();
            configDialog.AudioEndpointControl = ZContext.AudioControls;
            configDialog.MinOutputLevel = m_MinOutputLevel;
            configDialog.MinInputLevel = m_MinInputLevel;            
            configDialog.Owner = System.Windows.Application.Current.MainWindow;

            List<Tuple<string, string>> outputList = new List<Tuple<string,string>>();
            List<Tuple<string, string>> inputList = new List<Tuple<string, string>>();
            foreach (var device in ZContext.AudioControls.AudioDevices)
            {
                // A device can appear in both lists: OutputAndInput and InputLoopback types are
                // added as output and as input. Each entry uses the device name as both tuple
                // items.
                if (device.Type == AudioDeviceType.Output || device.Type == AudioDeviceType.OutputAndInput || device.Type == AudioDeviceType.InputLoopback)
                    outputList.Add(new Tuple<string,string>(device.Name, device.Name));
                if (device.Type == AudioDeviceType.Input || device.Type == AudioDeviceType.OutputAndInput || device.Type == AudioDeviceType.InputLoopback)
                    inputList.Add(new Tuple<string, string>(device.Name, device.Name));
            }

            configDialog.OutputDevices = outputList;
            configDialog.InputDevices = inputList;

            BackupSettings();

            // GetValueOrDefault turns a null dialog result into false, so the revert branch runs.
            if (configDialog.ShowDialog().GetValueOrDefault())
            {
                // Save settings in storage
                SaveSettingsInStorage();
            }
            else
            {
                RevertSettings();
            }
        }
        /// <summary>
        /// Hold the audio state captured by BackupSettings for RevertSettings. They keep their
        /// previous values when a capture step fails.
        /// </summary>
        private string m_BackupOutputDeviceName;
        private string m_BackupInputDeviceName;
        private double m_BackupOutputLevel;
        private double m_BackupInputLevel;
        private AutomaticGainControlType m_BackupAutomaticGainMode;
        private EchoCancellationType m_BackupEchoCancellation;
        private float m_BackupAutomaticGainGain;

        private void BackupSettings()
        {
            // GetCurrentOutputDevice may return null, in which case Name throws. The exception is
            // swallowed and the previous backup name is kept.
            try { m_BackupOutputDeviceName = ZContext.AudioControls.GetCurrentOutputDevice().Name; }
            catch { }

            try { m_BackupInputDeviceName = ZContext.AudioControls.GetCurrentInputDevice().Name; }
            catch { }
                       
            m_BackupOutputLevel = ZContext.AudioControls.OutputLevel;
            m_BackupInputLevel = ZContext.AudioControls.MicLevel;
            m_BackupAutomaticGainMode = ZContext.AudioControls.GetAutomaticGainControlMode();
            m_BackupAutomaticGainGain = ZContext.AudioControls.GetAutomaticGainControlGain();
            m_BackupEchoCancellation = ZContext.AudioControls.EchoCancellation;
        }

        private void RevertSettings()
        {
            // GetDeviceByName is given the backed-up name, which may be null if no backup
            // succeeded. Failures leave the current device unchanged. Levels, gain and echo
            // settings below are restored without a guard.
            try { ZContext.AudioControls.SetCurrentOutputDevice(ZContext.AudioControls.GetDeviceByName(m_BackupOutputDeviceName)); }
            catch { }

            try { ZContext.AudioControls.SetCurrentInputDevice(ZContext.AudioControls.GetDeviceByName(m_BackupInputDeviceName)); }
            catch { }

            ZContext.AudioControls.OutputLevel = m_BackupOutputLevel;
            ZContext.AudioControls.MicLevel = m_BackupInputLevel;
            ZContext.AudioControls.SetAutomaticGainControlMode(m_BackupAutomaticGainMode, m_BackupAutomaticGainGain);
            ZContext.AudioControls.EchoCancellation = m_BackupEchoCancellation;
        }

        /// <summary>
        /// Applies settings saved by SaveSettingsInStorage. Every registry lookup defaults to the
        /// value currently in the SDK, so a missing value leaves that setting as it is, and a
        /// missing key applies nothing. Any exception that is not caught inside ends the whole load
        /// after a trace.
        /// </summary>
        private void LoadSettingsFromStorage()
        {
            try
            {
                string keyPath = @"Software\Belnolia\BelnoliaClient\Softphone";
                RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, false);
                if (key != null)
                {
                    // Polls up to 10 times with 200 ms sleeps, at most 2 seconds, until a current
                    // input device exists. It then proceeds whether or not one appeared.
                    for (int i = 0; i < 10 && ZContext.AudioControls.GetCurrentInputDevice() == null; i++)
                    {
                        Trace.WriteLine("Giving some time for audiocontrols to be ready", "TaltaNo");
                        Thread.Sleep(200);
                    }

                    AudioDevice inputDevice = null;
                    try
                    {
                        // If there is no current input device, Name throws. The device stays null
                        // and the input selection is left alone.
                        inputDevice = ZContext.AudioControls.GetDeviceByName(key.GetValue("InputDevice", ZContext.AudioControls.GetCurrentInputDevice().Name) as string);
                    } 
                    catch {}
                    if (inputDevice != null) ZContext.AudioControls.SetCurrentInputDevice(inputDevice);

                    AudioDevice outputDevice = null;
                    try
                    {
                        outputDevice = ZContext.AudioControls.GetDeviceByName(key.GetValue("OutputDevice", ZContext.AudioControls.GetCurrentOutputDevice().Name) as string);
                    }
                    catch { }
                    if (outputDevice != null) ZContext.AudioControls.SetCurrentOutputDevice(outputDevice);


                    ZContext.AudioControls.OutputLevel = Convert.ToDouble(key.GetValue("OutputLevel", Convert.ToString(ZContext.AudioControls.OutputLevel, System.Globalization.CultureInfo.InvariantCulture)) as string, System.Globalization.CultureInfo.InvariantCulture);
                    ZContext.AudioControls.MicLevel = Convert.ToDouble(key.GetValue("MicLevel", Convert.ToString(ZContext.AudioControls.MicLevel, System.Globalization.CultureInfo.InvariantCulture)) as string, System.Globalization.CultureInfo.InvariantCulture);
                    // The gain control type is stored as a DWORD, so the boxed int is cast
                    // straight back to the enum. The extra gain is a string, parsed like the
                    // levels and narrowed to float.
                    ZContext.AudioControls.SetAutomaticGainControlMode((AutomaticGainControlType)key.GetValue("AutomaticGainControlType", (int)ZContext.AudioControls.GetAutomaticGainControlMode()), (float)Convert.ToDouble(key.GetValue("AdditionalFixedGain", Convert.ToString(ZContext.AudioControls.GetAutomaticGainControlGain(), System.Globalization.CultureInfo.InvariantCulture)) as string, System.Globalization.CultureInfo.InvariantCulture));
                    ZContext.AudioControls.EchoCancellation = (EchoCancellationType)key.GetValue("EchoCancellation", (int)ZContext.AudioControls.EchoCancellation);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "ZdkControl");
            }
        }

        /// <summary>
        /// Writes under the current user's key, creating it if needed, in the formats
        /// LoadSettingsFromStorage expects: device names and numbers as invariant strings, enum
        /// modes as DWORD integers.
        /// </summary>
        private void SaveSettingsInStorage()
        {
            try
            {
                string keyPath = @"Software\Belnolia\BelnoliaClient\Softphone";

                RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath);
                if (key != null)
                {
                    // If either current device is null, Name throws and the catch below ends the
                    // save. Values after that point are not written; values already written
                    // remain.
                    key.SetValue("OutputDevice", Convert.ToString(ZContext.AudioControls.GetCurrentOutputDevice().Name), RegistryValueKind.String);
                    key.SetValue("InputDevice", Convert.ToString(ZContext.AudioControls.GetCurrentInputDevice().Name), RegistryValueKind.String);
                    key.SetValue("OutputLevel", Convert.ToString(ZContext.AudioControls.OutputLevel, System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
                    key.SetValue("MicLevel", Convert.ToString(ZContext.AudioControls.MicLevel, System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
                    key.SetValue("AutomaticGainControlType", (int)ZContext.AudioControls.GetAutomaticGainControlMode(), RegistryValueKind.DWord);
                    key.SetValue("AdditionalFixedGain", Convert.ToString(ZContext.AudioControls.GetAutomaticGainControlGain(), System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
                    key.SetValue("EchoCancellation", (int)ZContext.AudioControls.EchoCancellation, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "ZdkControl");
            }
        }

        /// <summary>
        /// Acts only on the first active call. Returns true only for a Success result; no account,
        /// no call or an exception all give false.
        /// </summary>
        public bool Answer()
        {
            Trace.WriteLine("Answer call", "ZdkControl");
            try
            {
                var result = ZAccount.GetActiveCalls().First().AcceptCall();
                return result.Code == ResultCode.Success;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Same pattern as Answer: the first active call is hung up, and any failure, including
        /// having no call, returns false.
        /// </summary>
        public bool Hangup()
        {
            Trace.WriteLine("Hangup call", "ZdkControl");
            try
            {
                var result = ZAccount.GetActiveCalls().First().HangUp();
                return result.Code == ResultCode.Success;
            }
            catch
            {
            }
            return false;

        }
    }
}
