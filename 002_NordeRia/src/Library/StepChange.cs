/*
 * Plain mutable record holding a session identifier, a change type, two step keys, the original
 * step text and a result string, with no behavior.
 */
using System;

namespace NordeRia.Library
{
   public class StepChange
    {
        public Guid SessionGuid { get; set; }
        public StepChangeType ChangeType { get; set; }
        public string StepKey { get; set; }
        public string StepKeyOrdered { get; set; }
        public string OriginalStep { get; set; }
        public string Result { get; set; }
     
    }
}
