/*
 * Data record of one change to a workflow step in a session: change type, step key, ordered key,
 * original step and result, all settable.
 */
using System;
using System.Collections.Immutable;
using NordeRia;
using NordeRia.Library.Hub;



namespace NordeRia.Library.Legacy
{
    public class WorkflowStepChange
    {
        public Guid SessionGuid { get; set; }
        public StepChangeType ChangeType { get; set; }
        public string StepKey { get; set; }
        public string StepKeyOrdered { get; set; }
        public string OriginalStep { get; set; }
        public string Result { get; set; }
    }
}
