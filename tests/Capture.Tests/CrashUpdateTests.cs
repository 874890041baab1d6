using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json.Linq;
using NordeRia.Library;
using NordeRia.Library.Hub;
using NordeRia.Library.Persistence;
using NordeRia.Library.Services;
using Xunit;

namespace Capture.Tests
{
    // Crash bundles to bugs in the Azure DevOps stand-in (a folder), and the update download from S3 (moto at
    // AWS_ENDPOINT_URL_S3). The settings the classes read are written into this process's configuration file.
    [Collection("AppConfig")]
    public class CrashUpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, which
        /// Dispose removes with its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("crash-update-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private static void SetSettings(params (string Key, string Value)[] settings)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var (key, value) in settings)
            {
                // Removing the key first replaces the value, because adding to an existing key
                // joins the old and new values with a comma.
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, value);
            }
            config.Save(ConfigurationSaveMode.Modified);
            // Without the refresh, ConfigurationManager.AppSettings keeps the cached section and
            // does not see the values just saved.
            ConfigurationManager.RefreshSection("appSettings");
        }

        private string UseAzureDevOpsFolder()
        {
            var org = Path.Combine(_dir, "ado");
            SetSettings(("AzureDevOps:OrganizationUrl", new Uri(org + "/").AbsoluteUri), ("AzureDevOps:Project", "Capture"),
                        ("AzureDevOps:AreaPath", "Capture\\Crashes"), ("AzureDevOps:Pat", "local"));
            return org;
        }

        private static CrashReportSchema Report(string message, string version = "27.0.1") => new CrashReportSchema
        {
            ExceptionType = "System.NullReferenceException",
            ExceptionMessage = message,
            ExceptionStackTrace = "   at NordeRia.Editor.Paste(Boolean plain) in Editor.Paste.xaml.cs:line 40\n   at NordeRia.MainWindow.Window_PreviewKeyDown()",
            AppVersion = version,
            Timestamp = DateTime.UtcNow
        };

        private string WriteBundle(string folder, string name, CrashReportSchema report)
        {
            var zip = Path.Combine(folder, name);
            new CrashCollector().WriteBundle(new CrashBundle { Report = report }, zip);
            return zip;
        }

        private static WorkItemTrackingHttpClient StandIn(string org) => new WorkItemTrackingHttpClient(new Uri(org), null);

        /// <summary>
        /// File names are sorted as text, so ids 1 to 9 come out in creation order but 10.json
        /// would sort before 2.json. Relations are expanded because GetWorkItemAsync drops them
        /// otherwise.
        /// </summary>
        private static List<WorkItem> Filed(string org) =>
            Directory.GetFiles(Path.Combine(org, "workitems"), "*.json").Order()
                     .Select(f => StandIn(org).GetWorkItemAsync(int.Parse(Path.GetFileNameWithoutExtension(f)), expand: WorkItemExpand.Relations).Result)
                     .ToList();

        /// <summary>
        /// Single throws unless the bug carries exactly one CrashSig: tag.
        /// </summary>
        private static string SignatureTag(WorkItem wi) => wi.Fields["System.Tags"].ToString().Split(';').Single(t => t.StartsWith("CrashSig:"));

        [Fact]
        public async Task RetryWorker_FilesQueuedBundleAsBug_AttachedOnce()
        {
            var org = UseAzureDevOpsFolder();
            var queue = Path.Combine(_dir, "queue");
            var manifestPath = Path.Combine(_dir, "manifest", "CrashManifest.json");
            SetSettings(("Crash:QueueFolder", queue), ("Crash:RetrySeconds", "1"));
            var zip = WriteBundle(queue, "CaptureCrash_20250101_120000.zip", Report("Object reference not set"));

            // Joined as App.OnStartup joins them.
            var manifest = new ManifestRepository(manifestPath);
            var service = new CrashBugService(new AzureDevOpsClient(), manifest);
            using (new CrashRetryWorker(service.ProcessZipAsync))
            {
                // This waits up to 100 × 100 ms = 10 s for the worker's first pass to record the
                // bundle.
                for (int i = 0; i < 100 && manifest.Load().Entries.Count == 0; i++) await Task.Delay(100);
                await Task.Delay(2500); // more ticks over the same bundle
            }

            // The later ticks saw the same bundle again, so exactly one bug shows they did not
            // file it a second time.
            var bug = Assert.Single(Filed(org));
            Assert.Equal(bug.Id, manifest.Load().Entries.Values.Single().WorkItemId);
            Assert.Equal("Crash: System.NullReferenceException", bug.Fields["System.Title"]);
            Assert.Equal("Bug", bug.Fields["System.WorkItemType"]);
            Assert.Contains("CrashSig:", (string)bug.Fields["System.Tags"]);
            Assert.Contains("App:27.0.1", (string)bug.Fields["System.Tags"]);
            var attachment = Assert.Single(bug.Relations);
            Assert.Equal("AttachedFile", attachment.Rel);
            Assert.Equal(Path.GetFileName(zip), attachment.Attributes["name"]);
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(new Uri(attachment.Url).LocalPath));
        }

        [Fact]
        public async Task ConcurrentRecords_AllKept_SlowPassIsNotStartedAgain()
        {
            // Two threads record different bundles at once.
            var manifest = new ManifestRepository(Path.Combine(_dir, "CrashManifest.json"));
            // Two tasks × 50 records give 100 distinct keys "t-i"; a lost concurrent write would
            // leave fewer than 100 entries.
            await Task.WhenAll(Enumerable.Range(0, 2).Select(t => Task.Run(() =>
            {
                for (int i = 1; i <= 50; i++) { manifest.Record($"{t}-{i}", i); manifest.RecordAttachment($"{t}-{i}", i); }
            })));
            Assert.Equal(100, manifest.Load().Entries.Count);
            Assert.All(manifest.Load().Entries, e => Assert.True(manifest.IsBundleAttached(e.Key, e.Value.WorkItemId)));

            // A pass that outlasts the one-second interval.
            var queue = Path.Combine(_dir, "queue");
            SetSettings(("Crash:QueueFolder", queue), ("Crash:RetrySeconds", "1"));
            WriteBundle(queue, "CaptureCrash_20250101_120000.zip", Report("slow"));
            int running = 0, most = 0;
            // Each pass takes 2.5 s against a 1 s interval over 4.5 s. The peak stays at 1 only if
            // ticks that come while a pass runs start no second pass.
            using (new CrashRetryWorker(async zip => { most = Math.Max(most, Interlocked.Increment(ref running)); await Task.Delay(2500); Interlocked.Decrement(ref running); }))
                await Task.Delay(4500);
            Assert.Equal(1, most);
        }

        [Fact]
        public async Task SameSignature_LandsOnOpenBug_NewVersionOrClosedBug_GetsNewBug()
        {
            var org = UseAzureDevOpsFolder();
            var manifest = new ManifestRepository(Path.Combine(_dir, "CrashManifest.json"));
            var service = new CrashBugService(new AzureDevOpsClient(), manifest);

            // Only the message differs, and the signature leaves the message out, so both bundles
            // share one signature and one bug.
            var first = WriteBundle(_dir, "first.zip", Report("first message"));
            var second = WriteBundle(_dir, "second.zip", Report("another message"));
            await service.ProcessZipAsync(first);
            await service.ProcessZipAsync(second);
            await service.ProcessZipAsync(first);
            // The copy has a new name but the same bytes. Like processing first.zip again, it adds
            // neither an attachment nor a manifest entry.
            File.Copy(first, Path.Combine(_dir, "first-again.zip"));
            await service.ProcessZipAsync(Path.Combine(_dir, "first-again.zip"));

            var bug = Assert.Single(Filed(org));
            Assert.Equal(new[] { "first.zip", "second.zip" }, bug.Relations.Select(r => r.Attributes["name"]));
            Assert.Contains("New occurrence: `second.zip`", (string)bug.Fields["System.History"]);
            Assert.Equal(2, manifest.Load().Entries.Count);

            // The same type and method with version 27.0.2 make a new signature, and so a second
            // bug.
            await service.ProcessZipAsync(WriteBundle(_dir, "newer.zip", Report("first message", "27.0.2")));
            // Once the first bug is closed, the next crash with its signature must open a third
            // bug rather than land on the closed one.
            await StandIn(org).UpdateWorkItemAsync(new JsonPatchDocument
            {
                new JsonPatchOperation { Operation = Operation.Add, Path = "/fields/System.State", Value = "Closed" }
            }, bug.Id.Value);
            await service.ProcessZipAsync(WriteBundle(_dir, "after-close.zip", Report("third message")));

            // Filed orders by id, so bugs[0] to bugs[2] are in creation order.
            var bugs = Filed(org);
            Assert.Equal(3, bugs.Count);
            Assert.Equal("after-close.zip", bugs[2].Relations.Single().Attributes["name"]);
            Assert.Equal(SignatureTag(bugs[0]), SignatureTag(bugs[2]));
            Assert.NotEqual(SignatureTag(bugs[0]), SignatureTag(bugs[1]));
        }

        [Fact]
        public async Task BundleWithoutCrashJson_FailsAndIsNotRecorded()
        {
            UseAzureDevOpsFolder();
            var manifest = new ManifestRepository(Path.Combine(_dir, "CrashManifest.json"));
            var service = new CrashBugService(new AzureDevOpsClient(), manifest);
            var zip = Path.Combine(_dir, "empty.zip");
            // An archive with no entries at all, so it has no crash JSON.
            using (ZipFile.Open(zip, ZipArchiveMode.Create)) { }

            await Assert.ThrowsAsync<InvalidOperationException>(() => service.ProcessZipAsync(zip));
            Assert.Empty(manifest.Load().Entries);
        }

        [Fact]
        public void CrashSignature_DependsOnTypeMethodAndVersionOnly()
        {
            var key = CrashSignature.BuildKey("System.IO.IOException", "NordeRia.Workflow.Save", "27.0.1");
            var hash = CrashSignature.BuildHash(key);

            Assert.Equal("System.IO.IOException|NordeRia.Workflow.Save|27.0.1", key);
            Assert.Matches("^[0-9A-F]{64}$", hash);
            // A trailing space on the version gives the same hash as the bare version.
            Assert.Equal(hash, CrashSignature.BuildHash(CrashSignature.BuildKey("System.IO.IOException", "NordeRia.Workflow.Save", "27.0.1 ")));
            Assert.NotEqual(hash, CrashSignature.BuildHash(CrashSignature.BuildKey("System.IO.IOException", "NordeRia.Workflow.Save", "27.0.2")));
            Assert.Equal("CrashSig:" + hash, CrashSignature.BuildTag(hash));
        }

        [Fact]
        public void BugDescription_OptionalLinesFollowSignInAndContent()
        {
            var builder = new BugDescriptionBuilder();
            var signedOut = Report("boom");
            // A user ID without sign-in is left out of the text, while the user name is still
            // shown.
            signedOut.UserId = 7;
            signedOut.UserName = "jdoe";
            var text = builder.Build(signedOut, "NordeRia.Editor.Paste", "ABC");

            Assert.Contains("- **Signed In:** No", text);
            Assert.DoesNotContain("User ID", text);
            Assert.Contains("- **User Name:** jdoe", text);
            Assert.DoesNotContain("**Path:**", text);
            Assert.Contains("## Recent Editor Activity" + Environment.NewLine + "- (none recorded)", text);
            // The stack trace sits in a fenced block whose lines are separated by
            // Environment.NewLine.
            Assert.Contains("```" + Environment.NewLine + signedOut.ExceptionStackTrace + Environment.NewLine + "```", text);

            var signedIn = Report("boom");
            signedIn.UserSignInState = true;
            signedIn.UserId = 7;
            signedIn.DocumentPath = "C:\\flows\\a.hpac";
            signedIn.EditorActivitySummary = new Dictionary<string, int> { ["Document Saved"] = 3 };
            text = builder.Build(signedIn, "NordeRia.Editor.Paste", "ABC");

            Assert.Contains("- **User ID:** 7", text);
            Assert.Contains("- **Path:** C:\\flows\\a.hpac", text);
            Assert.Contains("- Document Saved: 3", text);
            Assert.DoesNotContain("(none recorded)", text);
        }

        [Fact]
        public async Task AutoUpdater_DownloadsManifestAndInstallerFromS3_NullWhenMissing()
        {
            var endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3");
            Assert.False(string.IsNullOrEmpty(endpoint), "AWS_ENDPOINT_URL_S3 must point at the local S3 (moto).");
            const string bucket = "capture.updates";
            // A fresh prefix keeps this run's objects apart from other runs in the shared bucket.
            var prefix = "test-" + Guid.NewGuid().ToString("N");
            // Path-style requests keep the bucket name out of the host name, which a local
            // endpoint could not resolve.
            using (var s3 = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true }))
            {
                // The bucket may already exist from an earlier run, and only those two error codes
                // are ignored.
                try { await s3.PutBucketAsync(bucket); } catch (AmazonS3Exception e) when (e.ErrorCode == "BucketAlreadyOwnedByYou" || e.ErrorCode == "BucketAlreadyExists") { }
                await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = prefix + "/manifest.json", ContentBody = "{\"latestVersion\":\"27.1.0.0\"}" });
                await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = prefix + "/CaptureInstaller.exe", ContentBody = "installer bytes" });
            }

            var manifest = await AutoUpdater.DownloadManifestAsync(bucket, prefix + "/manifest.json");
            Assert.Equal("27.1.0.0", JObject.Parse(manifest)["latestVersion"]?.ToString());
            var installer = await AutoUpdater.DownloadUpdateInstallerAsync(bucket, prefix + "/CaptureInstaller.exe");
            Assert.Equal("CaptureInstaller.exe", Path.GetFileName(installer));
            Assert.Equal("installer bytes", File.ReadAllText(installer));

            // A missing key gives null rather than an exception, for the manifest and the
            // installer alike.
            Assert.Null(await AutoUpdater.DownloadManifestAsync(bucket, prefix + "/missing.json"));
            Assert.Null(await AutoUpdater.DownloadUpdateInstallerAsync(bucket, prefix + "/missing.exe"));
        }

        [Fact]
        public async Task InstallLogger_AppendsResultLine_ReadBack()
        {
            // A fresh correlation id picks this run's line out of a log that other runs also
            // append to. Single also fails if the line was written twice.
            var id = Guid.NewGuid();
            await InstallLogger.SaveInstallResultAsync(new AutoUpdater.InstallResult { Started = true, UserCancelled = true, ErrorMessage = "User cancelled elevation prompt." },
                                                       "/tmp/CaptureInstaller.exe", "Capture/manifest/manifest.json", id);

            var line = (await InstallLogger.ReadAllLogLinesAsync()).Select(JObject.Parse).Single(l => (Guid)l["CorrelationId"] == id);
            Assert.Equal("/tmp/CaptureInstaller.exe", (string)line["InstallerPath"]);
            Assert.True((bool)line["Result"]["UserCancelled"]);
            // Success is false even though Started is true, because the user cancelled.
            Assert.False((bool)line["Result"]["Success"]);
            Assert.Equal("User cancelled elevation prompt.", (string)line["Result"]["ErrorMessage"]);
        }
    }
}
