/*
 * Declares one lookup that returns the camera permissions belonging to a VRM GUID.
 */
namespace Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig
{
    using System;
    using System.Collections.Generic;

    using Ixdalin.Vms.Backend.VrmAuthPluginService.Service;

    public interface IPermissionProvider
    {
        List<CameraPermission> GetPermissions(Guid vrmGuid);
    }
}
