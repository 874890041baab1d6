using System.Threading.Tasks;

namespace TorleVex.Services
{
    // Simple in-memory dummy auth service for local testing.
    public class FakeAuthenticationService : IAuthenticationService
    {
        public Task<bool> LoginAsync(string username, string password)
        {
            // Return true when both inputs are non-empty.
            bool ok = !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password);
            // Whitespace-only usernames or passwords count as empty and fail the login.
            return Task.FromResult(ok);
        }

        public Task LogoutAsync()
        {
            // There is no session state to clear, so this completes at once.
            return Task.CompletedTask;
        }
    }
}
