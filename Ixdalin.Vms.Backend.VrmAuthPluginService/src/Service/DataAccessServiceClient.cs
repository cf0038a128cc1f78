/*
 * Supplies the channel factory for the DataAccessService contract: a net.tcp endpoint built from
 * the service name, with user-name message credentials over an encrypted and signed transport. The
 * base class connects through it and swaps the endpoint host for the server address.
 */
using System;
using System.Net.Security;
using System.ServiceModel;
using Ixdalin.Vms.Shared.WebServices.Contracts.AuthenticationService;
using Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess;

namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Service
{
    public class DataAccessServiceClient : BaseServiceClient<IDataAccessService>
    {
        private const string BvmsServerUri = "net.tcp://localhost:5392/BVMS/{0}";
        private const string ServiceName = "DataAccessService";

        public DataAccessServiceClient(AuthApplicationType authApplicationType)
            : base(ServiceName, authApplicationType)
        {
        }

        protected override ChannelFactory<TChannel> CreateChannelFactory<TChannel>(string servicename, string ixdalinVmsIdentity)
        {
            var endpointIdentity = new DnsEndpointIdentity(ixdalinVmsIdentity);
            var remoteAddress = new EndpointAddress(new Uri(string.Format(BvmsServerUri, servicename)), endpointIdentity);
            // Transport security encrypts and signs without a client transport credential, while
            // user name and password travel as message credentials; received messages may be up to
            // 20,000,000 bytes.
            var binding = new NetTcpBinding
            {
                Security =
                {
                    Mode = SecurityMode.TransportWithMessageCredential,
                    Message =
                    {
                        ClientCredentialType =
                            MessageCredentialType.UserName
                    },
                    Transport =
                    {
                        ClientCredentialType = TcpClientCredentialType.None,
                        ProtectionLevel = ProtectionLevel.EncryptAndSign
                    }
                },
                MaxReceivedMessageSize = 20000000L
            };
            return new ChannelFactory<TChannel>(binding, remoteAddress);
        }
    }
}
