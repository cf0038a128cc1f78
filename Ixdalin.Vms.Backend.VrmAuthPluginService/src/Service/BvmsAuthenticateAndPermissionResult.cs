/*
 * Carries the outcome of one connect attempt: the connection state and the camera permissions
 * obtained for it.
 */
using Ixdalin.Vms.Shared.WebServices.Contracts.AuthenticationService;
using System.Collections.Generic;

namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Service
{
    public class BvmsAuthenticateAndPermissionResult 
    {
        public ClientConnectionState ConnectionState { get; set; }
        public IEnumerable<CameraPermission> AuthPermission { get; set; }
    }
}
