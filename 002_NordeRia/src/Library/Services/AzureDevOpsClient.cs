/*
 * Wraps one work item tracking client for a single Azure DevOps project. It creates Bug work items
 * with a fixed set of field values, finds open bugs by tag through a WIQL query, and updates
 * existing items by appending history, tags, attachment links or an iteration path. Every
 * connection setting is read from app settings when the instance is built, and all calls go
 * through the one client obtained in the constructor. Each update sends a JSON Patch document
 * whose Add operations either set a field or append a relation. Attaching a file takes two calls
 * in order: upload the file, then link the returned reference to a work item.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace NordeRia.Library.Services
{
    public sealed class AzureDevOpsClient
    {
        // Read org/project/paths/PAT from configuration
        private readonly string _orgUrl = ConfigurationManager.AppSettings["AzureDevOps:OrganizationUrl"];
        /// <summary>
        /// Field initializers run before the constructor body, so these values, including the token
        /// read below, are already set when the connection is built. A missing key gives null.
        /// </summary>
        private readonly string _project = ConfigurationManager.AppSettings["AzureDevOps:Project"];
        private readonly string _areaPath = ConfigurationManager.AppSettings["AzureDevOps:AreaPath"];
        private readonly string _iterationPath = ConfigurationManager.AppSettings["AzureDevOps:IterationPath"];
        private readonly string _pat = ConfigurationManager.AppSettings["AzureDevOps:Pat"];

        /// <summary>
        /// Created once per instance and shared by every method; no method replaces it.
        /// </summary>
        private readonly WorkItemTrackingHttpClient _wit;

        public AzureDevOpsClient()
        {
            // The personal access token is passed as the password with an empty user name, which
            // is the form basic authentication takes with a token.
            var creds = new VssBasicCredential(string.Empty, _pat); // PAT basic auth
            // new Uri throws if the organization URL setting is missing or is not an absolute URI,
            // so construction fails before any request is made.
            var conn = new VssConnection(new Uri(_orgUrl), creds);
            _wit = conn.GetClient<WorkItemTrackingHttpClient>();
        }

        /// <summary>
        /// Returns the new item's id, or 0 if the service returns none. Any failure while building
        /// or sending the request comes back as an InvalidOperationException with the original
        /// exception inside.
        /// </summary>
        public async Task<int> CreateBugAsync(string title, string descriptionMarkdown, IEnumerable<string> tags)
        {
            try
            {
                // The title is sent as given and a null description becomes empty. Priority,
                // severity and state are fixed, so every bug created here starts as New at
                // priority 2.
                var patch = new JsonPatchDocument
                {
                    new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/System.Title", Value = title },
                    new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/System.Description", Value = descriptionMarkdown ?? string.Empty }, // HTML or Markdown (if enabled)
                    new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/System.AreaPath", Value = _areaPath },
                    new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Microsoft.VSTS.Common.Priority", Value = 2 },
                    new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Microsoft.VSTS.Common.Severity", Value = "4 - Low" },
                    new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/System.State", Value = "New" }
                };

                // Tags are sent as one semicolon-separated string: ["Crash", "App:1.0"] becomes
                // "Crash;App:1.0". A null or empty sequence joins to nothing, and the tags
                // operation is left out.
                var tagStr = string.Join(";", tags ?? Array.Empty<string>());
                if (!string.IsNullOrWhiteSpace(tagStr))
                    patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/System.Tags", Value = tagStr });

                //custom fields for Melderio, required for creating a bug
                patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Custom.Product", Value = "Healthcare Process Automation" });
                patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Custom.Component", Value = "Other" });
                patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Custom.Found", Value = "Internal" });
                patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Custom.FoundinVersion", Value = "25.2" });
                patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Custom.FoundinRelease", Value = "004" });
                patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Custom.WhereFound", Value = "GA" });
                patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Custom.Client", Value = "The Melderio Corporation" });
                patch.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/fields/Custom.RegulatoryIndicator", Value = "No" });

                // The patch is applied to a new item of type Bug in the configured project, and
                // the call's returned item supplies the id.
                var wi = await _wit.CreateWorkItemAsync(patch, _project, "Bug");
                return wi.Id.GetValueOrDefault();
            }
            catch (Exception e)
            {

                throw new InvalidOperationException("Failed to create bug work item.", e);
            }
        }

        /// <summary>
        /// Returns true only when the service finds an iteration node for the path. A blank path or
        /// any exception, including the node not being found, yields false.
        /// </summary>
        private async Task<bool> IterationPathExistsAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            try
            {
                // Convert "Project\Iteration\Sprint 12" -> "Iterations\Iteration\Sprint 12"
                var parts = path.Split('\\').Skip(1);
                // The first segment is dropped and "Iterations" is put in its place: P\Q becomes
                // Iterations\Q, and a one-segment path P becomes just Iterations.
                var relative = "Iterations" + string.Concat(parts.Select(p => "\\" + p));

                var node = await _wit.GetClassificationNodeAsync(
                    _project,
                    TreeStructureGroup.Iterations,
                    relative    // e.g., "Iterations\Iteration\Sprint 12"
                );

                return node != null;
            }
            catch
            {
                // Swallow and return false; we'll just skip setting it
                return false;
            }
        }

        /// <summary>
        /// Returns the id of the matching open bug that was changed most recently, or null when the
        /// query matches nothing.
        /// </summary>
        public async Task<int?> FindOpenBugByTagAsync(string tag)
        {
            // Single quotes are doubled so that a value like it's stays inside its WIQL string
            // literal as it''s. A null project or tag is interpolated as nothing.
            var safeProject = _project?.Replace("'", "''");
            var safeTag = tag?.Replace("'", "''");
            var wiql = new Wiql
            {
                Query = $@"
SELECT [System.Id] FROM WorkItems
WHERE [System.TeamProject] = '{safeProject}'
AND   [System.WorkItemType] = 'Bug'
AND   [System.State] IN ('New','Active','Committed','Proposed')
AND   [System.Tags] CONTAINS '{safeTag}'
ORDER BY [System.ChangedDate] DESC"
            };

            // The query returns only ids. Because of the descending changed-date order,
            // FirstOrDefault picks the most recently changed bug.
            var result = await _wit.QueryByWiqlAsync(wiql);
            return result.WorkItems?.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Setting System.History with Add posts one new discussion entry on the item instead of
        /// overwriting earlier entries.
        /// </summary>
        public async Task AddHistoryCommentAsync(int workItemId, string comment)
        {
            var patch = new JsonPatchDocument
            {
                new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/System.History",
                    Value = comment
                }
            };
            await _wit.UpdateWorkItemAsync(patch, workItemId);
        }

        // Upload file as a work item attachment (returns AttachmentReference with .Url)
        public async Task<AttachmentReference> UploadAttachmentAsync(string localFilePath)
        {
            // Uploads the file's bytes to the service. The returned reference is tied to no work
            // item until AttachAttachmentAsync links it.
            return await _wit.CreateAttachmentAsync(localFilePath);
        }

        // Link attachment to the work item
        public async Task AttachAttachmentAsync(int workItemId, AttachmentReference attachment, string comment = null)
        {
            // The "/relations/-" path appends one relation to the end of the item's relation list.
            // The AttachedFile type is what GetAttachmentsAsync filters on later, and a null
            // comment falls back to a default text.
            var patch = new JsonPatchDocument
            {
                new JsonPatchOperation
                {
                    Operation = Operation.Add,
                    Path = "/relations/-",
                    Value = new
                    {
                        rel = "AttachedFile",
                        url = attachment.Url,
                        attributes = new { comment = comment ?? "Crash bundle attached" }
                    }
                }
            };

            await _wit.UpdateWorkItemAsync(patch, workItemId);
        }

        public async Task<IReadOnlyList<WorkItemRelation>> GetAttachmentsAsync(int workItemId)
        {
            // Relations are filled in only when requested through the expand option; without it
            // the item's Relations would come back empty.
            var wi = await _wit.GetWorkItemAsync(workItemId, expand: WorkItemExpand.Relations);
            var list = new List<WorkItemRelation>();
            if (wi.Relations != null)
            {
                // The relation type is compared ignoring case. An item with no relations gives an
                // empty list, never null.
                foreach (var rel in wi.Relations.Where(r => string.Equals(r.Rel, "AttachedFile", StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(rel);
                }
            }
            return list;
        }

        /// <summary>
        /// Reads the current tags, merges in the new ones and writes the whole set back, because an
        /// Add on System.Tags replaces the field's value.
        /// </summary>
        public async Task AppendTagsAsync(int workItemId, IEnumerable<string> tagsToAdd)
        {
            var wi = await _wit.GetWorkItemAsync(workItemId);
            var existing = wi.Fields.TryGetValue("System.Tags", out var t) ? t?.ToString() : "";
            // Existing tags are split on ';' and trimmed, and the set ignores case. Existing
            // "Crash; Capture" plus ["crash", "New"] therefore gives three tags: Crash, Capture
            // and New. Added tags are not trimmed.
            var set = new HashSet<string>((existing ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                                          .Select(x => x.Trim()),
                                          StringComparer.OrdinalIgnoreCase);
            foreach (var x in tagsToAdd ?? Array.Empty<string>()) set.Add(x);

            var patch = new JsonPatchDocument
            {
                new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/System.Tags",
                    Value = string.Join(";", set)
                }
            };

            await _wit.UpdateWorkItemAsync(patch, workItemId);
        }

        /// <summary>
        /// Rejects a blank path before sending any request. Otherwise it sets the field exactly as
        /// given, and the service decides whether the path is valid.
        /// </summary>
        public async Task SetIterationPathAsync(int workItemId, string iterationPath)
        {
            if (string.IsNullOrWhiteSpace(iterationPath))
                throw new ArgumentException("Iteration path must be a non-empty string.", nameof(iterationPath));

            var patch = new JsonPatchDocument
            {
                new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/System.IterationPath",
                    Value = iterationPath
                }
            };

            await _wit.UpdateWorkItemAsync(patch, workItemId);
        }

    }
}
