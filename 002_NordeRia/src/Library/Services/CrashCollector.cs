using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using NordeRia.Library.Hub;

namespace NordeRia.Library.Services
{
    /// <summary>
    /// A crash report and the files that travel with it in the bundle ZIP.
    /// </summary>
    public sealed class CrashBundle
    {
        public CrashReportSchema Report { get; set; }
        public List<string> Files { get; } = new List<string>();
    }

    /// <summary>
    /// Gathers what is known at the moment of a crash into a bundle, and writes it as the ZIP that
    /// CrashBugService reads: crash.json at the root, with the session log beside it.
    /// </summary>
    public sealed class CrashCollector
    {
        public CrashBundle Collect(Exception ex, Workflow workflow, Configuration cfg)
        {
            var user = HubConnection.User;
            var recoveryFiles = PanicSaveUtility.GetRecoveryFiles();
            var report = new CrashReportSchema
            {
                ExceptionType = ex.GetType().FullName,
                ExceptionMessage = ex.Message,
                ExceptionStackTrace = ex.StackTrace,
                InnerException = ex.InnerException?.ToString(),
                AppVersion = App.Version,
                Timestamp = DateTime.UtcNow,
                SystemInfo = new Dictionary<string, object>
                {
                    ["OS"] = RuntimeInformation.OSDescription,
                    ["Runtime"] = RuntimeInformation.FrameworkDescription,
                    ["Architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
                    ["Machine"] = Environment.MachineName
                },
                UserSignInState = user != null,
                UserId = user?.Id,
                UserName = user?.Name ?? Environment.UserName,
                HasRecoveryFiles = recoveryFiles.Length > 0,
                RecoveryFiles = recoveryFiles.ToList(),
                // The same switches the settings dialog shows, under their setting names.
                FeatureFlags = new Dictionary<string, object>
                {
                    ["Cut"] = cfg.chkCut.IsChecked == true,
                    ["Copy"] = cfg.chkCopy.IsChecked == true,
                    ["Paste"] = cfg.chkPaste.IsChecked == true,
                    ["ComplexitySave"] = cfg.rbWhenSave.IsChecked == true,
                    ["ComplexityClose"] = cfg.rbWhenClose.IsChecked == true,
                    ["ComplexitySynch"] = cfg.rbWhenSync.IsChecked == true,
                    ["Always"] = cfg.rbAlways.IsChecked == true
                },
                EditorActivitySummary = MetricsTracker.MetricsDisplay.ToDictionary(
                    m => m.Value, m => int.TryParse(AppSettings.GetSetting(m.Key.ToString()), out var n) ? n : 0)
            };

            if (workflow != null)
            {
                report.DocumentName = workflow.Name;
                report.DocumentPath = workflow.FilePath;
                report.DocumentVersion = workflow.Version;
                report.WorkflowId = workflow.HubId > 0 ? workflow.HubId : (int?)null;
                // Size and hash identify the saved file without sending its content.
                if (File.Exists(workflow.FilePath))
                {
                    report.DocumentSize = new FileInfo(workflow.FilePath).Length;
                    using var sha = SHA256.Create();
                    report.NonContentFileHash = Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(workflow.FilePath)));
                }
            }

            var bundle = new CrashBundle { Report = report };
            // Today's log, in the folder AppLogger writes to.
            var sessionLog = Path.Combine(AppSettings.GetSetting("txtLogDirectory") ?? "C:\\CaptureLogs", $"log-{DateTime.Now:yyyyMMdd}.json");
            report.SessionLogMissing = !File.Exists(sessionLog);
            if (!report.SessionLogMissing)
                bundle.Files.Add(sessionLog);
            return bundle;
        }

        /// <summary>
        /// Creates the ZIP (and its folder); an existing file of the same name makes it throw.
        /// </summary>
        public void WriteBundle(CrashBundle bundle, string zipPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            using (var writer = new StreamWriter(zip.CreateEntry("crash.json").Open()))
            {
                writer.Write(JsonSerializer.Serialize(bundle.Report, new JsonSerializerOptions { WriteIndented = true }));
            }
            foreach (var file in bundle.Files)
            {
                // The log is still open for writing by the logger, so it is read with sharing.
                using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var target = zip.CreateEntry(Path.GetFileName(file)).Open();
                source.CopyTo(target);
            }
        }
    }
}
