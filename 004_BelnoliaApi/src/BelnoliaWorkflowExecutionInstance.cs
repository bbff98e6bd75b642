/*
 * Finds the handler that a manifest maps to a workflow name, builds its activity from a XAML file
 * or from a type name, and runs it synchronously. Each InArgument or InOutArgument property of the
 * activity is filled with the first passed parameter whose type fits. The class derives from
 * MarshalByRefObject, so it can be called through a proxy from another application domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Activities;
using System.Activities.XamlIntegration;
using System.IO;

namespace Belnolia.Api
{
    public class BelnoliaWorkflowExecutionInstance : MarshalByRefObject
    {
        public IDictionary<string, object> Execute(WorkflowManifest manifest, string workflow, params object[] parameters)
        {
            // Dots become underscores before a case-insensitive parse, so a name such as a.b is
            // matched as a_b, the same rule the manifest uses. A name that matches no event code
            // throws.
            var EventCode = (WorkflowEventCodes)Enum.Parse(typeof(WorkflowEventCodes), workflow.Replace('.', '_'), true);

            var handler = manifest.Handlers.FirstOrDefault(h => h.EventCode == EventCode);

            if (handler == null) return null;
            
            Activity a = null;
            IDictionary<string, object> workflowParameters = new Dictionary<string, object>(5);

            if (handler.ExecutionMode == WorkflowExecutionModes.XamlSource)
            {
                a = ActivityXamlServices.Load(Path.Combine(manifest.Path, handler.Target));
            }
            else if (handler.ExecutionMode == WorkflowExecutionModes.Compiled)
            {
                a = Activator.CreateInstance(Type.GetType(handler.Target)) as Activity;
            }

            // Default and Code handlers reach this point with no activity, as does a compiled type
            // that is not an Activity.
            if (a == null) return null;

            foreach (var p in a.GetType().GetProperties())
            {
                if (p.PropertyType.IsConstructedGenericType &&
                    (p.PropertyType.GetGenericTypeDefinition().FullName == "System.Activities.InOutArgument`1" ||
                     p.PropertyType.GetGenericTypeDefinition().FullName == "System.Activities.InArgument`1"))
                {
                    var ArgTypes = p.PropertyType.GetGenericArguments();
                    foreach (var ArgType in ArgTypes)
                    {
                        // Only the first fitting parameter is used, so two properties of the same
                        // argument type get the same value.
                        var Parameter = parameters.FirstOrDefault(value => ArgType.IsInstanceOfType(value));
                        if (Parameter != null) workflowParameters.Add(p.Name, Parameter);
                    }
                }
            }
            // The result maps output argument names to their values.
            return WorkflowInvoker.Invoke(a, workflowParameters);
        }
    }
}
