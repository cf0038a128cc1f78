/*
 * Authenticates against a server with one or two users and returns the connection state with
 * camera permissions. Each public overload builds a fresh DataAccessServiceClient and credentials
 * under a lock, and the shared helper connects, then on success scans configuration through
 * BvmsConfigScanner and asks a PermissionProvider for the permissions of the given vrmGuid. The
 * single-user overload retries as a four-eyes login with the same user in both slots when the
 * server reports a second user as optional.
 */
using System;
using System.Collections.Generic;
using Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig;
using Ixdalin.Vms.Shared.WebServices.Contracts.AuthenticationService;
using Ixdalin.Vms.Shared.WebServices.Contracts.Shared;
using log4net;

namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Service
{
    public class BvmsVrmConnector : IBvmsVrmConnector
    {
        /// <summary>
        /// Serializes connect attempts on one connector instance, so only one client connects at a
        /// time.
        /// </summary>
        private readonly object syncObject = new object();

        private static readonly ILog Logger = LogManager.GetLogger(typeof(BvmsVrmConnector));

        public BvmsVrmConnector()
        {
        }

        public BvmsAuthenticateAndPermissionResult ConnectAndGetPermissions(
            string serverAddress,
            string username1,
            string password1,
            string username2,
            string password2,
            Guid vrmGuid)
        {
            lock (syncObject)
            {
                Logger.DebugFormat("Server Address:{0} - Connecting using four eye user credentials.", serverAddress);
                var dataAccessServiceClient =
                    new DataAccessServiceClient(AuthApplicationType.VmsService);
                var credentials = new FourEyesUserCredentials
                {
                    Name = username1,
                    Password = password1,
                    Name2 = username2,
                    Password2 = password2
                } ;
                var result = BvmsAuthenticateAndGetPermissionResult(serverAddress, vrmGuid, dataAccessServiceClient, credentials);
                // The client is disposed right after the helper returns, so the returned result
                // holds no live connection.
                dataAccessServiceClient.Dispose();
                return result;
            }
        }

        public BvmsAuthenticateAndPermissionResult ConnectAndGetPermissions(
            string serverAddress,
            string username,
            string password,
            Guid vrmGuid)
        {
            BvmsAuthenticateAndPermissionResult result;
            lock (syncObject)
            {
                Logger.DebugFormat("Server Address:{0} - Connecting using single user credentials.", serverAddress);
                var dataAccessServiceClient = new DataAccessServiceClient(AuthApplicationType.VmsService);
                var credentials = new UserCredentials {Name = username, Password = password};
                result = BvmsAuthenticateAndGetPermissionResult(serverAddress, vrmGuid, dataAccessServiceClient,
                    credentials);
                dataAccessServiceClient.Dispose();
            }

            // The lock is released before the retry, which takes it again inside the four-eyes
            // overload.
            if (result.ConnectionState != ClientConnectionState.AdditionalUserOptional)
            {
                return result;
            }
            // AdditionalUserOptional is answered by logging in again with the same name and
            // password as both first and second user.
            return ConnectAndGetPermissions(serverAddress, username, password, username, password, vrmGuid);
        }

        private static BvmsAuthenticateAndPermissionResult BvmsAuthenticateAndGetPermissionResult(string serverAddress, Guid vrmGuid, DataAccessServiceClient dataAccessServiceClient, Credentials credentials)
        {
            var connectionState = dataAccessServiceClient.Connect(serverAddress, credentials);
            // Starts with an empty permission list, which is what a failed connect returns.
            var accessClientResult = new BvmsAuthenticateAndPermissionResult()
            {
                ConnectionState = connectionState,
                AuthPermission = new List<CameraPermission>()
            };
            if (connectionState == ClientConnectionState.Authenticated)
            {
                var scanner = new BvmsConfigScanner(dataAccessServiceClient.Service);
                IPermissionProvider permissionProvider = new PermissionProvider(scanner);
                var cameraPermissions = permissionProvider.GetPermissions(vrmGuid);

                if (cameraPermissions == null)
                {
                    // A null permission set turns a successful login into NotAuthenticated, and
                    // AuthPermission then becomes null rather than the empty list.
                    accessClientResult.ConnectionState = ClientConnectionState.NotAuthenticated;
                }

                accessClientResult.AuthPermission = cameraPermissions;
            }

            return accessClientResult;
        }
    }
}
