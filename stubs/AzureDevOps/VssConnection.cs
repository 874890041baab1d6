// Stand-in for VssConnection of the Azure DevOps client package (Microsoft.VisualStudio.Services.WebApi).
// The organisation URL names a folder (a file:// URL or a plain path) that the clients keep their data in.
using System;
using Microsoft.VisualStudio.Services.Common;

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection
    {
        private readonly Uri _baseUrl;
        private readonly VssCredentials _credentials;

        public VssConnection(Uri baseUrl, VssCredentials credentials)
        {
            _baseUrl = baseUrl;
            _credentials = credentials;
        }

        public T GetClient<T>() => (T)Activator.CreateInstance(typeof(T), _baseUrl, _credentials);
    }
}
