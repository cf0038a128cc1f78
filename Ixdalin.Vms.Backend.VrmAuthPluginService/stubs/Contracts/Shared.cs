// Stand-in for the maker's contracts assembly (namespace .Shared), written from its callers in src/.
namespace Ixdalin.Vms.Shared.WebServices.Contracts.Shared
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    using Ixdalin.Vms.Shared.WebServices.Contracts.AuthenticationService;

    [ServiceContract]
    public interface IVersion
    {
        [OperationContract]
        Version GetVersion();
    }

    [DataContract]
    public abstract class Credentials
    {
    }

    public static class ClientCredentialsHelper
    {
        /// <summary>
        /// Puts the user name and password onto the factory's client credentials;
        /// for four-eyes the second user follows the first, separated by a line break.
        /// </summary>
        public static void SetClientCredentials(ChannelFactory channelFactory, AuthApplicationType authApplicationType, Credentials credentials)
        {
            var user = credentials as UserCredentials;
            var fourEyes = credentials as FourEyesUserCredentials;
            var userName = channelFactory.Credentials.UserName;
            userName.UserName = fourEyes == null ? user.Name : user.Name + "\n" + fourEyes.Name2;
            userName.Password = fourEyes == null ? user.Password : user.Password + "\n" + fourEyes.Password2;
        }
    }

    public enum Directive
    {
        CamEditControlLayout0,
        CamShowLive0,
        CamShowVideoFlexManPage,
        CamShowPlaybackControls0,
        CamShowPlaybackImages0,
        CamUseExport0,
        CamControlPreset0,
        CamUsePTZ0
    }

    public enum DenialBytesMask : byte
    {
        Allowed = 0,
        Denied = 1
    }
}
