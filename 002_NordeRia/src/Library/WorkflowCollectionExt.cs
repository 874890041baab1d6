/*
 * Copies a list of workflow steps by calling each step's Duplicate, with sub-steps included unless
 * told otherwise, and returns the copies in a new list in the same order.
 */
using System.Collections.Generic;
using System.Windows.Automation;

namespace NordeRia.Library
{
    public static class WorkflowCollectionExt
    {
        public static List<WorkflowStep> Duplicate(this List<WorkflowStep> WorkflowSteps, bool IncludeSubSteps = true)
        {
            List<WorkflowStep> DupWorkflowSteps = new List<WorkflowStep>();
            foreach (WorkflowStep WorkflowStep in WorkflowSteps)
            {
                DupWorkflowSteps.Add(WorkflowStep.Duplicate(IncludeSubSteps, null));
            }
            return DupWorkflowSteps;
        }
    }
}
