using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belnolia.Api
{
    /// <summary>
    /// A workflow engine: a folder holding a manifest (manifest.xml) and the workflows it names.
    /// The engines are the folders under the API application's "workflowsPath" setting; they are
    /// found by name or id, and run their handlers with BelnoliaWorkflowExecutionInstance.
    /// </summary>
    public class BelnoliaWorkflowEngine
    {
        public const string ManifestFileName = "manifest.xml";

        private static ConcurrentDictionary<Guid, BelnoliaWorkflowEngine> m_Engines = new ConcurrentDictionary<Guid, BelnoliaWorkflowEngine>();

        private WorkflowManifest m_Manifest;

        private BelnoliaWorkflowEngine(WorkflowManifest manifest)
        {
            m_Manifest = manifest;
        }

        public Guid Id { get { return m_Manifest.Id; } }

        public string Name { get { return m_Manifest.Name; } }

        public IEnumerable<string> Handlers { get { return m_Manifest.Handlers.Select(h => h.EventCode.ToString()); } }

        public static BelnoliaWorkflowEngine GetEngine(ApiApplication application, string engine)
        {
            string path = application == null ? null : application.Settings["workflowsPath"];
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return null;
            // Every engine found is registered, so that GetEngineById finds it later.
            BelnoliaWorkflowEngine found = null;
            foreach (string manifestFile in Directory.GetDirectories(path).Select(d => Path.Combine(d, ManifestFileName)).Where(File.Exists))
            {
                WorkflowManifest manifest = new WorkflowManifest(manifestFile);
                BelnoliaWorkflowEngine newEngine = m_Engines[manifest.Id] = new BelnoliaWorkflowEngine(manifest);
                if (string.Equals(manifest.Name, engine, StringComparison.OrdinalIgnoreCase) || manifest.Id.ToString().Equals(engine, StringComparison.OrdinalIgnoreCase))
                    found = newEngine;
            }
            return found;
        }

        public static BelnoliaWorkflowEngine GetEngineById(Guid workflowId)
        {
            BelnoliaWorkflowEngine engine;
            return m_Engines.TryGetValue(workflowId, out engine) ? engine : null;
        }

        /// <summary>
        /// Runs the handler of an event (e.g. Dialer.OutboundBeforeDial) with the given values.
        /// </summary>
        public IDictionary<string, object> Invoke(string workflow, params object[] parameters)
        {
            return new BelnoliaWorkflowExecutionInstance().Execute(m_Manifest, workflow, parameters ?? new object[0]);
        }
    }
}
