/*
 * Defines three states named logged out, logged in and expired.
 */
namespace TorleVex.Models
{
    public enum AppState
    {
        LoggedOut,
        LoggedIn,
        Expired
    }
}
