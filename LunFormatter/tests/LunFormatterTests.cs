/*
 * xUnit tests that run LunFormatter.exe under mono as a child process against an in-process VRM
 * server built from config text. They check its exit code, console output and the server's final
 * LUN states. Some tests change host state (a registry value, a network link, a read-only mount)
 * first and undo it in finally blocks. Test parallelization is disabled, since every Run call
 * binds port 17561 and the tests share that host state. The last tests call NICManager,
 * IscsiTarget and VRMVersion directly instead of the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LunFormatter.Tests
{
    public class LunFormatterTests
    {
        /// <summary>
        /// The target line used by most configs. Its address is the one the NICManager test expects
        /// on the adapter.
        /// </summary>
        private const string Target = "target=iqn.test:tg0 10.10.10.11:3260\n";
        private const string TimeZoneKey = @"SYSTEM\CurrentControlSet\Services\tzautoupdate";

        /// <summary>
        /// Runs LunFormatter.exe, pointed at clientPort and given PATH if not null, against an in-process stand-in VRM on
        /// port 17561 built from the config; kills it after a minute.
        /// </summary>
        private static int Run(string config, string arguments, out string output, out VrmServer.VrmServer server, int clientPort = 17561, string path = null)
        {
            string configPath = Path.GetTempFileName();
            // Every run writes a new temporary config that begins with version=50000360.
            File.WriteAllText(configPath, "version=50000360\n" + config);
            // The server always binds 17561 and only the client's RCPP_PORT varies, so another
            // clientPort leaves the child with no server to reach.
            server = new VrmServer.VrmServer(configPath, 17561);
            server.Start();
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["RCPP_PORT"] = clientPort.ToString();
            if (path != null)
            {
                startInfo.EnvironmentVariables["PATH"] = path;
            }
            using (Process process = Process.Start(startInfo))
            {
                // Output is read asynchronously before waiting, so a full pipe cannot stall the
                // child.
                var reading = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                output = reading.Result;
                // The listener is stopped after each run so the next test can bind the port again.
                server.Stop();
                return process.ExitCode;
            }
        }

        [Fact]
        public void FormatsEveryUnformattedLunAndRestoresTheTimeZoneSetting()
        {
            // Start is set to 4 first so the value expected back afterwards is known.
            TimeZoneManager.SetRegistryValue(4, "Start", TimeZoneKey);
            object before = TimeZoneManager.GetRegistryValue("Start", TimeZoneKey);

            // LUN 0 is already formatted, LUN 1 formats at once, and LUN 2 fails once before it
            // succeeds.
            int exitCode = Run("password=\n" + Target + "lun=0 1024 formatted 0\nlun=1 2048 unformatted 0\nlun=2 2048 unformatted 1\n", "", out string output, out VrmServer.VrmServer server);

            Assert.Equal((int)CmdExitCode.Success, exitCode);
            // The child's output is shown as the failure message.
            Assert.True(server.Luns.All(lun => lun.Formatted), output);
            Assert.Contains("Lun 0 status response", output);
            Assert.Equal(before, TimeZoneManager.GetRegistryValue("Start", TimeZoneKey));
        }

        [Fact]
        public void AFailingAdapterInstallStillRemovesItAndRestoresTheTimeZoneSetting()
        {
            TimeZoneManager.SetRegistryValue(4, "Start", TimeZoneKey);

            // devcon.exe is not on this PATH, so installing the adapter throws
            Run("password=\n" + Target + "lun=1 2048 unformatted 0\n", "", out string output, out VrmServer.VrmServer server, path: "/usr/bin:/bin");

            Assert.Contains("Virtual NIC is removing.", output);
            // The value must be back at 4 even though the install threw.
            Assert.Equal(4, TimeZoneManager.GetRegistryValue("Start", TimeZoneKey));
        }

        [Fact]
        public void WithoutTheLoopbackAddressNoLunIsFound()
        {
            // the link name that devcon.exe's install needs is taken, so no adapter gets the address
            Process.Start("ip", "link add veth-ms type veth peer name veth-taken").WaitForExit();
            try
            {
                Assert.Equal((int)CmdExitCode.NoLunFound, Run("password=\n" + Target + "lun=1 2048 unformatted 0\n", "", out string output, out VrmServer.VrmServer server));
            }
            finally
            {
                // Deleting one end of a veth pair removes its peer as well.
                Process.Start("ip", "link del veth-ms").WaitForExit();
            }
        }

        [Fact]
        public void AnUnwritableLogFolderLeavesTheLogToTheConsole()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Ixdalin/DivarIP/log";
            Directory.CreateDirectory(folder);
            // A read-only tmpfs over the log folder makes it unwritable, yet the run must still
            // succeed and write its log to the console.
            Process.Start("mount", "-t tmpfs -o ro tmpfs " + folder).WaitForExit();
            try
            {
                Assert.Equal((int)CmdExitCode.Success, Run("password=\n" + Target + "lun=1 2048 unformatted 0\n", "", out string output, out VrmServer.VrmServer server));
                Assert.Contains("Lun formatting has finshed.", output);
            }
            finally
            {
                // Unmounting uncovers the folder's own contents again.
                Process.Start("umount", folder).WaitForExit();
            }
        }

        /// <summary>
        /// In order: a LUN that fails twice, a LUN whose format is refused twice, four refused
        /// discoveries, a target with no LUNs, and a client port with no server behind it.
        /// </summary>
        [Theory]
        [InlineData("password=\n" + Target + "lun=1 2048 unformatted 2\n", 17561, CmdExitCode.NotAllLunsFormatted)]
        [InlineData("password=\n" + Target + "lun=1 2048 unformatted 0 2\n", 17561, CmdExitCode.NotAllLunsFormatted)]
        [InlineData("password=\ndiscoveryfailures=4\n" + Target + "lun=1 2048 unformatted 0\n", 17561, CmdExitCode.NoLunFound)]
        [InlineData("password=\n" + Target, 17561, CmdExitCode.NoLunFound)]
        [InlineData("password=\n", 17562, CmdExitCode.NoRcppServer)]
        public void ErrorPathsBecomeExitCodes(string config, int clientPort, CmdExitCode expected)
        {
            Assert.Equal((int)expected, Run(config, "", out string output, out VrmServer.VrmServer server, clientPort));
        }

        [Fact]
        public void GetWinTargetInfoPrintsVersionTargetsAndLuns()
        {
            // With these arguments the child prints the version, discovery XML and LUN states;
            // version=50000360 is expected to be printed as 03.60.0050.
            Run("password=secret\n" + Target + "lun=0 1024 formatted 0\nlun=1 2048 unformatted 0\n", "secret 127.0.0.1", out string output, out VrmServer.VrmServer server);

            Assert.Contains("Received VRM version is 03.60.0050.", output);
            Assert.Contains("<TargetName>iqn.test:tg0</TargetName>", output);
            Assert.Contains("lun id: 0", output);
            Assert.Contains("Lun 1 is unformatted.", output);
        }

        [Fact]
        public void GetWinTargetInfoWithAWrongPasswordPrintsTheError()
        {
            // The password differs from the server's, so the login is refused and no version is
            // printed.
            Run("password=secret\n" + Target, "wrong 127.0.0.1", out string output, out VrmServer.VrmServer server);

            Assert.Contains("Error received from RCPP", output);
            Assert.DoesNotContain("Received VRM version", output);
        }

        [Fact]
        public void NicManagerInstallGivesTheAddressAndRemoveTakesItAway()
        {
            NICManager manager = new NICManager();
            manager.InstallVirtualAdapter();
            // The null-conditional makes a missing address fail the assertion instead of throwing.
            Assert.Equal("10.10.10.11", Helper.GetIPV4Address()?.Address.ToString());
            manager.RemoveVirtualAdapter();
            Assert.Null(Helper.GetIPV4Address());
        }

        [Fact]
        public void DiscoveryXmlAndVersionAreParsed()
        {
            List<IscsiTarget> targets = new List<IscsiTarget>();
            // A target without ReportLun makes the parse return false, yet it is still added to
            // the list. The list passed by ref keeps accumulating across calls, as the names
            // assertion shows.
            Assert.False(IscsiTarget.TryParseISCSIDiscovery("<iSCSI><Target><TargetName>a</TargetName><TargetAddress>x</TargetAddress></Target></iSCSI>", ref targets));
            Assert.True(IscsiTarget.TryParseISCSIDiscovery("<iSCSI><Target><TargetName>b</TargetName><TargetAddress>y</TargetAddress><ReportLun><Volume><Lun>4</Lun><SizeMB>2048</SizeMB><LockStatus>l</LockStatus><FileSystem>f</FileSystem></Volume></ReportLun></Target></iSCSI>", ref targets));
            Assert.Equal(new[] { "a", "b" }, targets.Select(t => t.Name));
            Assert.Equal(4, targets[1].Volumes.Single().LunID);
            Assert.Equal(2048, targets[1].Volumes.Single().SizeInMB);

            Assert.Equal("03.60.0050", new VRMVersion("50000360").ToString());
            // A three-digit version string gives Major 0.
            Assert.Equal(0u, new VRMVersion("360").Major);
        }
    }
}
