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
        private const string Target = "target=iqn.test:tg0 10.10.10.11:3260\n";

        /// <summary>Runs LunFormatter.exe, pointed at clientPort, against an in-process stand-in VRM on port 17561 built from the config.</summary>
        private static int Run(string config, string arguments, out string output, out VrmServer.VrmServer server, int clientPort = 17561)
        {
            string configPath = Path.GetTempFileName();
            File.WriteAllText(configPath, "version=50000360\n" + config);
            server = new VrmServer.VrmServer(configPath, 17561);
            server.Start();
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["RCPP_PORT"] = clientPort.ToString();
            using (Process process = Process.Start(startInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                server.Stop();
                return process.ExitCode;
            }
        }

        [Fact]
        public void FormatsEveryUnformattedLunAndRestoresTheTimeZoneSetting()
        {
            object before = TimeZoneManager.GetRegistryValue("Start", @"SYSTEM\CurrentControlSet\Services\tzautoupdate");

            int exitCode = Run("password=\n" + Target + "lun=0 1024 formatted 0\nlun=1 2048 unformatted 0\nlun=2 2048 unformatted 1\n", "", out string output, out VrmServer.VrmServer server);

            Assert.Equal((int)CmdExitCode.Success, exitCode);
            Assert.True(server.Luns.All(lun => lun.Formatted), output);
            Assert.Equal(before, TimeZoneManager.GetRegistryValue("Start", @"SYSTEM\CurrentControlSet\Services\tzautoupdate"));
        }

        [Theory]
        [InlineData("password=\n" + Target + "lun=1 2048 unformatted 2\n", 17561, CmdExitCode.NotAllLunsFormatted)]
        [InlineData("password=\n" + Target, 17561, CmdExitCode.NoLunFound)]
        [InlineData("password=\n", 17562, CmdExitCode.NoRcppServer)]
        public void ErrorPathsBecomeExitCodes(string config, int clientPort, CmdExitCode expected)
        {
            Assert.Equal((int)expected, Run(config, "", out string output, out VrmServer.VrmServer server, clientPort));
        }

        [Fact]
        public void GetWinTargetInfoPrintsVersionTargetsAndLuns()
        {
            Run("password=secret\n" + Target + "lun=0 1024 formatted 0\nlun=1 2048 unformatted 0\n", "secret 127.0.0.1", out string output, out VrmServer.VrmServer server);

            Assert.Contains("Received VRM version is 03.60.0050.", output);
            Assert.Contains("<TargetName>iqn.test:tg0</TargetName>", output);
            Assert.Contains("lun id: 0", output);
            Assert.Contains("Lun 1 is unformatted.", output);
        }

        [Fact]
        public void GetWinTargetInfoWithAWrongPasswordPrintsTheError()
        {
            Run("password=secret\n" + Target, "wrong 127.0.0.1", out string output, out VrmServer.VrmServer server);

            Assert.Contains("Error received from RCPP", output);
            Assert.DoesNotContain("Received VRM version", output);
        }

        [Fact]
        public void NicManagerInstallGivesTheAddressAndRemoveTakesItAway()
        {
            NICManager manager = new NICManager();
            manager.InstallVirtualAdapter();
            Assert.Equal("10.10.10.11", Helper.GetIPV4Address()?.Address.ToString());
            manager.RemoveVirtualAdapter();
            Assert.Null(Helper.GetIPV4Address());
        }

        [Fact]
        public void DiscoveryXmlAndVersionAreParsed()
        {
            List<IscsiTarget> targets = new List<IscsiTarget>();
            Assert.False(IscsiTarget.TryParseISCSIDiscovery("<iSCSI><Target><TargetName>a</TargetName><TargetAddress>x</TargetAddress></Target></iSCSI>", ref targets));
            Assert.True(IscsiTarget.TryParseISCSIDiscovery("<iSCSI><Target><TargetName>b</TargetName><TargetAddress>y</TargetAddress><ReportLun><Volume><Lun>4</Lun><SizeMB>2048</SizeMB><LockStatus>l</LockStatus><FileSystem>f</FileSystem></Volume></ReportLun></Target></iSCSI>", ref targets));
            Assert.Equal(new[] { "a", "b" }, targets.Select(t => t.Name));
            Assert.Equal(4, targets[1].Volumes.Single().LunID);
            Assert.Equal(2048, targets[1].Volumes.Single().SizeInMB);

            Assert.Equal("03.60.0050", new VRMVersion("50000360").ToString());
            Assert.Equal(0u, new VRMVersion("360").Major);
        }
    }
}
