/*
 * xUnit tests of the connector's failure state, of ConnectionDetails parsing and of the logging
 * setup. The connector test relies on nothing answering on localhost. The logging test writes into
 * a fresh temporary folder. Because LoggerConfig changes the shared log4net repository, that test
 * ends by setting the level to Off.
 */
namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Tests
{
    using System;
    using System.IO;
    using System.Linq;

    using Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig;
    using Ixdalin.Vms.Backend.VrmAuthPluginService.Service;

    using Xunit;

    public class ConnectorTests
    {
        [Fact]
        public void BothOverloadsReportAClosedPortAsServerNotReachable()
        {
            IBvmsVrmConnector connector = new BvmsVrmConnector();

            // Both overloads must fail the same way, the four-eyes one with a second user and
            // password.
            var single = connector.ConnectAndGetPermissions("localhost", "operator", "secret", Guid.NewGuid());
            var fourEyes = connector.ConnectAndGetPermissions("localhost", "operator", "secret", "second", "secret", Guid.NewGuid());

            Assert.Equal(ClientConnectionState.ServerNotReachable, single.ConnectionState);
            Assert.Equal(ClientConnectionState.ServerNotReachable, fourEyes.ConnectionState);
        }

        [Theory]
        [InlineData("rcpp://admin:pw@192.168.1.30:8756/path", "rcpp", "admin", "pw", "192.168.1.30:8756", "192.168.1.30", 8756, "path")]
        [InlineData("7|gateway|user:pw@10.0.0.1", "", "7|gateway|user", "pw", "10.0.0.1", "10.0.0.1", null, "")]
        [InlineData("camera.local:80", "", "", "", "camera.local:80", null, 80, "")]
        public void ConnectionDetailsSplitsTheConnectionString(string text, string protocol, string user, string password, string address, string ip, int? port, string path)
        {
            var details = new ConnectionDetails(text);

            Assert.Equal(protocol, details.Protocol);
            Assert.Equal(user, details.UserName);
            Assert.Equal(password, details.Password);
            Assert.Equal(address, details.NetworkAddress);
            Assert.Equal(ip, details.IpAddress?.ToString());
            Assert.Equal(port, details.Port);
            Assert.Equal(path, details.Path);
            Assert.Equal(text, details.ToString());
        }

        [Fact]
        public void LoggerConfigWritesTheLogIntoTheFolderGivenAndKeepsFewEventsInMemory()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);

            LoggerConfig.SetLoggingParams(LoggerConfig.LogLevel.Info, 7, folder);
            var logger = log4net.LogManager.GetLogger(typeof(ConnectorTests));
            // 1500 events exceed the 1000 the assertion allows, so the memory appender must keep
            // no more than that while still holding at least one.
            for (var i = 0; i < 1500; i++)
            {
                logger.Info(i);
            }

            var memory = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders.OfType<log4net.Appender.MemoryAppender>().Single();
            Assert.InRange(memory.GetEvents().Length, 1, 1000);
            // The level goes Off before the file is read. Exactly one file matching
            // BVMSAuthPlugin.log* must then exist in the folder.
            LoggerConfig.SetLoggingParams(LoggerConfig.LogLevel.Off, 7, folder);

            var log = Directory.GetFiles(folder, "BVMSAuthPlugin.log*").Single();
            Assert.Contains("Logger initialized. LogLevel:Info", File.ReadAllText(log));
        }
    }
}
