/*
 * Reads clients, workflows and document versions from the hub through SQL sent by HubApiClient,
 * and moves document files to and from S3 under keys of the form
 * RobotDocumentation/{hubId}/{version}/{name}.{ext}. Each query method opens and disposes its own
 * HubApiClient and turns rows of string columns into info objects, skipping rows with a missing or
 * non-positive Id. Publishing runs in order: a duplicate-version check, upload of the .hpac and
 * .docx, then an insert into CaptureDocuments that first confirms both files exist in S3.
 * Download, upload and insert must agree on the key layout and on SanitizeFileName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using NordeRia.Library;
using Newtonsoft.Json.Linq;

namespace TorleVex.Services
{
    public sealed class HubService
    {
        private readonly HubApiOptions _options;
        private readonly HubStorageOptions _storage;
        private readonly IHubUserContext? _userContext;

        /// <summary>
        /// Any option left null gets a default instance; the user context may stay null, and then
        /// publishing without a userId leaves CreatedBy out.
        /// </summary>
        public HubService(HubApiOptions? options = null, HubStorageOptions? storage = null, IHubUserContext? userContext = null)
        {
            _options = options ?? new HubApiOptions();
            _storage = storage ?? new HubStorageOptions();
            _userContext = userContext;
        }

        /// <summary>
        /// Null when no user context was passed in.
        /// </summary>
        public int? CurrentUserId => _userContext?.CurrentUserId;


        // Get all clients and determine if they have any workflows. Only show clients that have workflows that aren't hidden.
        public async Task<IReadOnlyList<HubClientInfo>> GetAuthorizedClientsAsync()
        {
            var result = new List<HubClientInfo>();
            // Deleted clients are excluded as well; rows come back sorted by Name and the list
            // keeps that order.
            string sql = "SELECT Id, Name FROM Clients WITH (NOLOCK) " +
                     "WHERE IsDeleted=0 " +
                     "AND (SELECT COUNT(1) FROM DeliveryWorkflows WITH (NOLOCK) " +
                          "WHERE DeliveryWorkflows.ClientId=Clients.Id AND DeliveryWorkflows.IsHidden=0) " +
                          "> 0 " +
                          "ORDER BY Name ASC;";
            using var api = new HubApiClient(_options);
            var rows = await api.SelectAsync(sql).ConfigureAwait(false);
            // A null result from SelectAsync counts as no rows, giving an empty list rather than
            // an exception.
            if (rows == null) return result;
            foreach (var r in rows)
            {
                if (r == null) continue;
                // Rows whose Id is missing, non-numeric or not above zero are dropped; a missing
                // Name becomes an empty string.
                if (r.TryGetValue("Id", out var idStr) && int.TryParse(idStr, out var id) && id > 0)
                {
                    r.TryGetValue("Name", out var name);
                    result.Add(new HubClientInfo { Id = id, Name = name ?? string.Empty });
                }
            }
            return result;
        }

        // Get all workflows for a given client. Only show workflows that aren't hidden.
        public async Task<IReadOnlyList<HubWorkflowInfo>> GetWorkflowsForClientAsync(int clientId)
        {
            var result = new List<HubWorkflowInfo>();
            // clientId is an int, so it goes in as a plain number; workflows with Status 5 are
            // left out along with hidden ones, and WorkflowId is aliased to Id so the same row
            // parsing applies.
            string sql = $"SELECT WorkflowId AS Id, Name FROM DeliveryWorkflows WITH (NOLOCK) " +
                         $"WHERE IsHidden=0 AND Status != 5 AND ClientId={clientId} ORDER BY Name ASC;";
            using var api = new HubApiClient(_options);
            var rows = await api.SelectAsync(sql).ConfigureAwait(false);
            if (rows == null) return result;
            foreach (var r in rows)
            {
                if (r == null) continue;
                if (r.TryGetValue("Id", out var idStr) && int.TryParse(idStr, out var id) && id > 0)
                {
                    r.TryGetValue("Name", out var name);
                    result.Add(new HubWorkflowInfo { Id = id, Name = name ?? string.Empty });
                }
            }
            return result;
        }

        // Get all documents for a given workflow.
        public async Task<IReadOnlyList<HubDocumentInfo>> GetDocumentInfosForWorkflowAsync(int hubWorkflowId)
        {
            var result = new List<HubDocumentInfo>();

            // RobotId is matched against the hub workflow id; newest CreatedDate comes first and
            // the result list keeps that order.
            string sql = "SELECT Name, Version, CreatedDate, IsPublished, Comments, " +
                         "CreatedBy, PublishedDate, PublishedBy FROM CaptureDocuments WITH (NOLOCK) " +
                         $"WHERE RobotId = {hubWorkflowId} " +
                         "ORDER BY CreatedDate DESC;";

            using var api = new HubApiClient(_options);
            var rows = await api.SelectAsync(sql).ConfigureAwait(false);
            if (rows == null) return result;

            // Collect all author ids so we can resolve them with a single Users query.
            var authorIds = new HashSet<int>();

            foreach (var r in rows)
            {
                if (r == null) continue;

                r.TryGetValue("Name", out var name);
                r.TryGetValue("Version", out var version);
                r.TryGetValue("CreatedDate", out var createdStr);
                r.TryGetValue("IsPublished", out var publishedStr);
                r.TryGetValue("Comments", out var comments);
                r.TryGetValue("CreatedBy", out var createdByStr);
                r.TryGetValue("PublishedDate", out var pubDateStr);
                r.TryGetValue("PublishedBy", out var publishedByStr);

                // Rows without a Version are skipped entirely, so their author ids are not
                // collected either.
                if (!string.IsNullOrWhiteSpace(version))
                {
                    int? createdId = null;
                    // Only positive ids are kept; a blank or unparsable CreatedBy leaves
                    // CreatedById null and adds nothing to the lookup set.
                    if (int.TryParse(createdByStr, out var cId) && cId > 0)
                    {
                        createdId = cId;
                        authorIds.Add(cId);
                    }

                    int? publishedById = null;
                    if (int.TryParse(publishedByStr, out var pId) && pId > 0)
                    {
                        publishedById = pId;
                        authorIds.Add(pId);
                    }

                    // IsPublished accepts "1" or "true" in any case and treats anything else, null
                    // included, as false; an unparsable CreatedDate becomes DateTime.MinValue,
                    // while an unparsable PublishedDate becomes null.
                    var dto = new HubDocumentInfo
                    {
                        Name = name ?? string.Empty,
                        Version = version ?? string.Empty,
                        CreatedDate = DateTime.TryParse(createdStr, out var c) ? c : default,
                        IsPublished = string.Equals(publishedStr, "1", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(publishedStr, "true", StringComparison.OrdinalIgnoreCase),
                        Comments = comments,
                        CreatedById = createdId,
                        PublishedDate = DateTime.TryParse(pubDateStr, out var pubDate) ? pubDate : null,
                        PublishedById = publishedById,
                    };

                    result.Add(dto);
                }
            }
            // Returning here skips the Users query when no row had a version.
            if (result.Count == 0) 
                return result;

                // Resolve every author id in one round-trip instead of N+1 queries.
            if (authorIds.Count > 0)
            {
                var nameMap = await TryResolveAuthorsSafeAsync(authorIds).ConfigureAwait(false);

                foreach (var doc in result)
                {
                    // Ids the Users lookup did not return leave the name properties as they were.
                    if (doc.CreatedById is int cId && nameMap.TryGetValue(cId, out var cName))
                        doc.CreatedByName = cName;
                    if (doc.PublishedById is int pId && nameMap.TryGetValue(pId, out var pName))
                        doc.PublishedByName = pName;
                }
            }

            return result;
        }

        // Check whether a given exception, or one of its inner exceptions, is the
        // "Cannot deserialize the current JSON object ... because the type requires a
        // JSON array" error that fires when the API returns a single
        // object instead of an array.
        private static bool LooksLikeArrayVsObjectError(Exception ex)
        {
            // Walks the exception and every InnerException; both phrases must appear in the same
            // message for a match.
            for (var current = ex; current != null; current = current.InnerException)
            {
                var msg = current.Message ?? string.Empty;

                var hasObjectPhrase = msg.IndexOf(
                    "Cannot deserialize the current JSON object",
                    StringComparison.OrdinalIgnoreCase) >= 0;

                var hasArrayPhrase = msg.IndexOf(
                    "because the type requires a JSON array",
                    StringComparison.OrdinalIgnoreCase) >= 0;

                if (hasObjectPhrase && hasArrayPhrase)
                    return true;
            }

            return false;
        }

        // Bulk-resolves a set of user ids into display names, chunking the request into
        // batches of 900 ids. Array-vs-object deserialization errors for a batch are
        // skipped; a partial / empty map is acceptable here because the
        // caller treats author names as best-effort metadata.
        private async Task<Dictionary<int, string>> TryResolveAuthorsSafeAsync(HashSet<int> authorIds)
        {
            var result = new Dictionary<int, string>();

            // Empty or null input returns an empty map without opening a client.
            if (authorIds == null || authorIds.Count == 0)
                return result;

            using var api = new HubApiClient(_options);

            // Example: 2000 ids go out as three queries of 900, 900 and 200 ids, at offsets 0, 900
            // and 1800.
            var pending = new List<int>(authorIds);
            const int chunkSize = 900;

            for (int offset = 0; offset < pending.Count; offset += chunkSize)
            {
                // The count shrinks for the last batch, so offset plus count never passes the end
                // of the list.
                var batch = pending.GetRange(offset, Math.Min(chunkSize, pending.Count - offset));
                var idList = string.Join(",", batch);
                string sql = $"SELECT Id, Name FROM Users WITH (NOLOCK) WHERE Id IN ({idList});";

                List<Dictionary<string, string>>? rows = null;
                try
                {
                    rows = await api.SelectAsync(sql).ConfigureAwait(false);
                }
                catch (Exception ex) when (LooksLikeArrayVsObjectError(ex))
                {
                    rows = null;
                }

                if (rows == null) continue;

                foreach (var r in rows)
                {
                    if (r == null) continue;
                    if (r.TryGetValue("Id", out var idStr) && int.TryParse(idStr, out var id))
                    {
                        r.TryGetValue("Name", out var name);
                        // A later row with the same Id overwrites the earlier name; a missing Name
                        // maps to an empty string.
                        result[id] = name ?? string.Empty;
                    }
                }
            }

            return result;
        }

        // Downloads a specific document version for a given workflow.
        public async Task<bool> DownloadWorkflowDocumentAsync(int hubWorkflowId, string version, string name, string destinationPath)
        {
            // Argument checks throw before any S3 call; blank strings are rejected with
            // ArgumentNullException too.
            if (hubWorkflowId <= 0) throw new ArgumentOutOfRangeException(nameof(hubWorkflowId));
            if (string.IsNullOrWhiteSpace(version)) throw new ArgumentNullException(nameof(version));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
            if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentNullException(nameof(destinationPath));

            var safeName = SanitizeFileName(name);
            // Must match the key UploadWorkflowArtifactsAsync writes: name "a:b" with version "1"
            // gives RobotDocumentation/{id}/1/ab.docx on both sides.
            var key = $"RobotDocumentation/{hubWorkflowId}/{version}/{safeName}.docx";

            using var s3 = CreateS3Client();
            var transfer = new TransferUtility(s3);
            try
            {
                await transfer.DownloadAsync(destinationPath, _storage.BucketName, key).ConfigureAwait(false);
                return true;
            }
            catch
            {
                // Any failure, a missing key included, comes back as false with no detail.
                return false;
            }
        }

        // Gets the latest version of a document for a given workflow.
        public async Task<string?> GetLatestDocumentVersionAsync(int hubWorkflowId)
        {
            using var api = new HubApiClient(_options);
            string sql = $"SELECT TOP 1 Version FROM CaptureDocuments WITH (NOLOCK) " +
                         $"WHERE RobotId = {hubWorkflowId} " +
                         $"ORDER BY CreatedDate DESC;";
            var rows = await api.SelectAsync(sql).ConfigureAwait(false);

            // No row and a blank Version both give null, so callers cannot tell them apart.
            if (rows != null && rows.Count > 0 &&
                rows[0].TryGetValue("Version", out var ver) &&
                !string.IsNullOrWhiteSpace(ver))
            {
                return ver;
            }

            return null;
        }

        // Gets the next version number for a given workflow based on the latest version date. If no documents exist, returns today's date with .000 suffix.
        public async Task<string> GetNextVersionAsync(int hubWorkflowId)
        {
            using var api = new HubApiClient(_options);

            string sql = $"SELECT TOP 1 Version FROM CaptureDocuments " +
                         $"WHERE RobotId = {hubWorkflowId} " +
                         $"ORDER BY CreatedDate DESC";
            var rows = await api.SelectAsync(sql).ConfigureAwait(false);

            // Versions take the form yy.MM.dd.nnn from the local date. If today formats as D and
            // the newest version is D.007, the result is D.008; a newest version from another day,
            // or no documents at all, gives D.000.
            var today = DateTime.Now.ToString("yy.MM.dd");
            if (rows == null || rows.Count == 0)
            {
                return $"{today}.000";
            }

            // The newest version is picked by CreatedDate, not by comparing version strings.
            var latest = rows[0]["Version"]; // e.g. "25.12.02.002"

            // If version date matches today, increment the last segment; otherwise reset to .000
            if (!latest.StartsWith(today))
            {
                return $"{today}.000";
            }

            // latest format: yy.MM.dd.nnn
            var parts = latest.Split('.');
            int num = 0;
            // A version without four dot-separated parts, or with a non-numeric last part, leaves
            // num at 0, so the result is D.001; past 999 the format widens, e.g. D.1000.
            if (parts.Length == 4)
            {
                int.TryParse(parts[3], out num);
            }
            num++; // increment
            return $"{today}.{num:000}";
        }

        // Publish an VELTAVEX document to the hub: uploads .docx and .hpac to S3 and inserts record into CaptureDocuments.
        // If includeVersions is true, previous versions will be included in the .hpac.
        public async Task<bool> PublishWorkflowAsync(Workflow workflow, string comments, int userId, bool includeVersions = false, string? sourceDocxPath = null)
        {
            if (workflow == null) throw new ArgumentNullException(nameof(workflow));
            if (workflow.HubId <= 0)
                throw new InvalidOperationException("Workflow.HubId must be set before publishing.");

            // A version the hub already records is refused here, before its S3 files are
            // uploaded over; the insert below would refuse it too.
            if ((await GetDocumentInfosForWorkflowAsync(workflow.HubId).ConfigureAwait(false)).Any(d => d.Version == workflow.Version))
                return false;

            // 1) Upload to S3
            await UploadWorkflowArtifactsAsync(workflow, includeVersions, sourceDocxPath).ConfigureAwait(false);

            // 2) Insert DB row
            var effectiveUserId = userId > 0 ? userId : (_userContext?.CurrentUserId ?? -1);
            // An explicit positive userId wins, then the context's user, else -1, which makes the
            // insert leave CreatedBy out; an exception from the upload propagates, so no row is
            // inserted then.
            return await InsertCaptureDocumentRecordAsync(workflow, comments, effectiveUserId).ConfigureAwait(false);
        }

        // Uploads the workflow artifacts (.hpac and .docx) to S3. If includeVersions is true, previous versions will be included in the .hpac.
        public async Task UploadWorkflowArtifactsAsync(Workflow workflow, bool includeVersions, string? sourceDocxPath)
        {
            if (workflow == null) throw new ArgumentNullException(nameof(workflow));
            // The .docx is uploaded straight from this path, so it must be the file the caller
            // chose; the check runs before any temp file is written.
            if (string.IsNullOrWhiteSpace(sourceDocxPath) || !File.Exists(sourceDocxPath))
                throw new InvalidOperationException("Source .docx file path was not provided or does not exist. Pass the originally selected .docx path to avoid Word automation.");

            // 1) Save to LocalAppData/TempFiles
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var outDir = Path.Combine(localAppData, "TempFiles");
            Directory.CreateDirectory(outDir);

            // The temp .hpac takes the sanitized workflow name, the same name used in the S3 keys.
            string safeName = SanitizeFileName(workflow.Name);
            string hpacPath = Path.Combine(outDir, safeName + ".hpac");
            try
            {
                // Build .hpac bytes from current workflow state
                var hpac = workflow.GenerateFileContent(0, includeVersions, true, true, true, true, true, true, true);

                var compressed = Ext.Compress(hpac);
                workflow.AtomicSave(hpacPath, compressed);

                using var s3 = CreateS3Client();
                var transfer = new TransferUtility(s3);

                // Shared by both uploads; it must equal the prefix that
                // InsertCaptureDocumentRecordAsync and DownloadWorkflowDocumentAsync rebuild from
                // HubId, Version and the sanitized name.
                string prefix = $"RobotDocumentation/{workflow.HubId}/{workflow.Version}";

                // Upload .hpac
                await transfer.UploadAsync(hpacPath, _storage.BucketName, prefix + "/" + safeName + ".hpac").ConfigureAwait(false);

                // 2) Upload Word .docx using the caller-provided source path instead of
                // reconstructing it through Word automation.
                await transfer.UploadAsync(
                    sourceDocxPath!,
                    _storage.BucketName,
                    prefix + "/" + safeName + ".docx").ConfigureAwait(false);
            }
            finally
            {
                // Runs whether or not the uploads succeed, so the local .hpac does not outlive the
                // call; a failed delete is only written to the console.
                TryDelete(hpacPath);
            }
        }

        // Inserts a record into the CaptureDocuments table for the uploaded files. This should only be called after files have been successfully uploaded to S3.
        public async Task<bool> InsertCaptureDocumentRecordAsync(Workflow workflow, string comments, int userId = -1)
        {
            if (workflow == null) throw new ArgumentNullException(nameof(workflow));
            // Sanitized as on upload, so the keys checked are the ones written.
            string safeName = SanitizeFileName(workflow.Name);

            // Check if the files were uploaded successfully before inserting a record
            bool success = true;
            // Both objects must exist; the loop stops at the first missing key.
            var s3Keys = new[]
            {
                $"RobotDocumentation/{workflow.HubId}/{workflow.Version}/{safeName}.docx",
                $"RobotDocumentation/{workflow.HubId}/{workflow.Version}/{safeName}.hpac"
            };
            using (var s3 = CreateS3Client())
            {

                foreach (var key in s3Keys)
                {
                    if (!await FileExistsInS3Async(s3, _storage.BucketName, key).ConfigureAwait(false))
                    {
                        success = false;
                        break;
                    }
                }
            }
            if (!success)
            {
                return false;
            }

            using var db = new HubApiClient(_options);

            // A second guard against duplicates: a row with the same RobotId and Version makes the
            // method return false without inserting.
            string existsSql = $"SELECT CaptureDocumentId FROM CaptureDocuments WHERE RobotId = {workflow.HubId} AND Version = '{EscapeSql(workflow.Version)}';";
            var existsResult = await db.SelectAsync(existsSql).ConfigureAwait(false);

            if (existsResult != null && existsResult.Count > 0)
            {
                return false;
            }

            // With a non-positive userId the CreatedBy column is left out of the insert.
            string insertSql = userId > 0 ?
                $"INSERT INTO CaptureDocuments (RobotId, Name, Version, Comments, CreatedBy, ComplexityIndex) " +
                $"VALUES ({workflow.HubId}, '{EscapeSql(workflow.Name)}', '{EscapeSql(workflow.Version)}', '{EscapeSql(comments)}', {userId}, {workflow.ComplexityIndex});"
                : $"INSERT INTO CaptureDocuments (RobotId, Name, Version, Comments, ComplexityIndex) " +
                $"VALUES ({workflow.HubId}, '{EscapeSql(workflow.Name)}', '{EscapeSql(workflow.Version)}', '{EscapeSql(comments)}', {workflow.ComplexityIndex});";

            await ExecuteSqlAsync(db, insertSql).ConfigureAwait(false);
            // True means the insert was sent; the number of affected rows is not checked.
            return true;
        }


        // S3 helpers

        private IAmazonS3 CreateS3Client()
        {
            // Each call builds a new client from the configured key pair and region, and callers
            // dispose it.
            var credentials = new BasicAWSCredentials(_storage.AccessKeyId, _storage.SecretAccessKey);
            return new AmazonS3Client(credentials, _storage.Region);
        }

        private static async Task<bool> FileExistsInS3Async(IAmazonS3 s3, string bucket, string key)
        {
            try
            {
                var metaResponse = await s3.GetObjectMetadataAsync(new GetObjectMetadataRequest
                {
                    BucketName = bucket,
                    Key = key,
                });
                // A 404 becomes false; any other S3 error propagates to the caller.
                return metaResponse.HttpStatusCode == HttpStatusCode.OK;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }


        // Helper methods

        private static string SanitizeFileName(string name)
        {
            // Null becomes an empty string, so a null name yields keys ending in "/.docx".
            var safe = name ?? string.Empty;
            // Characters are removed, not replaced: "Q1/Q2 Report" becomes "Q1Q2 Report" on
            // Windows.
            foreach (var c in Path.GetInvalidFileNameChars())
                safe = safe.Replace(c.ToString(), string.Empty);
            foreach (var c in Path.GetInvalidPathChars())
                safe = safe.Replace(c.ToString(), string.Empty);
            return safe;
        }

        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); }
            catch { Console.WriteLine("Failed to delete"); }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its SQL literal: "it's" becomes
        /// "it''s".
        /// </summary>
        private static string EscapeSql(string s) => (s ?? string.Empty).Replace("'", "''");

        // Execute SQL via HubApiClient (fallback to SelectAsync if ExecuteAsync is not available)
        private static async Task ExecuteSqlAsync(HubApiClient api, string sql)
        {
            // Looks up a public instance ExecuteAsync taking one string by reflection; its return
            // value is cast to Task and awaited, so such a method must return a Task.
            var method = api.GetType().GetMethod("ExecuteAsync", new[] { typeof(string) });
            if (method != null)
            {
                // Prefer an explicit ExecuteAsync(string) on HubApiClient if available
                var task = (Task)method.Invoke(api, new object?[] { sql })!;
                await task.ConfigureAwait(false);
                return;
            }

            // Fallback: use SELECT path
            await api.SelectAsync(sql).ConfigureAwait(false);
        }
    }
}
