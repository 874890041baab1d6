// Stand-in for WorkItemTrackingHttpClient of the Azure DevOps client package
// (Microsoft.TeamFoundation.WorkItemTracking.WebApi). There is no Azure DevOps here: work items are kept as JSON files
// in <organisation folder>/workitems/<id>.json and attachments as files in <organisation folder>/attachments/<guid>/,
// so a run can read back what was filed. WIQL is answered for AND-joined conditions of the forms
// [Field] = '...', [Field] IN ('...', ...) and [Field] CONTAINS '...', with an optional ORDER BY [Field] ASC|DESC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient
    {
        private static readonly object StoreLock = new object();
        private static readonly Regex Condition = new Regex(
            @"\[(?<field>[^\]]+)\]\s*(?<op>=|IN|CONTAINS)\s*(?<value>'(?:[^']|'')*'|\((?:\s*'(?:[^']|'')*'\s*,?)*\))",
            RegexOptions.IgnoreCase);
        private static readonly Regex Quoted = new Regex(@"'((?:[^']|'')*)'");
        private static readonly Regex OrderBy = new Regex(@"ORDER\s+BY\s+\[(?<field>[^\]]+)\](?:\s+(?<dir>ASC|DESC))?", RegexOptions.IgnoreCase);

        private readonly string _workItemsDir;
        private readonly string _attachmentsDir;
        private readonly string _root;

        // The folder store has no accounts, so the credentials are not checked.
        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials)
        {
            // Only a file URI is accepted, where the library's client takes the organisation's
            // HTTPS address.
            if (!baseUrl.IsFile)
                throw new NotSupportedException($"The Azure DevOps stand-in keeps its data in a folder; '{baseUrl}' names none.");
            _root = baseUrl.LocalPath;
            _workItemsDir = Path.Combine(_root, "workitems");
            _attachmentsDir = Path.Combine(_root, "attachments");
        }

        public Task<WorkItem> CreateWorkItemAsync(JsonPatchDocument document, string project, string type)
        {
            lock (StoreLock)
            {
                Directory.CreateDirectory(_workItemsDir);
                int id = Directory.GetFiles(_workItemsDir, "*.json")
                                  .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0)
                                  .DefaultIfEmpty(0).Max() + 1;
                var wi = new WorkItem { Id = id, Relations = new List<WorkItemRelation>() };
                wi.Fields["System.Id"] = id;
                wi.Fields["System.TeamProject"] = project;
                wi.Fields["System.WorkItemType"] = type;
                wi.Fields["System.CreatedDate"] = DateTime.UtcNow.ToString("O");
                Apply(wi, document);
                return Task.FromResult(wi);
            }
        }

        public Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id)
        {
            lock (StoreLock)
            {
                var wi = Load(id);
                Apply(wi, document);
                return Task.FromResult(wi);
            }
        }

        public Task<WorkItem> GetWorkItemAsync(int id, WorkItemExpand? expand = null)
        {
            lock (StoreLock)
            {
                var wi = Load(id);
                if (expand != WorkItemExpand.Relations)
                    wi.Relations = null;
                return Task.FromResult(wi);
            }
        }

        public Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql)
        {
            var query = wiql.Query;
            int where = query.IndexOf("WHERE", StringComparison.OrdinalIgnoreCase);
            var order = OrderBy.Match(query);
            string whereClause = where < 0 ? "" : query.Substring(where + 5, (order.Success ? order.Index : query.Length) - where - 5);
            var conditions = Condition.Matches(whereClause).Cast<Match>().ToList();

            IEnumerable<WorkItem> items;
            lock (StoreLock)
            {
                items = Directory.Exists(_workItemsDir)
                    ? Directory.GetFiles(_workItemsDir, "*.json").Select(f => Load(int.Parse(Path.GetFileNameWithoutExtension(f)))).ToList()
                    : new List<WorkItem>();
            }
            items = items.Where(wi => conditions.All(c => Matches(wi, c)));
            if (order.Success)
            {
                Func<WorkItem, string> key = wi => FieldText(wi, order.Groups["field"].Value);
                // Ordering compares the field text ordinally, so 10 sorts before 9; Azure DevOps
                // orders numeric fields by value.
                items = string.Equals(order.Groups["dir"].Value, "DESC", StringComparison.OrdinalIgnoreCase)
                    ? items.OrderByDescending(key, StringComparer.Ordinal)
                    : items.OrderBy(key, StringComparer.Ordinal);
            }
            return Task.FromResult(new WorkItemQueryResult
            {
                WorkItems = items.Select(wi => new WorkItemReference { Id = wi.Id.GetValueOrDefault() }).ToList()
            });
        }

        public async Task<AttachmentReference> CreateAttachmentAsync(string fileName)
        {
            var dir = Path.Combine(_attachmentsDir, Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var stored = Path.Combine(dir, Path.GetFileName(fileName));
            using (var source = File.OpenRead(fileName))
            using (var target = File.Create(stored))
            {
                await source.CopyToAsync(target);
            }
            // The reference is the file URI of the stored copy, where the service gives an
            // attachment URL of its own.
            return new AttachmentReference { Url = new Uri(stored).AbsoluteUri };
        }

        public Task<WorkItemClassificationNode> GetClassificationNodeAsync(string project, TreeStructureGroup structureGroup, string path)
        {
            var dir = Path.Combine(new[] { _root, project, structureGroup.ToString() }
                .Concat((path ?? "").Split('\\', StringSplitOptions.RemoveEmptyEntries)).ToArray());
            if (!Directory.Exists(dir))
                throw new DirectoryNotFoundException($"Classification node '{path}' does not exist in project '{project}'.");
            return Task.FromResult(new WorkItemClassificationNode { Name = Path.GetFileName(dir) });
        }

        private void Apply(WorkItem wi, JsonPatchDocument document)
        {
            foreach (var op in document)
            {
                if (op.Path.StartsWith("/fields/", StringComparison.Ordinal))
                {
                    wi.Fields[op.Path.Substring("/fields/".Length)] = op.Value;
                }
                else if (op.Path == "/relations/-")
                {
                    var value = JsonSerializer.SerializeToElement(op.Value);
                    var relation = new WorkItemRelation
                    {
                        Rel = value.GetProperty("rel").GetString(),
                        Url = value.GetProperty("url").GetString(),
                        Attributes = value.TryGetProperty("attributes", out var a) ? ToDictionary(a) : new Dictionary<string, object>()
                    };
                    // The service names an attached file after the upload it points at.
                    if (relation.Rel == "AttachedFile")
                        relation.Attributes["name"] = Path.GetFileName(new Uri(relation.Url).LocalPath);
                    wi.Relations.Add(relation);
                }
                else
                {
                    throw new ArgumentException($"Unsupported patch path '{op.Path}'.");
                }
            }
            wi.Fields["System.ChangedDate"] = DateTime.UtcNow.ToString("O");
            File.WriteAllText(ItemPath(wi.Id.GetValueOrDefault()), JsonSerializer.Serialize(wi, new JsonSerializerOptions { WriteIndented = true }));
        }

        private WorkItem Load(int id)
        {
            var path = ItemPath(id);
            if (!File.Exists(path))
                throw new InvalidOperationException($"Work item {id} does not exist.");
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            return new WorkItem
            {
                Id = root.GetProperty("Id").GetInt32(),
                Fields = ToDictionary(root.GetProperty("Fields")),
                Relations = root.GetProperty("Relations").EnumerateArray().Select(r => new WorkItemRelation
                {
                    Rel = r.GetProperty("Rel").GetString(),
                    Url = r.GetProperty("Url").GetString(),
                    Attributes = ToDictionary(r.GetProperty("Attributes"))
                }).ToList()
            };
        }

        private string ItemPath(int id) => Path.Combine(_workItemsDir, id + ".json");

        private static IDictionary<string, object> ToDictionary(JsonElement element) =>
            element.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString(),
                JsonValueKind.Number => p.Value.TryGetInt32(out var i) ? i : (object)p.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => (object)p.Value.GetRawText()
            });

        private static string FieldText(WorkItem wi, string field) =>
            wi.Fields.TryGetValue(field, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";

        private static bool Matches(WorkItem wi, Match condition)
        {
            var field = condition.Groups["field"].Value;
            var actual = FieldText(wi, field);
            var values = Quoted.Matches(condition.Groups["value"].Value).Cast<Match>().Select(m => m.Groups[1].Value.Replace("''", "'"));
            switch (condition.Groups["op"].Value.ToUpperInvariant())
            {
                case "CONTAINS":
                    var wanted = values.Single();
                    // Tags are matched whole, one tag of the ';'-separated list at a time.
                    return field.Equals("System.Tags", StringComparison.OrdinalIgnoreCase)
                        ? actual.Split(';').Any(t => t.Trim().Equals(wanted, StringComparison.OrdinalIgnoreCase))
                        : actual.Contains(wanted, StringComparison.OrdinalIgnoreCase);
                default:
                    return values.Any(v => v.Equals(actual, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
