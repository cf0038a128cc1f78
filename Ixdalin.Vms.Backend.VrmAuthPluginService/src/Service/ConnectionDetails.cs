/*
 * Splits a URL-like connection string into protocol, user name, password, network address and path
 * with one regex, then tries to read a port and an IP address from the address part; ToString
 * returns the input string.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Service
{
    public class ConnectionDetails
    {
        private const char PortSeparator = ':';
        private const string GroupProtocol = "protocol";
        private const string GroupUserName = "user";
        private const string GroupPassword = "password";
        private const string GroupAddress = "address";
        private const string GroupPath = "path";

        // ReSharper disable once StringLiteralTypo
        private const string UrlPattern = @"\s*((?'protocol'\w+)://)?((?'user'[^:]*)(:(?'password'.*))?@)?(?'address'[^/\s]+)?(/(?'path'.*))?\s*";
        /// <summary>
        /// Every part of the pattern is optional: protocol ends in ://, the user name runs up to a
        /// colon, the password takes everything up to the last @, the address stops at a slash or
        /// whitespace, and what follows a slash is the path. Groups that do not take part yield
        /// empty strings.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(UrlPattern, RegexOptions.Compiled);

        private readonly string connectionString;

        public string Protocol { get; private set; }

        public string NetworkAddress { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public string Path { get; private set; }

        public IPAddress IpAddress { get; private set; }

        public int? Port { get; private set; }

        public ConnectionDetails(string connectionString)
        {
            // A null input leaves every property null and ToString returning null.
            if (connectionString != null)
            {
                var match = UrlRegex.Match(connectionString);
                if (!match.Success)
                {
                    this.connectionString = string.Empty;
                    return;
                }

                Protocol = match.Groups[GroupProtocol].Value;
                NetworkAddress = match.Groups[GroupAddress].Value;
                UserName = match.Groups[GroupUserName].Value;
                Password = match.Groups[GroupPassword].Value;
                Path = match.Groups[GroupPath].Value;
                IpAddress = null;
                Port = null;

                var ipString = NetworkAddress;

                if (!string.IsNullOrEmpty(NetworkAddress))
                {
                    // The address keeps any port, so it is split on the colon. For example
                    // cam1:8080 gives port 8080 and host cam1; an IPv6 literal splits into more
                    // than two parts and is parsed whole with no port.
                    var parts = NetworkAddress.Split(PortSeparator);
                    int port;
                    if (parts.Length == 2 && int.TryParse(parts[1], out port))
                    {
                        ipString = parts[0];
                        Port = port;
                    }
                }

                // Host names such as cam1 do not parse, leaving IpAddress null while
                // NetworkAddress keeps the name.
                if (IPAddress.TryParse(ipString, out var ipAddr))
                {
                    IpAddress = ipAddr;
                }

                this.connectionString = connectionString;
            }
        }

        public override string ToString()
        {
            return connectionString;
        }
    }
}
