using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;

namespace NordeRia.Library.Hub
{
    /// <summary>
    /// A delivery workflow on the Hub. Its documents are kept in S3 under
    /// RobotDocumentation/{HubId}/{Version}/{name}.hpac, with a CaptureDocuments row per version,
    /// the same layout TorleVex publishes to.
    /// </summary>
    public class Workflow
    {
        public const string BucketName = "capture-documents";

        public int Id { get; set; }

        public string Name { get; set; }

        public Client Client { get; internal set; }

        public string FullName
        {
            get
            {
                return Client != null ? string.Format("{0} - {1}", Client.Name, Name) : Name;
            }
        }

        /// <summary>
        /// The sync dialog's drop-down shows this.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Returns null when the Hub has no such workflow.
        /// </summary>
        public static Workflow GetById(int Id)
        {
            var rows = Post<List<Dictionary<string, string>>>("select", "SELECT WorkflowId, Name FROM DeliveryWorkflows WITH (NOLOCK) WHERE WorkflowId=@p0;", Id.ToString());

            if (rows == null || rows.Count == 0 || rows[0]["WorkflowId"].AsInt(-1) <= 0)
                return null;

            return new Workflow()
            {
                Id = rows[0]["WorkflowId"].AsInt(),
                Name = rows[0]["Name"].AsString(),
                Client = Client.GetClientFromWorkflowId(Id)
            };
        }

        /// <summary>
        /// Gives -1 when no user has that name or the Hub can't be reached.
        /// </summary>
        public static int GetUserIDFromUsername(string Username)
        {
            try
            {
                // The name comes escaped for a SQL literal; as a parameter it is sent as typed.
                var rows = Post<List<Dictionary<string, string>>>("select", "SELECT Id FROM Users WITH (NOLOCK) WHERE LOWER(Username)=LOWER(@p0);", (Username ?? string.Empty).Replace("''", "'"));

                return rows != null && rows.Count > 0 ? rows[0]["Id"].AsInt(-1) : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Adds the CaptureDocuments row for the workflow's current version; CreatedBy is the user
        /// named in the save window, else the signed-in user, or NULL when there is none.
        /// </summary>
        public static void InsertRecordForHub(NordeRia.Library.Workflow Workflow, string Comments, int UserId = -1)
        {
            // The save window hands the comments over escaped for a SQL literal; as a parameter
            // they are sent as typed.
            Comments = Comments?.Replace("''", "'");
            Post<int>("insert", "INSERT INTO CaptureDocuments (RobotId, Name, Version, Comments, CreatedBy, ComplexityIndex) VALUES (@p0, @p1, @p2, @p3, @p4, @p5);", Workflow.HubId.ToString(), Workflow.Name, Workflow.Version, Comments, UserId > 0 ? UserId.ToString() : HubConnection.User?.Id.ToString(), Workflow.ComplexityIndex.ToString());
        }

        /// <summary>
        /// Uploads the compressed workflow file for the workflow's current version.
        /// </summary>
        public static async Task UploadToHub(NordeRia.Library.Workflow Workflow, bool IncludeVersions)
        {
            string content = Workflow.GenerateFileContent(0, IncludeVersions).Compress();

            using (IAmazonS3 s3 = new AmazonS3Client(RegionEndpoint.USEast1))
                await s3.PutObjectAsync(new PutObjectRequest() { BucketName = BucketName, Key = DocumentKey(Workflow.HubId, Workflow.Version, Workflow.Name), ContentBody = content });
        }

        /// <summary>
        /// Downloads a version's workflow file and returns where it was saved, or null on any error.
        /// </summary>
        public static async Task<string> DownloadHPAC(int HubId, string Version, string Name)
        {
            try
            {
                string key = DocumentKey(HubId, Version, Name);
                string localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TempFiles", key);
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));

                using (IAmazonS3 s3 = new AmazonS3Client(RegionEndpoint.USEast1))
                using (GetObjectResponse response = await s3.GetObjectAsync(BucketName, key))
                using (Stream file = File.Create(localPath))
                    await response.ResponseStream.CopyToAsync(file);

                return localPath;
            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "Hub: failed to download workflow version {Version} of {HubId}", Version, HubId);
                return null;
            }
        }

        /// <summary>
        /// Characters that can't stand in a file name are dropped from the name, as TorleVex does.
        /// </summary>
        static string DocumentKey(int HubId, string Version, string Name)
        {
            string safeName = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).Aggregate(Name ?? string.Empty, (name, c) => name.Replace(c.ToString(), string.Empty));
            return string.Format("RobotDocumentation/{0}/{1}/{2}.hpac", HubId, Version, safeName);
        }

        static T Post<T>(string Method, string SQL, params string[] SqlParams)
        {
            return DataStore.PostAsync<T>(new PostBody() { Method = Method, SQL = SQL, SqlParams = SqlParams.ToList() }).GetAwaiter().GetResult();
        }
    }
}
