/*
 * Async login and logout contract; login reports success as a bool.
 */
using System.Threading.Tasks;

namespace TorleVex.Services
{
    public interface IAuthenticationService
    {
        Task<bool> LoginAsync(string username, string password);
        Task LogoutAsync();
    }
}
