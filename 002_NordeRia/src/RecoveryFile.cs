using System.Collections.Generic;

namespace NordeRia
{
    /// <summary>
    /// What PanicSaveUtility writes on a crash, as JSON: the workflow's name and its steps in
    /// order, each as its dotted key ("1.2.3") and plain text. App and FileRecovery rebuild the
    /// step tree from the keys.
    /// </summary>
    public class RecoveryFile
    {
        public string Name { get; set; }

        public List<RecoveryStep> Steps { get; set; } = new List<RecoveryStep>();
    }

    public class RecoveryStep
    {
        public string Key { get; set; }

        public string Text { get; set; }
    }
}
