using API.Core.Email.Models;
using System.Threading.Tasks;

namespace API.Core.Email
{
    /// <summary>
    ///     Interface IEmailService
    /// </summary>
    public interface IEmailService
    {
        /// <summary>
        ///     Sends an email using the information provided from the <see cref="IEmailModel" />.
        /// </summary>
        /// <param name="to">To.</param>
        /// <param name="message">The message.</param>
        /// <returns>Task.</returns>
        Task SendEmail(string to, IEmailModel message);
    }
}
