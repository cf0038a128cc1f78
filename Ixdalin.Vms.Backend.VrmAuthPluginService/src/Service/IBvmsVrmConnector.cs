/*
 * Declares connecting to a server and getting permissions for a VRM GUID, with either one or two
 * username and password pairs.
 */
namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Service
{
    using System;

    public interface IBvmsVrmConnector
    {
        BvmsAuthenticateAndPermissionResult ConnectAndGetPermissions(string serverAddress, string username, string password, Guid vrmGuid);
        BvmsAuthenticateAndPermissionResult ConnectAndGetPermissions(string serverAddress, string username1, string password1, string username2, string password2, Guid vrmGuid);
    }
}
