/*
 * Defines the states a service client can report and a generic client contract that exposes its
 * state, version and typed service, where Connect returns the resulting state and Disconnect ends
 * the connection.
 */
namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Service
{
    using System;
    using Ixdalin.Vms.Shared.WebServices.Contracts.Shared;

    public enum ClientConnectionState
    {
        NotAuthenticated = 0,
        Authenticated = 1,
        ServerNotReachable = 2,
        AdditionalUserRequired = 3,
        AdditionalUserOptional = 4
    }

    public interface IBaseServiceClient<out TContract> where TContract : IVersion
    {
        #region Properties

        ClientConnectionState ConnectionState { get; }

        Version Version { get; }

        TContract Service { get; }

        #endregion

        #region Public methods

        ClientConnectionState Connect(string serverAddress, Credentials credentials);

        void Disconnect();

        #endregion
    }
}
