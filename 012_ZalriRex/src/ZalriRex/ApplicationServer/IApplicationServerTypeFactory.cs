using System;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Creates the objects a configuration names by type name (processors, requests, applications).
    /// </summary>
    public interface IApplicationServerTypeFactory
    {
        Type GetRealType();

        object CreateInstance(object[] activationData);
    }

    /// <summary>
    /// A factory told when it is registered and unregistered, whose type may be created up front.
    /// </summary>
    public interface IApplicationServerTypeFactory2 : IApplicationServerTypeFactory
    {
        void OnRegister();

        void OnUnregister();

        bool MustPreload { get; }
    }

    /// <summary>
    /// A factory whose one handler instance may be shared by the applications that name it.
    /// </summary>
    public interface IApplicationServerTypeFactory3 : IApplicationServerTypeFactory2
    {
        bool MustShareHandler { get; }
    }

    /// <summary>
    /// A factory whose applications require an authenticated user.
    /// </summary>
    public interface IApplicationServerTypeFactory4 : IApplicationServerTypeFactory3
    {
        AuthenticationMode? MustAuthenticate { get; }
    }
}
