namespace API.Core.Email.Models
{
#pragma warning disable S1104 // Fields should not have public accessibility
    public class ComplexityAlertData
    {
        public string _email;
        public string _name;
        public string _message;
        public string _contactNumber;
        public string _userName;
        public string _veltavexName;
        /// <summary>
        /// The other six fields match the ComplexityAlertEmail constructor parameters; this one has
        /// no counterpart there.
        /// </summary>
        public string _teamID;
    }
#pragma warning restore S1104 // Fields should not have public accessibility
}
