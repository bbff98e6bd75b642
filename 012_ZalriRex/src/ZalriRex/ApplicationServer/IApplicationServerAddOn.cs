using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A module the server creates from the applicationServer section: OnLoad registers its type
    /// factories, OnStart runs once the channels are read, OnStop on service stop.
    /// </summary>
    public interface IApplicationServerAddOn
    {
        void OnLoad(IApplicationServer mainApplication, string[] args, string settings);

        void OnStart(IApplicationServer mainApplication);

        void OnStop(IApplicationServer mainApplication);
    }

    /// <summary>
    /// An add-on that also takes the extra key/value settings of its addon element.
    /// </summary>
    public interface IApplicationServerAddOn2 : IApplicationServerAddOn
    {
        void OnLoad(IApplicationServer mainApplication, string[] args, string settings, IDictionary<string, string> extraSettings);
    }

    /// <summary>
    /// An add-on that takes settings as an object (an XmlDocument when added at run time).
    /// </summary>
    public interface IApplicationServerAddOn3 : IApplicationServerAddOn
    {
        void OnLoad(IApplicationServer mainApplication, string[] args, string settings, object extraSettings);
    }
}
