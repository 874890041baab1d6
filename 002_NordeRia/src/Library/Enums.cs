namespace NordeRia.Library
{
    /// <summary>
    /// Kind of edit recorded in a StepChange. Written by name in the CHANGE lines of a saved file.
    /// </summary>
    public enum StepChangeType
    {
        StepAdded,
        StepChanged,
        StepRemoved
    }

    /// <summary>
    /// What a ReferenceStepListener is bound to. Loading holds binding back while a file is being
    /// opened; Binding is a new reference not yet resolved.
    /// </summary>
    public enum ReferenceStepTypes
    {
        NotSet,
        Loading,
        Binding,
        WorkflowStep,
        Function,
        Appendix,
        Attachment
    }

    /// <summary>
    /// Usage counters kept by MetricsTracker. The name of each value is its settings key.
    /// </summary>
    public enum MetricTypes
    {
        CaptureLaunched,
        DocumentSaved,
        BasicReached,
        SimpleReached,
        MediumReached,
        DifficultReached,
        CustomReached,
        AppendixCreated,
        FunctionCreated,
        AttachmentAdded
    }

    /// <summary>
    /// Editor text size. Each value is the font size in points, and is used as such.
    /// </summary>
    public enum FontDisplaySize
    {
        Small = 12,
        Medium = 14,
        Large = 18,
        XLarge = 28
    }

    /// <summary>
    /// Service release a workflow targets. The value is the index of the release in the editor's
    /// selection box.
    /// </summary>
    public enum ServiceReleases
    {
        Pre2021 = 0,
        Post2020 = 1
    }

    /// <summary>
    /// Clipboard operation of the editor.
    /// </summary>
    public enum CopyTypes
    {
        None,
        Copy,
        Cut
    }

    public delegate void WorkflowStepAdded(object sender, WorkflowStepAddedArgs e);
}
