/*
 * Reads a manifest XML file. Its root workflow element needs an id GUID and may have a name, and
 * each handler child maps an event name to an execution mode and a target. Both classes are
 * serializable, so a manifest is copied by value when it is passed to the remoted executor.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Belnolia.Api
{
    /// <summary>
    /// The executor acts only on Compiled and XamlSource, and Default or Code handlers make it
    /// return null.
    /// </summary>
    public enum WorkflowExecutionModes
    {
        Default,
        Compiled,
        XamlSource,
        Code
    }

    [Serializable]
    public class WorkflowHandler
    {
        public WorkflowEventCodes EventCode { get; private set; }
        public WorkflowExecutionModes ExecutionMode { get; private set; }
        /// <summary>
        /// For XamlSource this is a file path relative to the manifest folder; for Compiled it is a
        /// type name that Type.GetType must be able to resolve.
        /// </summary>
        public string Target { get; private set; }

        public WorkflowHandler(WorkflowEventCodes eventCode, WorkflowExecutionModes executionMode, string target)
        {
            EventCode = eventCode;
            ExecutionMode = executionMode;
            Target = target;
        }
    }

    [Serializable]
    public class WorkflowManifest
    {
        public Guid Id { get; private set; }
        public string Path { get; protected set; }
        public string Name { get; protected set; }
        public IEnumerable<WorkflowHandler> Handlers { get; private set; }

        public WorkflowManifest(string fileName)
        {
            // The folder that holds the manifest, later used to find XAML targets.
            Path = System.IO.Path.GetDirectoryName(fileName);

            var doc = new XmlDocument();
            doc.Load(fileName);

            var rootNode = doc.SelectSingleNode("/workflow");

            if (rootNode == null) throw new InvalidOperationException();

            if (rootNode.Attributes["id"] == null) throw new InvalidCastException("Missing manifest id");
            // An id that is not a valid GUID throws a FormatException.
            Id = Guid.Parse(rootNode.Attributes["id"].Value);

            if (rootNode.Attributes["name"] != null) Name = rootNode.Attributes["name"].Value;
            else Name = Path.Substring(Path.LastIndexOfAny(new[] {System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }) + 1);
                            
            var h = new List<WorkflowHandler>(10);
            foreach(XmlNode handlerNode in rootNode.SelectNodes("./handler"))
            {
                // A handler missing its for, type or source attribute throws a
                // NullReferenceException, and an unknown event or mode name throws an
                // ArgumentException. Dots are replaced the same way as in Execute, so the event
                // codes match.
                h.Add(new WorkflowHandler((WorkflowEventCodes)Enum.Parse(typeof(WorkflowEventCodes), handlerNode.Attributes["for"].Value.Replace('.', '_'), true),
                    (WorkflowExecutionModes)Enum.Parse(typeof(WorkflowExecutionModes), handlerNode.Attributes["type"].Value, true),
                    handlerNode.Attributes["source"].Value));
            }

            Handlers = h;
        }
    }
}
