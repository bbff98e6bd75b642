// Stand-in for ZDK_NET, the .NET binding of a native softphone SDK (audio devices, SIP accounts,
// calls), which can't be had here. It holds only the members ZdkWrapper, its converters and its
// configuration dialog use. There is no engine and no device behind it: the SDK's activation
// always fails (reported to the context's status listener), and nothing runs without activation.
using System.Collections.Generic;
using System.Linq;

namespace ZDK_NET
{
    public enum ResultCode { Success, Failure }
    public enum ActivationStatus { Success, Failed }
    public enum ProtocolType { SIP }
    public enum TransportType { UDP }
    public enum RTCPFeedbackType { Off }
    public enum AudioVideoCodecs { PCMA, G729 }
    public enum AccountStatus { Unknown, Registering, Registered, RegistrationFailed, Unregistering, Unregistered }
    public enum NetworkType { Unknown }
    public enum CallLineStatus { IncomingCall, Ringing, Connecting, Connected, Hold, Disconnecting, Closed }
    public enum NetworkQualityLevel { QL_Unknown, QL_Excellent, QL_Good, QL_Fair, QL_Poor, QL_Bad }
    public enum AudioDeviceType { Output, Input, OutputAndInput, InputLoopback }
    public enum AutomaticGainControlType { Off, SoftwareAnalog, SoftwareDigitalV1, SoftwareDigitalV2, SoftwareHybrid, Hardware }
    public enum EchoCancellationType { Off, Software, Hardware }

    public class Result
    {
        public Result(ResultCode code, string text) { Code = code; Text = text; }
        public ResultCode Code { get; private set; }
        public string Text { get; private set; }
    }

    public class ActivationResult
    {
        public ActivationStatus Status { get; internal set; }
        public string Reason { get; internal set; }
    }

    public class SecureCertData { }
    public class ExtendedError { public string Message { get; internal set; } }
    public class HeaderField { public string Name { get; internal set; } public List<string> Values { get; internal set; } }
    public class CallStatus { public CallLineStatus LineStatus { get; internal set; } }
    public class NetworkStatistics
    {
        public int CurrentInputBitrate { get; internal set; }
        public int CurrentOutputBitrate { get; internal set; }
        public int CurrentInputLossPermil { get; internal set; }
    }

    public delegate void OnContextActivationCompleted(Context context, ActivationResult activationResult);
    public delegate void OnContextSecureCertStatus(Context context, SecureCertData secureCert);
    public delegate void OnEnergyLevelChange(double inLevel, double outLevel);
    public delegate void OnAccountStatusChanged(Account account, AccountStatus status, int statusCode);
    public delegate void OnAccountExtendedError(Account account, ExtendedError error);
    public delegate void OnAccountRetryingRegistration(Account account, int isRetrying, int inSeconds);
    public delegate void OnAccountIncomingCall(Account account, Call call);
    public delegate void OnStunNetworkDiscovered(Account account, NetworkType networkType);
    public delegate void OnCallSipHeaderFields(Call call, List<HeaderField> headerFields);
    public delegate void OnCallExtendedError(Call call, ExtendedError error);
    public delegate void OnCallNetworkQualityLevel(Call call, int callChannel, NetworkQualityLevel qLevel);
    public delegate void OnCallNetworkStatistics(Call call, NetworkStatistics networkStatistics);
    public delegate void OnCallStatusChanged(Call call, CallStatus status);

    public class ContextEventsHandler
    {
        public event OnContextActivationCompleted OnContextActivationCompleted;
        public event OnContextSecureCertStatus OnContextSecureCertStatus;

        internal void ActivationCompleted(Context context, ActivationResult result)
        {
            if (OnContextActivationCompleted != null) OnContextActivationCompleted(context, result);
        }
    }

    public class AudioEventsHandler { public event OnEnergyLevelChange OnEnergyLevelChange; }

    public class AccountEventsHandler
    {
        public event OnAccountStatusChanged OnAccountStatusChanged;
        public event OnAccountExtendedError OnAccountExtendedError;
        public event OnAccountRetryingRegistration OnAccountRetryingRegistration;
        public event OnAccountIncomingCall OnAccountIncomingCall;
        public event OnStunNetworkDiscovered OnStunNetworkDiscovered;
    }

    public class CallEventsHandler
    {
        public event OnCallSipHeaderFields OnCallSipHeaderFields;
        public event OnCallExtendedError OnCallExtendedError;
        public event OnCallNetworkQualityLevel OnCallNetworkQualityLevel;
        public event OnCallNetworkStatistics OnCallNetworkStatistics;
        public event OnCallStatusChanged OnCallStatusChanged;
    }

    public class Context
    {
        private ContextEventsHandler m_Listener;

        public Context()
        {
            Activation = new Activation(this);
            Configuration = new ContextConfiguration();
            AudioControls = new AudioEndpointControl();
            AccountProvider = new AccountProvider();
        }

