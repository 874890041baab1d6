/*
 * Tests HubService against a Hub test server and an S3 endpoint, and also tests
 * FakeAuthenticationService and LocalServiceBootstrapper. Rows are seeded through
 * DataStore.PostAsync with an explicit host. Each test marks its rows with a Guid or a random id,
 * because the database and bucket may still hold rows from other runs. The bootstrapper tests
 * start and kill a real HTTPS process on port 18080 and probe it with Answers. They copy or delete
 * the service executable beside the test binaries to decide which path EnsureRunningAsync takes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using NordeRia.Library.Hub;
using TorleVex.Services;
using Xunit;

namespace Capture.Tests
{
    /// <summary>
    /// TorleVex's sign-in stand-in, and its HubService against the Hub stand-in (stubs/hub) at HUB_STUB_HOST (host:port,
    /// default localhost:8443) and moto S3 at AWS_ENDPOINT_URL_S3.
    /// </summary>
    public class TorleVexTests
    {
        /// <summary>
        /// The same host goes to HubService and to every seeding call, so reads and writes reach
        /// one server.
        /// </summary>
        static readonly string HubHost = Environment.GetEnvironmentVariable("HUB_STUB_HOST") ?? "localhost:8443";
        const string Bucket = "torlevex-tests";

        /// <summary>
        /// xUnit creates the class anew for each test, so each test has its own HubService.
        /// </summary>
        readonly HubService _hub = new HubService(new HubApiOptions { Host = HubHost },
            new HubStorageOptions { BucketName = Bucket, AccessKeyId = "test", SecretAccessKey = "test" });

        static Task<int> Insert(string sql, params string[] values) =>
            DataStore.PostAsync<int>(new PostBody { Method = "insert", SQL = sql, SqlParams = values.ToList() }, HubHost);

        static Task<int> AddClient(string name, int isDeleted = 0) =>
            Insert("INSERT INTO Clients (Name, IsDeleted) VALUES (@p0, @p1);", name, isDeleted.ToString());

        static Task<int> AddWorkflow(int clientId, string name, int isHidden = 0, int status = 1) =>
            Insert("INSERT INTO DeliveryWorkflows (ClientId, Name, IsHidden, Status) VALUES (@p0, @p1, @p2, @p3);", clientId.ToString(), name, isHidden.ToString(), status.ToString());

        /// <summary>
        /// With publishedBy null, IsPublished is 0 and PublishedDate is null. Otherwise IsPublished
        /// is 1 and the created time is also sent as the published time. createdBy and version may
        /// be null.
        /// </summary>
        static Task<int> AddDocument(int robotId, string version, string created, string createdBy = null, string publishedBy = null) =>
            Insert("INSERT INTO CaptureDocuments (RobotId, Name, Version, Comments, CreatedBy, CreatedDate, IsPublished, PublishedDate, PublishedBy) " +
                   "VALUES (@p0, 'Plan.docx', @p1, 'note', @p2, @p3, @p4, @p5, @p6);",
                   robotId.ToString(), version, createdBy, created, publishedBy == null ? "0" : "1", publishedBy == null ? null : created, publishedBy);

        [Fact]
        public async Task ClientsWithVisibleWorkflowsOnly_AndAClientsVisibleWorkflowsByName()
        {
            string tag = Guid.NewGuid().ToString("N");
            int shown = await AddClient("Shown " + tag);
            int hiddenOnly = await AddClient("Hidden only " + tag);
            int deleted = await AddClient("Deleted " + tag, isDeleted: 1);
            int empty = await AddClient("Empty " + tag);
            int beta = await AddWorkflow(shown, "Beta");
            int alpha = await AddWorkflow(shown, "Alpha");
            // Each of these rows must keep something out of the results: a hidden workflow, status
            // 5, a client whose only workflow is hidden, and a deleted client. The "Empty" client
            // has no workflows at all.
            await AddWorkflow(shown, "Hidden", isHidden: 1);
            await AddWorkflow(shown, "Closed", status: 5);
            await AddWorkflow(hiddenOnly, "Hidden", isHidden: 1);
            await AddWorkflow(deleted, "Open");

            var clients = await _hub.GetAuthorizedClientsAsync();
            var workflows = await _hub.GetWorkflowsForClientAsync(shown);

            Assert.Contains(clients, c => c.Id == shown && c.Name == "Shown " + tag);
            Assert.DoesNotContain(clients, c => c.Id == hiddenOnly || c.Id == deleted || c.Id == empty);
            // Alpha was inserted after Beta but comes first, so the workflows are sorted by name,
            // not by id.
            Assert.Equal(new[] { alpha, beta }, workflows.Select(w => w.Id));
            Assert.Equal(new[] { "Alpha", "Beta" }, workflows.Select(w => w.Name));
        }

        [Fact]
        public async Task DocumentVersions_NewestFirst_WithTheirUsersNames_AndTheNextVersionCountsOnToday()
        {
            // Client 0 is enough here; the queries below go by workflow id only.
            int robot = await AddWorkflow(0, "Versions " + Guid.NewGuid());
            int creator = await Insert("INSERT INTO Users (Username, Name) VALUES (@p0, 'Cara Creator');", Guid.NewGuid().ToString());
            int publisher = await Insert("INSERT INTO Users (Username, Name) VALUES (@p0, 'Pat Publisher');", Guid.NewGuid().ToString());
            // A version is the local date as yy.MM.dd followed by a three-digit counter.
            string today = DateTime.Now.ToString("yy.MM.dd");
            await AddDocument(robot, "25.01.02.000", "2025-01-02 09:00:00", creator.ToString(), publisher.ToString());
            // Today's document is unpublished, and its creator id 999999999 is assumed to match no
            // Users row.
            await AddDocument(robot, today + ".004", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), "999999999");
            // This row has no version, so it must not appear in the list.
            await AddDocument(robot, null, "2025-01-03 09:00:00");

            var docs = await _hub.GetDocumentInfosForWorkflowAsync(robot);

            // The row without a version is left out; an author the Hub doesn't know keeps no name.
            Assert.Equal(new[] { today + ".004", "25.01.02.000" }, docs.Select(d => d.Version));
            Assert.Equal(999999999, docs[0].CreatedById);
            Assert.Null(docs[0].CreatedByName);
            Assert.False(docs[0].IsPublished);
            Assert.Equal(new DateTime(2025, 1, 2, 9, 0, 0), docs[1].CreatedDate);
            Assert.Equal("Cara Creator", docs[1].CreatedByName);
            Assert.True(docs[1].IsPublished);
            Assert.Equal("Pat Publisher", docs[1].PublishedByName);
            Assert.Equal(today + ".004", await _hub.GetLatestDocumentVersionAsync(robot));
            // The latest version is today's .004, so the next one is .005: the counter goes up by
            // one within the same day.
            Assert.Equal(today + ".005", await _hub.GetNextVersionAsync(robot));
        }

        [Fact]
        public async Task NoDocumentsGiveNoVersions_AndTheNextVersionStartsTodayAtZeroWithoutOneFromToday()
        {
            int empty = await AddWorkflow(0, "Empty " + Guid.NewGuid());
            int older = await AddWorkflow(0, "Older " + Guid.NewGuid());
            await AddDocument(older, "25.01.02.007", "2025-01-02 09:00:00");

            Assert.Empty(await _hub.GetDocumentInfosForWorkflowAsync(empty));
            Assert.Null(await _hub.GetLatestDocumentVersionAsync(empty));
            // A workflow with no documents, and one whose only version is from another day, both
            // start today's counter at .000.
            Assert.Equal(DateTime.Now.ToString("yy.MM.dd") + ".000", await _hub.GetNextVersionAsync(empty));
            Assert.Equal(DateTime.Now.ToString("yy.MM.dd") + ".000", await _hub.GetNextVersionAsync(older));
        }

        [Fact]
        public async Task Download_WritesThePublishedDocx_OrGivesFalseWhenS3HasNone()
        {
            // A random robot id keeps this run's keys apart from others in the shared bucket.
            int robot = new Random().Next(100000, 999999);
            using (var s3 = new AmazonS3Client("test", "test", RegionEndpoint.USEast1))
            {
                await s3.PutBucketAsync(Bucket);
                // This key ends in ".docx", while DownloadWorkflowDocumentAsync is given the bare
                // name "Plan".
                await s3.PutObjectAsync(new PutObjectRequest { BucketName = Bucket, Key = $"RobotDocumentation/{robot}/26.01.05.001/Plan.docx", ContentBody = "word document" });
            }
            string dest = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");

            Assert.True(await _hub.DownloadWorkflowDocumentAsync(robot, "26.01.05.001", "Plan", dest));
            Assert.Equal("word document", File.ReadAllText(dest));
            // A version with no object gives false, not an exception, even when the destination
            // file does not exist.
            Assert.False(await _hub.DownloadWorkflowDocumentAsync(robot, "26.01.05.002", "Plan", dest + ".missing"));
            File.Delete(dest);
        }

        /// <summary>
        /// A password of only whitespace and an empty username are both refused.
        /// </summary>
        [Theory]
        [InlineData("ann", "secret", true)]
        [InlineData("ann", " ", false)]
        [InlineData("", "secret", false)]
        public async Task FakeSignIn_NeedsAUsernameAndAPassword(string username, string password, bool ok)
        {
            Assert.Equal(ok, await new FakeAuthenticationService().LoginAsync(username, password));
        }
    }

    /// <summary>
    /// LocalServiceBootstrapper on https://localhost:18080, with the stand-in of
    /// stubs/localservice (its certificate from STUB_CERT_DIR). The probe gives up after one second, so these
    /// run alone, after the parallel tests, whose start-up load can hold a probe past it.
    /// </summary>
    [CollectionDefinition("LocalService", DisableParallelization = true)]
    public class LocalServiceCollection { }

    [Collection("LocalService")]
    public class LocalServiceBootstrapperTests
    {
        /// <summary>
        /// This is the name the bootstrapper looks for beside the program, as the last test's
        /// FileName check shows.
        /// </summary>
        const string ExeName = "VELTAVEX.Sync.LocalService.exe";
        static readonly string BesideProgram = Path.Combine(AppContext.BaseDirectory, ExeName);

        /// <summary>
        /// CallerFilePath is filled with this source file's path when the code is built, so the
        /// test server is found under stubs/localservice two folders up, whatever the working
        /// directory.
        /// </summary>
        static string StandIn([CallerFilePath] string here = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "localservice", ExeName));

        static async Task<bool> Answers()
        {
            // Any certificate is accepted, so the probe doesn't depend on the machine trusting the
            // service's certificate.
            using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(1) };
            // A refused connection, a timeout past one second or an error status all count as not
            // answering.
            try { return (await client.PostAsync("https://localhost:18080/clients", null)).IsSuccessStatusCode; }
            catch (Exception) { return false; }
        }

        [Fact]
        public async Task ReturnsAtOnce_WhenTheServiceAnswers()
        {
            File.Delete(BesideProgram);
            // The process is started directly and polled every 100 ms until it answers, so the
            // bootstrapper's probe finds a ready service.
            using var service = Process.Start(StandIn());
            try
            {
                while (!await Answers()) await Task.Delay(100);

                // With no executable beside the program, only an answering probe lets it return.
                var watch = Stopwatch.StartNew();
                await LocalServiceBootstrapper.EnsureRunningAsync();
                // Two seconds leaves room for one probe of up to a second.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
            }
            finally
            {
                // Killing the process and waiting for it frees port 18080 for the next test.
                service.Kill();
                service.WaitForExit();
            }
        }

        [Fact]
        public async Task StartsTheServiceFromBesideTheProgram_AndWaitsUntilItAnswers()
        {
            // Nothing may answer yet, or EnsureRunningAsync could return without starting
            // anything.
            Assert.False(await Answers());
            // The copy replaces any file left by an earlier run.
            File.Copy(StandIn(), BesideProgram, true);
            try
            {
                await LocalServiceBootstrapper.EnsureRunningAsync();

                // EnsureRunningAsync must not return before the started service answers.
                Assert.True(await Answers());
            }
            finally
            {
                // The bootstrapper keeps no handle: the process is the one whose command line names the copy.
                foreach (var p in Process.GetProcesses())
                    if (File.Exists($"/proc/{p.Id}/cmdline") && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(BesideProgram))
                    {
                        p.Kill();
                        p.WaitForExit();
                    }
                // Deleting the copy leaves the folder as the other tests expect it.
                File.Delete(BesideProgram);
            }
        }

        [Fact]
        public async Task Throws_WhenNothingAnswersAndTheExecutableIsMissing()
        {
            File.Delete(BesideProgram);

            var ex = await Assert.ThrowsAsync<FileNotFoundException>(LocalServiceBootstrapper.EnsureRunningAsync);
            // The exception names the full path that was looked for, which is BesideProgram.
            Assert.Equal(BesideProgram, ex.FileName);
        }
    }
}
