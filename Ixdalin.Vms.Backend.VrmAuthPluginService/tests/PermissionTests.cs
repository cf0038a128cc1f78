/*
 * Runs PermissionProvider over BvmsConfigScanner and DataAccessService, which answers from
 * DataAccessService.json in the test output folder. The tests check which cameras of a VRM get
 * permissions and which flags each one has. Flags renders the eight permissions as a 0/1 string in
 * the order live, playback, export, delete, protect, unprotect, restrict, PTZ, so expected values
 * read left to right.
 */
namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig;
    using Ixdalin.Vms.Backend.VrmAuthPluginService.Service;
    using Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess;

    using Xunit;

    public class PermissionTests
    {
        private static readonly Guid Vrm1 = Guid.Parse("11111111-0000-0000-0000-000000000001");

        private static List<CameraPermission> GetPermissions(string user, Guid vrmGuid)
        {
            var service = new DataAccessService(Path.Combine(AppContext.BaseDirectory, "DataAccessService.json"), user);
            IPermissionProvider provider = new PermissionProvider(new BvmsConfigScanner(service));
            // Returns null for a VRM id that is not in the configuration, as AnUnknownVrmGivesNull
            // checks.
            return provider.GetPermissions(vrmGuid);
        }

        private static string Flags(CameraPermission p)
        {
            return string.Concat(new[] { p.ViewLiveVideo, p.PlaybackVideo, p.ExportVideo, p.DeleteVideo, p.ProtectVideo, p.UnprotectVideo, p.RestrictVideo, p.UsePtz }.Select(b => b ? "1" : "0"));
        }

        [Fact]
        public void CamerasInTheLogicalTreeGetTheirKeyAddressAndDirectivesButNotTheOneOutsideIt()
        {
            var permissions = GetPermissions("operator", Vrm1);

            // lines 1, 3..7 on the encoder, line 3 of the gateway, line 1 of the other encoder in the tree; not line 2 (outside the tree)
            Assert.Equal(
                new[] { "192.168.1.20/1", "192.168.1.20/3", "192.168.1.20/4", "192.168.1.20/5", "192.168.1.20/6", "192.168.1.20/7", "192.168.1.30:8756/3", "192.168.2.20/1" },
                permissions.Select(p => p.CameraIdentifier + "/" + p.LineNumber).OrderBy(s => s));
            // For the operator, this camera has delete and unprotect off and the other six
            // granted.
            Assert.Equal("11101011", Flags(permissions.Single(p => p.CameraIdentifier == "192.168.1.20" && p.LineNumber == 1)));
        }

        [Theory]
        [InlineData("admin")]
        [InlineData("guest")]
        public void WithoutClientDirectivesEverythingIsGranted(string user)
        {
            // the admin group's directives deny all but are skipped; the guest group has none
            var permission = GetPermissions(user, Vrm1).Single(p => p.CameraIdentifier == "192.168.1.20" && p.LineNumber == 1);

            Assert.Equal("11111111", Flags(permission));
        }

        [Fact]
        public void EachDenialGroupRemovesItsPermissionAndLayoutEditRemovesAll()
        {
            var byLine = GetPermissions("operator", Vrm1).Where(p => p.CameraIdentifier == "192.168.1.20").ToDictionary(p => p.LineNumber, Flags);

            Assert.Equal("01101011", byLine[3]);
            Assert.Equal("10101011", byLine[4]);
            Assert.Equal("11001011", byLine[5]);
            Assert.Equal("11101010", byLine[6]);
            Assert.Equal("00000000", byLine[7]);
        }

        [Fact]
        public void AnEmptyEntityTypeFilterScansEveryEntity()
        {
            var scanner = new BvmsConfigScanner(new DataAccessService(Path.Combine(AppContext.BaseDirectory, "DataAccessService.json"), "operator"));

            var everyType = scanner.ScanBvmsConfiguration(new[] { EntityTypeAll.Vrm, EntityTypeAll.Encoder, EntityTypeAll.Camera }).Entities.Keys;

            Assert.NotEmpty(everyType);
            // GetAllEntitiesFirst returns nothing for an empty type array, so equal key sets
            // depend on how the scanner handles an empty filter.
            Assert.Equal(everyType.OrderBy(id => id), scanner.ScanBvmsConfiguration(new EntityTypeAll[0]).Entities.Keys.OrderBy(id => id));
        }

        [Fact]
        public void AnUnknownVrmGivesNull()
        {
            Assert.Null(GetPermissions("operator", Guid.NewGuid()));
        }
    }
}
