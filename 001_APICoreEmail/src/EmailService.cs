using API.Core.Email.Models;
using Microsoft.Extensions.Configuration;
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace API.Core.Email
{
    /// <summary>
    ///     Class is an implementation of the <seealso cref="IEmailService" /> interface in charge of sending
    ///     emails to desired recipients.
    /// </summary>
    /// <seealso cref="API.Core.Email.IEmailService" />
    public class EmailService : IEmailService
    {
        private readonly EmailSmtpConfiguration _smtpConfig;

        /// <summary>
        ///     Initializes a new instance of the <seealso cref="EmailService" /> class.
        /// </summary>
        /// <param name="config">The configuration.</param>
        public EmailService(IConfiguration config)
        {
            // Binds Host, Port, Username, Password, Sender from the section; a missing section
            // yields null here and the next line then throws.
            _smtpConfig = config.GetSection("TALTETRA:Smtp").Get<EmailSmtpConfiguration>();
            _smtpConfig.Password = config.GetValue<string>("TALTETRA:Smtp:Password");
        }
        
        /// <summary>
        ///     Sends an email using the information provided from the <see cref="IEmailModel" />.
        /// </summary>
        /// <param name="to">To.</param>
        /// <param name="message">The message.</param>
        public async Task SendEmail(string to, IEmailModel message)
        {
            try
            {
                // A new client per send; disposing it closes the connection once the message is
                // sent.
                using (var client = new SmtpClient(_smtpConfig.Host, _smtpConfig.Port))
                {
                    client.Credentials = new NetworkCredential(_smtpConfig.Username, _smtpConfig.Password);
                    // TLS is always required, so the server must support it on the configured
                    // port.
                    client.EnableSsl = true;

                    // Sender and to must be valid addresses or the MailMessage constructor throws
                    // before any network call.
                    var mailMessage = new MailMessage(_smtpConfig.Sender, to, message.GetSubject(), message.GetHtmlBody()) {IsBodyHtml = true};

                    await client.SendMailAsync(mailMessage);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error occurred sending email:");
                Console.WriteLine(e.Message);
                // Rethrown after logging, so callers still see the failure.
                throw;
            }
        }
    }
}
