/*
 * Turns a crash bundle ZIP into an Azure DevOps bug. It hashes the file to get a bundle id, reads
 * crash.json from the archive, and builds a signature from the exception type, the first
 * stack-frame method and the app version. It then reuses the bug already recorded for this bundle,
 * adds to an open bug with the same signature tag, or creates a new one. The manifest repository
 * records which bug each bundle went to and whether the ZIP was attached, so reprocessing the same
 * file repeats no upload. The ZIP is uploaded only when neither the manifest nor the item's
 * existing attachments show it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using NordeRia.Library.Persistence;

namespace NordeRia.Library.Services
{
    public sealed class CrashBugService
    {
        private readonly AzureDevOpsClient _ado;
        private readonly ManifestRepository _manifest;
        private readonly BugDescriptionBuilder _descBuilder = new BugDescriptionBuilder();

        public CrashBugService(AzureDevOpsClient ado, ManifestRepository manifestRepo)
        {
            _ado = ado;
            _manifest = manifestRepo;
        }

        // Call this when you have a new crash bundle ZIP
        public async Task ProcessZipAsync(string bundleZipPath)
        {
            // 1) Compute a stable bundle id (store it in manifest)
            var bundleId = ComputeSha256(bundleZipPath);

            // The manifest lookup happens before crash.json is read, but the report is still
            // parsed below, so a bundle that is already recorded must still contain a readable
            // crash.json.
            var existingWiId = _manifest.GetWorkItemId(bundleId);

            // 2) Read crash.json -> compute signature
            var report = ReadCrashJsonFromZip(bundleZipPath);
            var failingMethod = ExtractFailingMethod(report.ExceptionStackTrace);
            // A missing version becomes "unknown", so the signature and the App: tag always have a
            // value.
            var build = string.IsNullOrWhiteSpace(report.AppVersion) ? "unknown" : report.AppVersion!;
            var app = "Capture"; //throughout Talmevel, the WF desktop app is known as "Capture"
            var sigKey = CrashSignature.BuildKey(report.ExceptionType, failingMethod, build);
            var sigHash = CrashSignature.BuildHash(sigKey);
            var sigTag = CrashSignature.BuildTag(sigHash);

            // 3) If already processed, skip
            if (existingWiId.HasValue)
            {
                // Ensure attachment is present (idempotent)
                await EnsureAttachmentAsync(existingWiId.Value, bundleId, bundleZipPath);
                return;
            }

            var title = $"Crash: {report.ExceptionType}";
            var tags = new[] { "Crash", app, sigTag, "App:" + build };
            var desc = _descBuilder.Build(report, failingMethod, sigHash);

            // Azure DevOps dedupe
            int wiId;
            // Matching by signature tag lets crashes from different ZIP files with the same type,
            // method and build land on one bug. Bugs in states other than those the query lists
            // are not matched, so a recurrence then creates a new bug.
            var duplicateBugId = await _ado.FindOpenBugByTagAsync(sigTag);
            if (duplicateBugId.HasValue)
            {
                wiId = duplicateBugId.Value;
                await _ado.AppendTagsAsync(wiId, tags);
                await _ado.AddHistoryCommentAsync(wiId, $"New occurrence: `{Path.GetFileName(bundleZipPath)}` at `{report.Timestamp:O}`.");
                await EnsureAttachmentAsync(wiId, bundleId, bundleZipPath);
            }
            else
            {
                wiId = await _ado.CreateBugAsync(title, desc, tags);
                await EnsureAttachmentAsync(wiId, bundleId, bundleZipPath);
            }

            // 4) Persist manifest mapping
            _manifest.Record(bundleId, wiId);
        }

        // Ensure ZIP is uploaded and attached once per bundleId+workItemId
        private async Task EnsureAttachmentAsync(int wiId, string bundleId, string bundleZipPath)
        {
            // If already recorded as attached, skip
            if (_manifest.IsBundleAttached(bundleId, wiId))
                return;

            // Defensive check: ADO already has this file attached (same name)
            var relations = await _ado.GetAttachmentsAsync(wiId);
            var fileName = Path.GetFileName(bundleZipPath);
            // A file counts as attached if any attachment's name attribute equals the ZIP's file
            // name, ignoring case. Two bundles with the same name but different contents are
            // therefore treated as one.
            bool alreadyPresent = relations.Any(r =>
                r.Attributes != null &&
                r.Attributes.TryGetValue("name", out var nameObj) &&
                string.Equals(nameObj?.ToString(), fileName, StringComparison.OrdinalIgnoreCase));

            if (!alreadyPresent)
            {
                var att = await _ado.UploadAttachmentAsync(bundleZipPath);
                await _ado.AttachAttachmentAsync(wiId, att, $"Attached crash bundle: {fileName}");
            }

            // Record even if it already existed (prevents future attempts)
            _manifest.RecordAttachment(bundleId, wiId);
        }

        private static CrashReportSchema ReadCrashJsonFromZip(string zipPath)
        {
            using var zip = ZipFile.OpenRead(zipPath);
            // Only an entry named exactly crash.json at the archive root is read. If it is absent,
            // processing stops with an exception before any service call.
            var entry = zip.GetEntry("crash.json") ?? throw new InvalidOperationException("crash.json missing in bundle");
            using var s = entry.Open();
            using var reader = new StreamReader(s);
            var json = reader.ReadToEnd();
            return JsonSerializer.Deserialize<CrashReportSchema>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            })!;
        }

        private static string ExtractFailingMethod(string? stack)
        {
            if (string.IsNullOrWhiteSpace(stack)) return "(unknown)";

            // Normalize newlines
            var normalized = stack.Replace("\r\n", "\n").Replace("\r", "\n");
            var lines = normalized.Split('\n');

            foreach (var raw in lines)
            {
                var line = raw.Trim();

                // 1) .NET-style
                if (line.StartsWith("at ", StringComparison.OrdinalIgnoreCase))
                {
                    var after = line.Substring(3).Trim();
                    var parenIdx = after.IndexOf('(');
                    // A line with no parenthesis, or one whose text after "at " starts with it, is
                    // returned whole after the "at ".
                    return parenIdx > 0 ? after.Substring(0, parenIdx) : after;
                }
            }
            return "(unknown)";
        }

        private static string ComputeSha256(string path)
        {
            using var sha = SHA256.Create();
            var bytes = File.ReadAllBytes(path);
            // The id is the SHA-256 of the whole file as 64 uppercase hex characters, so it
            // depends on the file's content, not its name or path.
            return Convert.ToHexString(sha.ComputeHash(bytes));
        }
    }
}
