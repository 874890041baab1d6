using System.IO;
using System.Net;
using System.Reflection;

namespace API.Core.Email.Models
{
    /// <summary>
    ///     Class    ComplexityAlertEmail.
    ///     Implements the <see cref="IEmailModel" />
    /// </summary>
    /// <seealso cref="IEmailModel" />
    public class ComplexityAlertEmail : IEmailModel
    {
        private readonly string _email;
        private readonly string _name;
        private readonly string _message;
        private readonly string _contactNumber;
        private readonly string _userName;
        private readonly string _veltavexName;

        /// <summary>
        /// Fixed subject returned by GetSubject regardless of content.
        /// </summary>
        private readonly string _subject = "Capture - Complexity Alert";
        /// <summary>
        /// Resolved against the assembly's folder, not the working directory, so the template must
        /// be deployed beside the DLL.
        /// </summary>
        private readonly string _template = "./Models/Templates/ComplexityAlert.html";

        private readonly string _nameTag = "#name";
        private readonly string _emailTag = "#email";
        private readonly string _messageTag = "#message";
        private readonly string _contactNumberTag = "#contactNumber";
        private readonly string _userNameTag = "#userName";
        private readonly string _veltavexNameTag = "#veltavexName";

        /// <summary>
        ///     Initializes a new instance of the <see cref="ComplexityAlertEmail" /> class.
        /// </summary>
        /// <param name="userEmail">userEmail</param>
        /// <param name="name">Name</param>
        /// <param name="userMessage">userMessage</param>
        /// <param name="contactNumber">contactNumber</param>
        /// <param name="veltavexName">veltavexName</param>
        /// <param name="userName">userName</param>
        public ComplexityAlertEmail(string userEmail, string name, string userMessage, string contactNumber, string userName, string veltavexName)
        {
            _email = userEmail;
            _name = name;
            _message = userMessage;
            _contactNumber = contactNumber;
            _userName = userName;
            _veltavexName = veltavexName;
        }

        /// <summary>
        ///     Gets the HTML body, which is populated from the specified template.
        /// </summary>
        /// <returns>A string that represents this instance.</returns>
        public string GetHtmlBody()
        {
            var output = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),_template));

            // Every value is HTML-encoded before insertion, so user text cannot inject markup.
            // Replace is plain substring matching, so a tag that is a prefix of another would
            // be hit too, and the order of the calls decides which wins.
            return output.Replace(_emailTag, WebUtility.HtmlEncode(_email)).Replace(_nameTag, WebUtility.HtmlEncode(_name)).Replace(_messageTag, WebUtility.HtmlEncode(_message)).Replace(_contactNumberTag, WebUtility.HtmlEncode(_contactNumber)).Replace(_userNameTag, WebUtility.HtmlEncode(_userName)).Replace(_veltavexNameTag, WebUtility.HtmlEncode(_veltavexName));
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
