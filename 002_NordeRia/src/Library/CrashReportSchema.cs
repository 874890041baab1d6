/*
 * Holds one crash report as settable properties covering the exception, document, recovery,
 * application, user-action and session context. It has no behavior beyond construction, so callers
 * fill every property themselves.
 */
using System;
using System.Collections.Generic;

namespace NordeRia.Library
{
    /// <summary>
    /// Structured schema for crash reports.
    /// </summary>
    public class CrashReportSchema
    {
        // === Exception Details ===

        public string ExceptionMessage { get; set; }
        public string ExceptionStackTrace { get; set; }
        public string ExceptionType { get; set; }
        public string InnerException { get; set; }
        public string CrashSignature { get; set; }

        // === Document Context ===

        public string DocumentPath { get; set; }
        public string DocumentName { get; set; }
        public string DocumentVersion { get; set; }
        public long DocumentSize { get; set; }
        public string NonContentFileHash { get; set; }

        // === Recovery/Workflow Context ===

        public bool HasRecoveryFiles { get; set; }
        /// <summary>
        /// The constructor leaves this null, so callers must assign a list before adding entries,
        /// whatever HasRecoveryFiles says.
        /// </summary>
        public List<string> RecoveryFiles { get; set; }
        public bool RecoveryFilesMissing { get; set; }
        /// <summary>
        /// Null means no workflow was recorded, which keeps it distinct from an id of zero.
        /// </summary>
        public int? WorkflowId { get; set; }

        // === Application Context ===

        public string AppVersion { get; set; }
        /// <summary>
        /// Not set by the constructor, so an unassigned report keeps DateTime's default value.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public object SystemInfo { get; set; }
        public bool UserSignInState { get; set; }
        public int? UserId { get; set; }
        public string UserName { get; set; }

        // === Feature Flags (Optional) ===

        public Dictionary<string, object> FeatureFlags { get; set; }

        // === Recent User Actions ===

        public string UserActionsSummary { get; set; }

        // === Session Log ===

        public Dictionary<string, int> EditorActivitySummary { get; set; }
        public Dictionary<string, object> WindowContext { get; set; }
        public bool SessionLogMissing { get; set; }

        /// <summary>
        /// Sets the three flags to false, which is already their default; strings, collections and
        /// nullable ids stay null.
        /// </summary>
        public CrashReportSchema()
        {
            HasRecoveryFiles = false;
            RecoveryFilesMissing = false;
            UserSignInState = false;
        }
    }
}
