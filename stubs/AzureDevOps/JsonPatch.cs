// Stand-in for the JSON Patch types of the Azure DevOps client package
// (Microsoft.VisualStudio.Services.WebApi.Patch and .Patch.Json): the document a work item is created or updated with.
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation
    {
        Add
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        public Operation Operation { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}
