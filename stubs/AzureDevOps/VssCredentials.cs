// Stand-in for the credential types of the Azure DevOps client package (Microsoft.VisualStudio.Services.Common),
// which the NuGet mirror does not serve. The folder store in WorkItemTrackingHttpClient has no accounts, so the
// credential is carried with the connection and not checked.
namespace Microsoft.VisualStudio.Services.Common
{
    public abstract class VssCredentials
    {
        public string UserName { get; }
        public string Password { get; }

        protected VssCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }

    public sealed class VssBasicCredential : VssCredentials
    {
        public VssBasicCredential(string userName, string password) : base(userName, password)
        {
        }
    }
}
