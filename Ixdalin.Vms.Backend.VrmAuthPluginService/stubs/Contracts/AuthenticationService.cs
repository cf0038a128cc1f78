// Stand-in for the maker's contracts assembly (namespace .AuthenticationService), written from its callers in src/.
namespace Ixdalin.Vms.Shared.WebServices.Contracts.AuthenticationService
{
    using System.Runtime.Serialization;

    using Ixdalin.Vms.Shared.WebServices.Contracts.Shared;

    public enum AuthApplicationType
    {
        VmsService = 0
    }

    /// <summary>
    /// ClientCredentialsHelper reads Name and Password from this type and sends them unchanged for
    /// a single user.
    /// </summary>
    [DataContract]
    public class UserCredentials : Credentials
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    /// <summary>
    /// For a four-eyes login the helper joins Name with Name2, and Password with Password2, each
    /// pair separated by a line break.
    /// </summary>
    [DataContract]
    public class FourEyesUserCredentials : UserCredentials
    {
        [DataMember]
        public string Name2 { get; set; }

        [DataMember]
        public string Password2 { get; set; }
    }
}
