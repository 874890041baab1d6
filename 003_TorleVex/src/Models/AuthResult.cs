/*
 * Holds the outcome of a login attempt, built through Ok or Fail; init-only properties mean it
 * cannot be altered once created.
 */
namespace TorleVex.Models
{
    public sealed class AuthResult
    {
        public bool Success { get; init; }
        public string Username { get; init; } = "";
        public int UserId { get; init; }
        public string Message { get; init; } = "";
        public bool RequiresPasswordChange { get; init; }
          public bool IsLockedOut { get; init; }
        public bool PasswordExpired { get; init; }

        public static AuthResult Ok(int userId, string username) =>
          new AuthResult { Success = true, UserId = userId, Username = username };
        /// <summary>
        /// A failure can carry several flags at once, e.g. locked and expired together, while
        /// Message stays empty on every Ok result.
        /// </summary>
        public static AuthResult Fail(string message, bool locked = false, bool expired = false, bool requireChange = false) =>
          new AuthResult { Success = false, Message = message, IsLockedOut = locked, PasswordExpired = expired, RequiresPasswordChange = requireChange };
    }
}
