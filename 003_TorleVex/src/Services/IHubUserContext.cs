/*
 * Exposes a read-only current user id that may be null.
 */
namespace TorleVex.Services
{
    public interface IHubUserContext
    {
        int? CurrentUserId { get; }
    }
}
