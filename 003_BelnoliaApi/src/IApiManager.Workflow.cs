/*
 * Invokes a workflow, by Guid or string id, for an event code with any arguments, and returns the
 * results by name.
 */
using System;
using System.Collections.Generic;
namespace Belnolia.Api
{
    public interface IWorkflowController
    {
        IDictionary<string, object> Invoke(Guid workflowId, WorkflowEventCodes handler, params object[] parameters);
        IDictionary<string, object> Invoke(string workflowId, WorkflowEventCodes handler, params object[] parameters);
    }

    public enum WorkflowEventCodes
    {
        Admin_ImportRecord = 0,
        Dialer_OutboundBeforeDial = 1,
        Agent_Qualification = 2,
        /// <summary>
        /// Has the same value 2 as Agent_Qualification, so the two names are equal.
        /// </summary>
        QualificationEvaluated = Agent_Qualification,
        Dialer_WorkflowActivity = 3
    }
}
