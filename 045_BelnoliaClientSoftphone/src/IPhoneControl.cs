using System;
using System.ComponentModel;

namespace Belnolia.Client.Softphone
{
    public enum State
    {
        NotConnected,
        Idle,
        Ringing,
        OutboundOffered,
        InCall,
        Held
    }

    public enum RegisterState
    {
        NotRegistered,
        Registering,
        Registered,
        RegistrationFailure,
        Unregistering,
        Unregistered
    }

    public delegate void RegisterStateChangedDelegate(RegisterState registerState);
    public delegate void NetworkQualityFeedbackChangedDelegate(INetworkQualityFeedback networkQualityFeedback);
    public delegate void CallOfferedDelegate();

    /// <summary>
    /// What the agent's client drives on the softphone it loads by type name (ZdkWrapper).
    /// </summary>
    public interface IPhoneControl : INotifyPropertyChanged, IDisposable
    {
        State State { get; }
        RegisterState RegisterState { get; }
        string HealthDetails { get; }
        INetworkQualityFeedback NewtworkQualityFeedback { get; }
        bool Muted { get; set; }

        event RegisterStateChangedDelegate RegisterStateChanged;
        event NetworkQualityFeedbackChangedDelegate NetworkQualityFeedbackChanged;
        event CallOfferedDelegate CallOffered;

        void Init();
        bool Answer();
        bool Hangup();
        void ShowConfigurationDialog();
    }
}
