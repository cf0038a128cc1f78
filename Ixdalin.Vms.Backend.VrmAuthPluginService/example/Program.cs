/*
 * Command-line probe for one VRM's camera permissions. It reads a server, one or two user/password
 * pairs and a VRM GUID from the arguments, and asks the connector for that VRM's permissions. It
 * prints the connection state and one line of flags per camera. It exits with 1 on a wrong
 * argument count, else 0.
 */
using System;
using Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig;
using Ixdalin.Vms.Backend.VrmAuthPluginService.Service;

// Usage: <server> <user> <password> [<user2> <password2>] <vrmGuid>
if (args.Length != 4 && args.Length != 6)
{
    Console.WriteLine("Usage: <server> <user> <password> [<user2> <password2>] <vrmGuid>");
    return 1;
}

LoggerConfig.SetLoggingParams(LoggerConfig.LogLevel.Debug, 7, AppContext.BaseDirectory);
IBvmsVrmConnector connector = new BvmsVrmConnector();
var vrmGuid = Guid.Parse(args[args.Length - 1]);
var result = args.Length == 4
    ? connector.ConnectAndGetPermissions(args[0], args[1], args[2], vrmGuid)
    : connector.ConnectAndGetPermissions(args[0], args[1], args[2], args[3], args[4], vrmGuid);

Console.WriteLine("ConnectionState: {0}", result.ConnectionState);
// A null AuthPermission prints no camera lines instead of throwing.
foreach (var permission in result.AuthPermission ?? new CameraPermission[0])
{
    Console.WriteLine("{0} line {1}: live={2} playback={3} export={4} delete={5} protect={6} unprotect={7} restrict={8} ptz={9}",
        permission.CameraIdentifier, permission.LineNumber, permission.ViewLiveVideo, permission.PlaybackVideo, permission.ExportVideo,
        permission.DeleteVideo, permission.ProtectVideo, permission.UnprotectVideo, permission.RestrictVideo, permission.UsePtz);
}

return 0;
