/*
 * Defines what an agent extension function must provide: a name, typed parameter descriptions, and
 * an Invoke call that receives the HTTP session, the calling agent's identity and the argument
 * values. The derived interfaces add an Invoke that also takes the HTTP request, and a way to fill
 * supervision action lists.
 */
using System;
using System.Collections.Generic;
using ZalriRex.ApplicationServer;

namespace Belnolia.Applications.AgentExtensions
{
    public enum SimpleDataType
    {
        String,
        Int,
        Float,
        DateTime,
        /// <summary>
        /// Text and DataString share String's numeric value, and Number shares Int's, so each alias
        /// is indistinguishable from its target once compared or cast.
        /// </summary>
        Text = String,
        DataString = String,
        Number = Int
    }

    public class ExtensionParameter
    {
        /// <summary>
        /// The private parameterless constructor leaves both properties at their defaults, so
        /// outside code must supply a data type and a name.
        /// </summary>
        private ExtensionParameter()
        {
        }

        public ExtensionParameter(SimpleDataType dataType, string name)
        {
            this.DataType = dataType;
            this.Name = name;
        }

        public SimpleDataType DataType { get; private set; }
        public string Name { get; private set; }
    }

    public interface IExtensionFunction
    {
        string Name { get; }
        ExtensionParameter[] Parameters { get; }
        object Invoke(IHttpSession session, IAgentInfo agentInfo, object[] parameters);
    }

    public interface IExtensionFunction2 : IExtensionFunction
    {
        bool IsRequestProcessor { get; }
        object Invoke(IHttpSession session, IHttpRequest request, IAgentInfo agentInfo, object[] parameters);
    }

    public interface IExtensionFunction3 : IExtensionFunction2
    {
        bool PopulateSupActions(string requestor, string objectId, ZalriRex.SupervisionCategory objectType, List<string> actions);
    }

    public interface IAgentInfo
    {
        string SessionID { get; }
        string AgentID { get; }
        string Account { get; }

        object AdminAgent { get; }
    }
}
