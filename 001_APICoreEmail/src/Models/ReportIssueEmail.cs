using System.IO;
using System.Net;
using System.Reflection;

namespace API.Core.Email.Models
{
    /// <summary>
    ///     Class    ReportIssueEmail.
    ///     Implements the <see cref="IEmailModel" />
    /// </summary>
    /// <seealso cref="IEmailModel" />
    public class ReportIssueEmail : IEmailModel
    {
        private readonly string _email;
        private readonly string _name;
        private readonly string _message;
        private readonly string _contactNumber;
        /// <summary>
        /// Kept as text and inserted as given, so the caller chooses its wording.
        /// </summary>
        private readonly string _isUserLoggedIn;
        private readonly string _userName;
        private readonly string _clientName;

        private readonly string _subject = "Service Portal - Report Issue";
        /// <summary>
        /// Relative to the assembly's folder; must be copied to output under Models/Templates.
        /// </summary>
        private readonly string _template = "./Models/Templates/ReportIssueTemplate.html";

        private readonly string _nameTag = "#name";
        private readonly string _emailTag = "#email";
        private readonly string _messageTag = "#message";
        private readonly string _contactNumberTag = "#contactNumber";
        private readonly string _isUserLoggedInTag = "#isUserLoggedIn";
        private readonly string _userNameTag = "#userName";
        private readonly string _clientNameTag = "#clientName";

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReportIssueEmail" /> class.
        /// </summary>
        /// <param name="userEmail">The email.</param>
        /// <param name="name">Name</param>
        /// <param name="userMessage">The Message.</param>
        /// <param name="contactNumber">The contactNumber.</param>
        /// <param name="isUserLoggedIn">The isUserLoggedIn.</param>
        /// <param name="userName">The userName.</param>
        /// <param name="clientName">The clientName.</param>
        public ReportIssueEmail(string userEmail, string name, string userMessage, string contactNumber, string isUserLoggedIn, string userName, string clientName)
        {
            _email = userEmail;
            _name = name;
            _message = userMessage;
            _contactNumber = contactNumber;
            _isUserLoggedIn = isUserLoggedIn;
            _userName = userName;
            _clientName = clientName;
        }

        /// <summary>
        ///     Gets the HTML body, which is populated from the specified template.
        /// </summary>
        /// <returns>A string that represents this instance.</returns>
        public string GetHtmlBody()
        {
            var output = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _template));

            // Seven placeholders are filled, each HTML-encoded. Tags are matched as raw
            // substrings, so a template token such as #nameX would also be rewritten by the
            // #name replacement.
            return output.Replace(_emailTag, WebUtility.HtmlEncode(_email)).Replace(_nameTag, WebUtility.HtmlEncode(_name)).Replace(_messageTag, WebUtility.HtmlEncode(_message)).Replace(_contactNumberTag, WebUtility.HtmlEncode(_contactNumber)).Replace(_isUserLoggedInTag, WebUtility.HtmlEncode(_isUserLoggedIn)).Replace(_userNameTag, WebUtility.HtmlEncode(_userName)).Replace(_clientNameTag, WebUtility.HtmlEncode(_clientName));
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
