using System.IO;
using System.Net;
using System.Reflection;

namespace API.Core.Email.Models
{
    /// <summary>
    ///     Class PasswordResetEmail.
    ///     Implements the <see cref="API.Core.Email.Models.IEmailModel" />
    /// </summary>
    /// <seealso cref="API.Core.Email.Models.IEmailModel" />
    public class PasswordResetEmail : IEmailModel
    {
        private readonly string _email;
        private readonly string _url;
        private readonly string _activationCode;

        /// <summary>
        /// Fixed subject returned by GetSubject.
        /// </summary>
        private readonly string _subject = "Service Portal - Password Reset";
        private readonly string _template = "./Models/Templates/PasswordReset.html";

        private readonly string _emailTag = "#UserEmail";
        private readonly string _urlTag = "#PasswordResetUrl";
        private readonly string _activationCodeTag = "#ActivationCode";

        /// <summary>
        ///     Initializes a new instance of the <see cref="PasswordResetEmail" /> class.
        /// </summary>
        /// <param name="email">The email.</param>
        /// <param name="url">The URL.</param>
        /// <param name="activationCode">The activation code.</param>
        public PasswordResetEmail(string email, string url, string activationCode)
        {
            _email = email;
            _url = url;
            _activationCode = activationCode;
        }

        /// <summary>
        ///     Gets the HTML body, which is populated from the specified template.
        /// </summary>
        /// <returns>A string that represents this instance.</returns>
        public string GetHtmlBody()
        {
            // A missing template throws FileNotFoundException here, which propagates to SendEmail
            // and is logged and rethrown there.
            var output = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),_template));

            // The URL is HTML-encoded too, so an ampersand in its query becomes &amp; which
            // browsers decode back inside an href.
            return output.Replace(_emailTag, WebUtility.HtmlEncode(_email)).Replace(_urlTag, WebUtility.HtmlEncode(_url)).Replace(_activationCodeTag, WebUtility.HtmlEncode(_activationCode));
        }

        /// <summary>
        ///     Gets the subject.
        /// </summary>
        /// <returns>A string that represents this instance.</returns>
        public string GetSubject()
        {
            return _subject;
        }
    }
}
