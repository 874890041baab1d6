/*
 * Builds the subject and HTML body of a complexity alert email. The constructor stores six values,
 * and GetHtmlBody reads an HTML template from disk and replaces each #tag with the HTML-encoded
 * value. GetSubject returns a fixed string, so only the body depends on the input.
 */
using System.IO;
using System.Net;
using System.Reflection;

namespace API.Core.Email.Models
{
    public class ComplexityAlertEmail: IEmailModel
    {
        private readonly string _email;
        private readonly string _name;
        private readonly string _message;
        private readonly string _contactNumber;
        private readonly string _userName;
        private readonly string _veltavexName;
        private readonly string _subject = "Capture - Complexity Alert";
        /// <summary>
        /// The path is resolved against the directory of the executing assembly, not the working
        /// directory, and GetHtmlBody throws if the file is missing.
        /// </summary>
        private readonly string _template = "./Models/Templates/ComplexityAlert.html";

        // Tags
        private readonly string _nameTag = "#name";
        /// <summary>
        /// Replace is ordinal and case-sensitive, so #name never matches inside #userName or
        /// #veltavexName.
        /// </summary>
        private readonly string _emailTag = "#email";
        private readonly string _messageTag = "#message";
        private readonly string _contactNumberTag = "#contactNumber";
        private readonly string _userNameTag = "#userName";
        private readonly string _veltavexNameTag = "#veltavexName";

        // Constructor
        public ComplexityAlertEmail(string userEmail, string name, string userMessage,string contactNumber,string userName,string veltavexName)
        {
            _email = userEmail;
            _name = name;
            _message = userMessage;
            _contactNumber = contactNumber;
            _userName = userName;
            _veltavexName = veltavexName;
        }

        public string GetHtmlBody()
        {
            // Read the contents of the template
            var message = File.ReadAllText(
                (Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _template))
            );

            // Replace the tags with the data
            return message.Replace(_emailTag, WebUtility.HtmlEncode(_email))
                .Replace(_nameTag, WebUtility.HtmlEncode(_name))
                .Replace(_messageTag, WebUtility.HtmlEncode(_message))
                .Replace(_contactNumberTag, WebUtility.HtmlEncode(_contactNumber))
                .Replace(_userNameTag, WebUtility.HtmlEncode(_userName))
                .Replace(_veltavexNameTag, WebUtility.HtmlEncode(_veltavexName));
        }

        public string GetSubject()
        {
            return _subject;
        }
    }
}
