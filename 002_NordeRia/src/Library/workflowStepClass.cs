/*
 * A plain holder that pairs a number with a parent workflow step and has no behavior.
 */
using System.Windows;

namespace NordeRia.Library
{
    public class workflowStepClass
    {
        public int Number { get; set; }
        public WorkflowStep ParentWorkflowStep { get; set; }
    }
}
