/*
 * Holds the address and credentials for an organization service endpoint, and makes sure the
 * address ends with the service path.
 */
namespace CrmToOnlineExecutable
{
    public struct ServiceLogin
    {
        public string Address;
        public string Username;
        public string Password;
        public bool IsEmpty;

        public ServiceLogin(bool isEmpty) : this(string.Empty)
        {
            IsEmpty = isEmpty;
        }

        public ServiceLogin(string address) : this(address, string.Empty, string.Empty)
        {
        }

        public ServiceLogin(string address, string username, string password)
        {
            Address = address.EndsWith("/XRMServices/2011/Organization.svc") ? address : address + "/XRMServices/2011/Organization.svc";
            Username = username;
            Password = password;
            IsEmpty = false;
        }
    }
}
