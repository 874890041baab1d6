using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace API.Core.Email.Models
{
    /// <summary>
    ///     Class    RequestQuoteEmail.
    ///     Implements the <see cref="IEmailModel" />
    /// </summary>
    /// <seealso cref="IEmailModel" />
    public class RequestQuoteEmail : IEmailModel
    {
        private readonly string _email;
        private readonly string _name;
        private readonly string _company;
        private readonly string _message;
        /// <summary>
        /// Unset by the four-argument constructor, as are the contact number, login state, user
        /// name and client name.
        /// </summary>
        private readonly string _robot;
        private readonly string _contactNumber;
        private readonly string _isUserLoggedIn;
        private readonly string _userName;
        private readonly string _clientName;

        private readonly string _subject = "Service Portal - Request Quote Information";
        /// <summary>
        /// Resolved beside the executing assembly, so the file must ship with it.
        /// </summary>
        private readonly string _template = "./Models/Templates/RequestQuoteTemplate.html";

        private readonly string _nameTag = "#name";
        private readonly string _emailTag = "#email";
        private readonly string _companyTag = "#company";
        private readonly string _messageTag = "#message";
        private readonly string _robotTag = "#robot";
        private readonly string _contactNumberTag = "#contactNumber";
        private readonly string _isUserLoggedInTag = "#isUserLoggedIn";
        private readonly string _userNameTag = "#userName";
        private readonly string _clientNameTag = "#clientName";

        /// <summary>
        ///     Initializes a new instance of the <see cref="RequestQuoteEmail" /> class.
        /// </summary>
        /// <param name="userEmail">The email.</param>
        /// <param name="userName">The name.</param>
        /// <param name="userCompany">The company.</param>
        /// <param name="userMessage">The Message.</param>
        public RequestQuoteEmail(string userEmail, string userName, string userCompany, string userMessage)
        {
            // Short form; the five fields it leaves null replace their tags with empty text,
            // because HtmlEncode of null returns null and Replace treats null as removal.
            _email = userEmail;
            _name = userName;
            _company = userCompany;
            _message = userMessage;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="RequestQuoteEmail" /> class.
        /// </summary>
        /// <param name="userEmail">The email.</param>
        /// <param name="userName">The name.</param>
        /// <param name="userCompany">The company.</param>
        /// <param name="userMessage">The Message.</param>
        /// <param name="robotName">The robotName.</param>
        /// <param name="contactNumber">The contactNumber.</param>
        public RequestQuoteEmail(string userEmail, string userName, string userCompany, string userMessage, string robotName, string contactNumber)
        {
            // Adds robot and contact number; login state, user name and client name stay null and
            // their tags are removed.
            _email = userEmail;
            _name = userName;
            _company = userCompany;
            _message = userMessage;
            _robot = robotName;
            _contactNumber = contactNumber;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="RequestQuoteEmail" /> class.
        /// </summary>
        /// <param name="userEmail">The email.</param>
        /// <param name="name">Name</param>
        /// <param name="userCompany">The company.</param>
        /// <param name="userMessage">The Message.</param>
        /// <param name="robotName">The robotName.</param>
        /// <param name="contactNumber">The contactNumber.</param>
        /// <param name="isUserLoggedIn">The isUserLoggedIn.</param>
        /// <param name="userName">The userName.</param>
        /// <param name="clientName">The clientName.</param>
        public RequestQuoteEmail(string userEmail, string name, string userCompany, string userMessage, string robotName, string contactNumber, string isUserLoggedIn, string userName, string clientName)
        {
            // Here name fills #name while userName fills #userName, unlike the shorter
            // constructors where userName is the person's name.
            _email = userEmail;
            _name = name;
            _company = userCompany;
            _message = userMessage;
            _robot = robotName;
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
            // A missing file throws through to SendEmail.
            var output = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _template));

            // Nine placeholders, each HTML-encoded. The order differs from the field order but
            // matters only if one tag contains another as a prefix, since Replace matches raw
            // substrings.
            return output.Replace(_emailTag, WebUtility.HtmlEncode(_email)).Replace(_nameTag, WebUtility.HtmlEncode(_name)).Replace(_companyTag, WebUtility.HtmlEncode(_company)).Replace(_robotTag, WebUtility.HtmlEncode(_robot)).Replace(_messageTag, WebUtility.HtmlEncode(_message)).Replace(_contactNumberTag, WebUtility.HtmlEncode(_contactNumber)).Replace(_isUserLoggedInTag, WebUtility.HtmlEncode(_isUserLoggedIn)).Replace(_userNameTag, WebUtility.HtmlEncode(_userName)).Replace(_clientNameTag, WebUtility.HtmlEncode(_clientName));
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
