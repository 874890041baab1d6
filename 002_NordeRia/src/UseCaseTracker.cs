using System;
using System.Collections.Generic;
using NordeRia.Library;

namespace NordeRia
{
    /// <summary>
    /// The program's usage trail. Each use case is written to the program's log, and the most
    /// recent ones are kept so that an error report can show what led up to it.
    /// </summary>
    public static class UseCaseTracker
    {
        private const int TrailLength = 50;
        private static readonly Queue<string> _Trail = new Queue<string>();
        private static readonly object _TrailLock = new object();

        /// <summary>
        /// Records a use case; the format and arguments are those of string.Format.
        /// </summary>
        public static void Track(string format, params object[] args)
        {
            string useCase = string.Format(format, args);
            lock (_TrailLock)
            {
                if (_Trail.Count == TrailLength)
                    _Trail.Dequeue();
                _Trail.Enqueue($"{DateTime.Now:HH:mm:ss} {useCase}");
            }
            AppLogger.Logger?.Information("Use case: {UseCase}", useCase);
        }

        /// <summary>
        /// Records that work on a workflow has begun.
        /// </summary>
        public static void Begin(Workflow workflow)
        {
            Track("Began workflow '{0}'", workflow.Name);
        }

        /// <summary>
        /// Writes the exception to the log together with the use cases that came before it.
        /// </summary>
        public static void Report(Exception exception)
        {
            string trail;
            lock (_TrailLock)
            {
                trail = string.Join(Environment.NewLine, _Trail);
            }
            AppLogger.Logger?.Error(exception, "Use cases before the error:{NewLine}{Trail}", Environment.NewLine, trail);
        }
    }
}
