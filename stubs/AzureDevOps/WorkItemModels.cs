// Stand-in for the work item models of the Azure DevOps client package
// (Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models), as WorkItemTrackingHttpClient fills them from its folder.
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    /// <summary>
    /// Only Relations here; the library's enum also has None, Fields, Links and All.
    /// </summary>
    public enum WorkItemExpand
    {
        Relations
    }

    public enum TreeStructureGroup
    {
        Iterations
    }

    public class WorkItem
    {
        public int? Id { get; set; }
        public IDictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();
        public IList<WorkItemRelation> Relations { get; set; }
    }

    public class WorkItemRelation
    {
        public string Rel { get; set; }
        public string Url { get; set; }
        public IDictionary<string, object> Attributes { get; set; }
    }

    public class AttachmentReference
    {
        public string Url { get; set; }
    }

    public class Wiql
    {
        public string Query { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }
    }

    public class WorkItemQueryResult
    {
        public IEnumerable<WorkItemReference> WorkItems { get; set; }
    }

    public class WorkItemClassificationNode
    {
        public string Name { get; set; }
    }
}
