namespace API.Core.Email 
{
    /// <summary>
    ///     Class holds all the information
    ///     required to initialize the SMTP protocol and user credentials.
    /// </summary>
    public class EmailSmtpConfiguration
    {
        /// <summary>
        ///     Gets or sets the username.
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        ///     Gets or sets the password.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        ///     Gets or sets the host.
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        ///     Gets or sets the port.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        ///     Gets or sets the sender.
        /// </summary>
        public string Sender { get; set; }
    }
}