        public Activation Activation { get; private set; }
        public ContextConfiguration Configuration { get; private set; }
        public AudioEndpointControl AudioControls { get; private set; }
        public AccountProvider AccountProvider { get; private set; }
        public bool ContextRunning { get { return false; } }

        public void SetStatusListener(ContextEventsHandler listener) { m_Listener = listener; }

        // Without activation the SDK does not start.
        public Result StartContext() { return new Result(ResultCode.Failure, "SDK not activated"); }
        public Result StopContext() { return new Result(ResultCode.Failure, "Context not running"); }

        internal void ActivationCompleted(ActivationResult result)
        {
            if (m_Listener != null) m_Listener.ActivationCompleted(this, result);
        }
    }

    public class Activation
    {
        private readonly Context m_Context;
        internal Activation(Context context) { m_Context = context; }

        public bool Activated { get { return false; } }

        /// <summary>
        /// The activation server can't be reached from the stand-in: the failure is reported to
        /// the context's status listener, as the SDK reports a refused activation.
        /// </summary>
        public Result StartSDK(string cacheFile, string user, string password)
        {
            var result = new ActivationResult { Status = ActivationStatus.Failed, Reason = "activation server unreachable (ZDK_NET stand-in)" };
            m_Context.ActivationCompleted(result);
            return new Result(ResultCode.Failure, "Activation failed: " + result.Reason);
        }
    }

    public class ContextConfiguration
    {
        public int SIPUdpPort { get; set; }
        public int RTPPort { get; set; }
        public string UserAgent { get; set; }
    }

    public class AudioDevice
    {
        public string Name { get; internal set; }
        public AudioDeviceType Type { get; internal set; }
    }

    /// <summary>The audio settings of the SDK; no audio device is found here.</summary>
    public class AudioEndpointControl
    {
        private AudioDevice m_Output;
        private AudioDevice m_Input;
        private AutomaticGainControlType m_AgcMode = AutomaticGainControlType.Off;
        private float m_AgcGain;

        internal AudioEndpointControl() { AudioDevices = new List<AudioDevice>(); }

        public List<AudioDevice> AudioDevices { get; private set; }
        public double OutputLevel { get; set; }
        public double MicLevel { get; set; }
        public EchoCancellationType EchoCancellation { get; set; }

        public void AddStatusListener(AudioEventsHandler handler) { }
        public AudioDevice GetCurrentOutputDevice() { return m_Output; }
        public AudioDevice GetCurrentInputDevice() { return m_Input; }
        public void SetCurrentOutputDevice(AudioDevice device) { m_Output = device; }
        public void SetCurrentInputDevice(AudioDevice device) { m_Input = device; }
        public AudioDevice GetDeviceByName(string name) { return AudioDevices.FirstOrDefault(d => d.Name == name); }
        public AutomaticGainControlType GetAutomaticGainControlMode() { return m_AgcMode; }
        public float GetAutomaticGainControlGain() { return m_AgcGain; }
        public void SetAutomaticGainControlMode(AutomaticGainControlType mode, float gain) { m_AgcMode = mode; m_AgcGain = gain; }
    }

    public class AccountProvider
    {
        public Account CreateUserAccount() { return new Account(); }
        public AccountConfig CreateAccountConfiguration() { return new AccountConfig(); }
        public SIPConfig CreateSIPConfiguration() { return new SIPConfig(); }
    }

    public class AccountConfig
    {
        public string UserName { get; set; }
        public ProtocolType Type { get; set; }
        public SIPConfig SIP { get; set; }
    }

    public class SIPConfig
    {
        public RTCPFeedbackType RTCPFeedback { get; set; }
        public bool EnablePreconditions { get; set; }
        public TransportType Transport { get; set; }
        public string Domain { get; set; }
        public bool EnableVideoFMTP { get; set; }
        public bool EnablePrivacy { get; set; }
        public bool HeaderDump { get; set; }
    }

    public class Account
    {
        internal Account() { }

        public string AccountName { get; set; }
        public List<AudioVideoCodecs> MediaCodecs { get; set; }
        public AccountConfig Configuration { get; set; }
        public AccountStatus RegistrationStatus { get { return AccountStatus.Unknown; } }

        public void SetStatusEventListener(AccountEventsHandler handler) { }
        public Result CreateUser() { return new Result(ResultCode.Failure, "SDK not activated"); }
        public Result RegisterAccount() { return new Result(ResultCode.Failure, "SDK not activated"); }
        public Result UnRegister() { return new Result(ResultCode.Failure, "SDK not activated"); }
        public List<Call> GetActiveCalls() { return new List<Call>(); }
        public void Dispose() { }
    }

    public class Call
    {
        internal Call() { }

        public string CalleeNumber { get; internal set; }
        public CallStatus Status { get; internal set; }
        public bool Muted { get; set; }

        public void SetCallStatusListener(CallEventsHandler handler) { }
        public void Ringing() { }
        public Result AcceptCall() { return new Result(ResultCode.Failure, "No call"); }
        public Result HangUp() { return new Result(ResultCode.Failure, "No call"); }
    }
}
