/*
 * Plain data holder of public fields for one complexity alert, with no behaviour or validation.
 */
namespace API.Core.Email.Models
{
    public class ComplexityAlertData
    {
        public string _email;
        public string _name;
        public string _message;
        public string _contactNumber;
        public string _userName;
        public string _veltavexName;
        public string _teamID;
    }
}
