namespace Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig
{
    using Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess;

    public partial class PermissionProvider
    {
        /// <summary>
        /// Scans the VRMs, encoders and cameras that GetPermissions reads.
        /// </summary>
        private BvmsConfigScanResult ScanBvmsConfiguration()
        {
            return this.bvmsConfigScanner.ScanBvmsConfiguration(new[] { EntityTypeAll.Vrm, EntityTypeAll.Encoder, EntityTypeAll.Camera });
        }
    }
}
