/*
 * Tests the Hub client library against a Hub test server and an S3 endpoint. Rows are seeded
 * through DataStore.PostAsync and read back through the library's own lookups and extension
 * methods. Before each test, the constructor points this process's appSettings at HUB_STUB_HOST.
 * xUnit runs the tests of one collection one at a time, so tests in the AppConfig collection never
 * rewrite that file together. Inserted names carry a new Guid, and the S3 test uses a random id,
 * so rows and objects from earlier runs don't match.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using NordeRia.Library.Hub;
using Xunit;
using HubWorkflow = NordeRia.Library.Hub.Workflow;

namespace Capture.Tests
{
    /// <summary>
    /// The Hub stand-in (stubs/hub) must be running at HUB_STUB_HOST (host:port, default
    /// localhost:8443), which is written into this process's configuration as Hub:Host; moto S3 at
    /// AWS_ENDPOINT_URL_S3 for the document download.
    /// </summary>
    [Collection("AppConfig")]
    public class HubTests
    {
        public HubTests()
        {
            // Remove comes first so the key ends up holding only the new host. RefreshSection
            // makes the next ConfigurationManager.AppSettings read go back to the saved file
            // instead of the cached section.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("Hub:Host");
            config.AppSettings.Settings.Add("Hub:Host", Environment.GetEnvironmentVariable("HUB_STUB_HOST") ?? "localhost:8443");
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        static Task<int> Insert(string sql, params string[] values) =>
            DataStore.PostAsync<int>(new PostBody { Method = "insert", SQL = sql, SqlParams = new List<string>(values) });

        static Task<List<Dictionary<string, string>>> Select(string sql, params string[] values) =>
            DataStore.PostAsync<List<Dictionary<string, string>>>(new PostBody { Method = "select", SQL = sql, SqlParams = new List<string>(values) });

        [Fact]
        public void Extensions_ReadTheHubsText_AndGiveTheDefaultForAnythingElse()
        {
            // Both "true" and "False" are read, so case does not matter.
            Assert.True("true".AsBool(false));
            Assert.False("False".AsBool(true));
            // "1"/"0" are not flags to AsBool: a locked-out check that defaults to true stays true.
            Assert.True("0".AsBool(true));
            // AsInt gives the default both for DBNull and for text that is not a number.
            Assert.Equal(-1, DBNull.Value.AsInt(-1));
            Assert.Equal(-1, "abc".AsInt(-1));
            Assert.Equal(string.Empty, ((object)null).AsString());
            Assert.Equal(new DateTime(2026, 1, 5, 15, 4, 5), "2026-01-05 15:04:05".AsDateTime());
            // Unreadable text gives DateTime.MinValue rather than an exception.
            Assert.Equal(DateTime.MinValue, "not a date".AsDateTime());
        }

        [Fact]
        public async Task ToNullableDateTime_IsReadByTheHubInAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // A German culture writes dates day first with dots, so a ToNullableDateTime that
            // followed the current culture would give SQL the server reads wrongly or not at all.
            // The culture is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var day = new DateTime(2025, 12, 24, 13, 45, 0, DateTimeKind.Utc);
                // The value is spliced straight into the SQL text. The server's day count up to
                // GETDATE() must then equal the local count up to today.
                var row = Assert.Single(await Select("SELECT DATEDIFF(day, " + day.ToNullableDateTime() + ", GETDATE()) AS Days;"));
                Assert.Equal((DateTime.Today - day.Date).Days.ToString(), row["Days"]);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public async Task PostAsync_CarriesQuotesAndMarkupBothWays()
        {
            // Quotes, ampersands and angle brackets survive the double JSON encoding and the
            // HTML decoding of the answer.
            string name = "O'Neil & <Sons> &amp; " + Guid.NewGuid();
            int id = await Insert("INSERT INTO Clients (Name, IsDeleted) VALUES (@p0, 0);", name);

            var row = Assert.Single(await Select("SELECT Id, Name FROM Clients WITH (NOLOCK) WHERE Id=@p0;", id.ToString()));
            // The literal "&amp;" in the name must come back as typed, not decoded a second time
            // to "&".
            Assert.Equal(name, row["Name"]);
        }

        [Fact]
        public async Task GetById_ReadsTheDeliveryWorkflow_OrGivesNull()
        {
            string name = "Claims " + Guid.NewGuid();
            // ClientId is NULL, so GetById has to find a workflow that belongs to no client.
            int id = await Insert("INSERT INTO DeliveryWorkflows (ClientId, Name) VALUES (NULL, @p0);", name);

            HubWorkflow workflow = HubWorkflow.GetById(id);

            Assert.Equal(id, workflow.Id);
            Assert.Equal(name, workflow.Name);
            // An id a million past the new one is assumed unused; GetById gives null for it rather
            // than throwing.
            Assert.Null(HubWorkflow.GetById(id + 1000000));
        }

        [Fact]
        public void Lookups_ShareTheirConnectionToTheHub()
        {
            // Each lookup makes its own data store; the lookups share their connection, none is left open per lookup.
            string port = ":" + int.Parse((Environment.GetEnvironmentVariable("HUB_STUB_HOST") ?? "localhost:8443").Split(':')[1]).ToString("X4");
            // The third field is the remote address and the fourth the state, where 01 means
            // ESTABLISHED; tcp6 adds connections made over IPv6.
            int Open() => File.ReadLines("/proc/net/tcp").Concat(File.ReadLines("/proc/net/tcp6")).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                              .Count(f => f[2].EndsWith(port) && f[3] == "01");
            int before = Open();
            // Workflow 101 is not inserted here, so the Hub server must already hold it. If each
            // of the 20 lookups opened its own connection, the count would rise by about 20, not
            // by fewer than 5.
            for (int i = 0; i < 20; i++)
                Assert.Equal(101, HubWorkflow.GetById(101).Id);
            Assert.True(Open() - before < 5);
        }

        [Fact]
        public async Task GetUserIDFromUsername_MatchesTheNameAsTyped()
        {
            string username = "o'neil." + Guid.NewGuid().ToString("N");
            // Only the username is a parameter. The display name is a SQL literal with its quote
            // doubled.
            int id = await Insert("INSERT INTO Users (Username, Name) VALUES (@p0, 'O''Neil');", username);

            // The save window hands the name over escaped for a SQL literal, in any case.
            Assert.Equal(id, HubWorkflow.GetUserIDFromUsername(username.ToUpperInvariant().Replace("'", "''")));
            // An unknown username gives -1, not an exception.
            Assert.Equal(-1, HubWorkflow.GetUserIDFromUsername("nobody." + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public async Task DownloadHPAC_FetchesTheVersionTorleVexPublished_OrGivesNull()
        {
            // TorleVex keeps a version at RobotDocumentation/{HubId}/{Version}/{name}.hpac.
            int hubId = new Random().Next(100000, 999999);
            using (var s3 = new AmazonS3Client(RegionEndpoint.USEast1))
            {
                // Bucket and key are set up directly in S3; the key adds ".hpac" to the file name
                // that DownloadHPAC is given.
                await s3.PutBucketAsync("capture-documents");
                await s3.PutObjectAsync(new PutObjectRequest { BucketName = "capture-documents", Key = $"RobotDocumentation/{hubId}/26.01.05.002/Plan.docx.hpac", ContentBody = "compressed workflow" });
            }

            string path = await HubWorkflow.DownloadHPAC(hubId, "26.01.05.002", "Plan.docx");

            Assert.Equal("compressed workflow", File.ReadAllText(path));
            // A version with no object gives null instead of a path.
            Assert.Null(await HubWorkflow.DownloadHPAC(hubId, "26.01.05.003", "Plan.docx"));
        }
    }
}
