namespace NordeRia.Library.Undo
{
    public class Undo
    {
        /// <summary>
        /// Values passed as the first argument of Workflow.TrackUndoableChange.
        /// </summary>
        public static class UndoOperationConstants
        {
            /// <summary>
            /// An edit of a step, taken without cache: the same as the method's default.
            /// </summary>
            public const int Change = 0;
        }
    }
}
