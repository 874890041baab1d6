namespace API.Core.Email.Models
{
    /// <summary>
    ///     Interface IEmailModel
    /// </summary>
    public interface IEmailModel
    {
        /// <summary>
        ///     Gets the HTML body, which is populated from the specified template.
        /// </summary>
        /// <returns>A string that represents this instance.</returns>
        string GetHtmlBody();

        /// <summary>
        ///     Gets the subject.
        /// </summary>
        /// <returns>A string that represents this instance.</returns>
        string GetSubject();
    }
}
