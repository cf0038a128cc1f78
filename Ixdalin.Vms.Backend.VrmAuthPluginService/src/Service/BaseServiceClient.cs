/*
 * Wraps a WCF channel for one service contract and tracks whether it is authenticated. Connect
 * tears down any previous channel, has the subclass build a ChannelFactory, sets client
 * credentials, points the endpoint at the given host and opens the channel, mapping each failure
 * type to a ClientConnectionState. Disconnect closes or aborts that channel and aborts the
 * factory, and Dispose runs Disconnect once. Service and Version work only after Connect returned
 * Authenticated, and every public member except Dispose throws ObjectDisposedException after
 * disposal.
 */
using Ixdalin.Vms.Shared.WebServices.Contracts.AuthenticationService;
using Ixdalin.Vms.Shared.WebServices.Contracts.Shared;
using System;
using System.ServiceModel;
using System.Runtime.CompilerServices;
using log4net;
using ICommunicationObject = System.ServiceModel.ICommunicationObject;

namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Service
{
    public abstract class BaseServiceClient<TContract> : IBaseServiceClient<TContract>, System.IDisposable
        where TContract : IVersion
    {
        /// <summary>
        /// DNS identity handed to CreateChannelFactory; DataAccessServiceClient wraps it in a
        /// DnsEndpointIdentity.
        /// </summary>
        private const string IxdalinVmsIdentity = "IxdalinVms";

        private static readonly ILog Logger = LogManager.GetLogger(typeof(BaseServiceClient<TContract>));

        private readonly AuthApplicationType applicationType;

        /// <summary>
        /// Set only by Connect and Disconnect; the Service getter reads it to decide whether the
        /// channel may be used.
        /// </summary>
        private ClientConnectionState connectionState;

        private bool isDisposed;

        private readonly string serviceName;

        /// <summary>
        /// The channel from GetService; it stays assigned after a failed Open so a later Disconnect
        /// can abort it, and is cleared only on dispose or when closing throws.
        /// </summary>
        private TContract service;

        private ChannelFactory<TContract> channelFactory;

        private System.Version serviceVersion;

        /// <summary>
        /// Last observed channel state, written for logging at each Connect and Disconnect step; no
        /// decision reads it.
        /// </summary>
        private CommunicationState communicationState  = CommunicationState.Closed;

        protected BaseServiceClient(string serviceName, AuthApplicationType authApplicationType)
        {
            this.serviceName = serviceName;
            applicationType = authApplicationType;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose(false) and repeated calls return at once; only the first Dispose(true)
            // disconnects.
            if (this.isDisposed || !disposing)
            {
                return;
            }

            try
            {
                // Disconnect runs before isDisposed is set, so its own disposed check still
                // passes.
                this.Disconnect();
                this.service = default(TContract);
            }
            finally
            {
                // Set in finally so the client counts as disposed even when Disconnect rethrows a
                // close failure.
                this.isDisposed = true;
            }
        }

        public TContract Service
        {
            get
            {
                this.CheckAndThrowObjectDisposedException();
                // A channel object alone is not enough: after a failed Open it is still assigned,
                // so the connection state must also be Authenticated.
                if (this.service == null || this.connectionState != ClientConnectionState.Authenticated)
                {
                    throw new InvalidOperationException("Service is not connected.");
                }

                return this.service;
            }
        }

        public ClientConnectionState ConnectionState
        {
            get
            {
                this.CheckAndThrowObjectDisposedException();
                return this.connectionState;
            }
        }

        public System.Version Version
        {
            get
            {
                this.CheckAndThrowObjectDisposedException();
                // The version is fetched through Service, so the first read needs an authenticated
                // connection; after that the cached value is returned for the life of the object,
                // across reconnects too.
                return this.serviceVersion ?? (this.serviceVersion = this.Service.GetVersion());
            }
        }

        public ClientConnectionState Connect(string serverAddress, Credentials credentials)
        {
            CheckAndThrowObjectDisposedException();
            // Any earlier channel and factory are released first, so one client holds at most one
            // channel.
            this.Disconnect();

            try
            {
                this.service = this.GetService(serverAddress, credentials, applicationType);
            }
            catch (Exception exception)
            {
                Logger.ErrorFormat("Caught exception {0}:{1}", exception.GetType().Name, exception);

                if (exception.InnerException != null)
                {
                    Logger.ErrorFormat("Exception has inner exception of type {0}:{1}",
                        exception.InnerException.GetType().Name, exception.InnerException.Message);
                }

                // Failures while building the channel are logged and rethrown, leaving
                // connectionState as Disconnect set it.
                throw;
            }

            var communicationObject = this.service as ICommunicationObject;
            if (communicationObject == null)
            {
                // A channel that is not a communication object cannot be opened, so it is reported
                // as unreachable without trying.
                this.connectionState = ClientConnectionState.ServerNotReachable;
                return this.connectionState;
            }

            communicationState = communicationObject.State;
            Logger.DebugFormat("Server Address:{0} - Communication state = '{1}'",serverAddress, communicationState );

            ClientConnectionState state;
            try
            {
                Logger.DebugFormat("Server Address:{0} - Trying to connect to {1} ... ",serverAddress, this.serviceName);
                // Connection and authentication failures surface here; the catch blocks below turn
                // them into states, and any unlisted exception type propagates without updating
                // connectionState.
                communicationObject.Open();
                Logger.DebugFormat("Server Address:{0} - OK.",serverAddress);

                communicationState = communicationObject.State;
                Logger.DebugFormat("Server Address:{0} - Communication state = '{1}'",serverAddress, communicationState );
                state = ClientConnectionState.Authenticated;
            }
            catch (EndpointNotFoundException exception)
            {
                // EndpointNotFound, MessageSecurity and SecurityNegotiation exceptions derive from
                // CommunicationException, so their handlers must stay ahead of the general
                // CommunicationException handler.
                communicationState = communicationObject.State;
                Logger.DebugFormat("Server Address:{0} - Communication state = '{1}'",serverAddress, communicationState);
                if (exception.InnerException != null)
                {
                    Logger.WarnFormat("Server Address:{0} - EndpointNotFoundException: server not found, {1}",serverAddress, exception.InnerException.Message);
                }
                else
                {
                    Logger.WarnFormat("Server Address:{0} - EndpointNotFoundException: server not found",serverAddress);
                }

                state = ClientConnectionState.ServerNotReachable;
            }
            catch (System.ServiceModel.Security.MessageSecurityException exception)
            {
                communicationState = communicationObject.State;
                Logger.DebugFormat("Server Address:{0} - Communication state = '{1}'",serverAddress, communicationState );
                if (exception.InnerException != null)
                {
                    // The server signals four-eyes login through the inner exception's message
                    // text, mapped to AdditionalUserRequired or AdditionalUserOptional; any other
                    // inner message is treated as a bad user name or password.
                    if (exception.InnerException.Message == "FourEyesAuthenticationRequired")
                    {
                        state = ClientConnectionState.AdditionalUserRequired;
                    }
                    else if (exception.InnerException.Message == "FourEyesAuthenticationOptional")
                    {
                        state = ClientConnectionState.AdditionalUserOptional;
                    }
                    else
                    {
                        Logger.WarnFormat("Server Address:{0} - MessageSecurityException: wrong user name or password, {1}",serverAddress, exception.InnerException.Message);
                        state = ClientConnectionState.NotAuthenticated;
                    }
                }
                else
                {
                    Logger.WarnFormat("Server Address:{0} - MessageSecurityException: wrong user name or password",serverAddress);
                    state = ClientConnectionState.NotAuthenticated;
                }
            }
            catch (System.ServiceModel.Security.SecurityNegotiationException exception)
            {
                Logger.ErrorFormat("Server Address:{0} - SecurityNegotiationException: {1}",serverAddress, exception);
                // Negotiation, general communication and credential errors all report
                // ServerNotReachable, not NotAuthenticated.
                state = ClientConnectionState.ServerNotReachable;
            }
            catch (CommunicationException exception)
            {
                Logger.ErrorFormat("Server Address:{0} - CommunicationException: {1}",serverAddress, exception);
                state = ClientConnectionState.ServerNotReachable;
            }
            catch (System.Security.Authentication.InvalidCredentialException exception)
            {
                Logger.ErrorFormat("Server Address:{0} - InvalidCredentialException: {1}",serverAddress, exception);
                state = ClientConnectionState.ServerNotReachable;
            }

            this.connectionState = state;
            return state;
        }

        public void Disconnect()
        {
            CheckAndThrowObjectDisposedException();

            // Starts from the current state, so a null channel, or a channel in Created, Opening
            // or Closing state, leaves connectionState unchanged.
            var localConnectionState = this.connectionState;
            // This value appears only in the error log when reading State itself throws.
            CommunicationState localCommunicationState = CommunicationState.Faulted;
            if (this.service != null)
            {
                try
                {
                    var communicationObject = this.service as ICommunicationObject;
                    if (communicationObject == null)
                    {
                        // Returning here still runs the finally block, so the channel factory is
                        // aborted.
                        return;
                    }

                    localCommunicationState = communicationObject.State;
                    if (localCommunicationState == CommunicationState.Opened)
                    {
                        Logger.DebugFormat("Trying to close {0} ... ", this.serviceName);
                        // Close is used for an open channel; a faulted one cannot be closed and is
                        // aborted instead.
                        communicationObject.Close();

                        localCommunicationState = communicationObject.State;
                        this.communicationState = localCommunicationState;
                        Logger.DebugFormat("OK.");
                        localConnectionState = ClientConnectionState.NotAuthenticated;
                    }
                    else if (localCommunicationState == CommunicationState.Faulted)
                    {
                        Logger.DebugFormat("Trying to abort {0} ... ", this.serviceName);
                        communicationObject.Abort();

                        localCommunicationState = communicationObject.State;
                        this.communicationState = localCommunicationState;
                        Logger.DebugFormat("OK.");
                        localConnectionState = ClientConnectionState.NotAuthenticated;
                    }
                    else if (localCommunicationState == CommunicationState.Closed)
                    {
                        Logger.DebugFormat("{0} already closed ... ", this.serviceName);
                        this.communicationState = localCommunicationState;
                        localConnectionState = ClientConnectionState.NotAuthenticated;
                    }
                    else
                    {
                        Logger.DebugFormat("Connection state {0} unequal opened, closed or faulted", localCommunicationState);
                    }
                }
                catch (Exception exception)
                {
                    // The channel reference is dropped before rethrowing, and the state update
                    // after the try is skipped, so connectionState keeps its prior value.
                    this.service = default(TContract);
                    Logger.ErrorFormat("Caught exception {0} while closing {1} (state: {2}):{3}", exception.GetType().Name, serviceName, localCommunicationState, exception);
                    if (exception.InnerException != null)
                    {
                        Logger.ErrorFormat("Exception has inner exception is of type {0}:{1}", exception.InnerException.GetType().Name, exception.InnerException.Message);
                    }

                    throw;
                }
                finally
                {
                    // The factory is aborted on every path once a channel exists, including after
                    // a clean Close.
                    this.channelFactory?.Abort();
                    this.channelFactory = null;
                }
            }

            this.connectionState = localConnectionState;
        }

        private void CheckAndThrowObjectDisposedException([CallerMemberName] string callerName = "")
        {
            if (isDisposed)
            {
                // CallerMemberName supplies the name of the member that made the check, for
                // example Connect or Service.
                throw new ObjectDisposedException(GetType().Name, $"Service client for '{serviceName}' is disposed. Cannot execute call to '{callerName}'.");
            }
        }

        private TContract GetService(string serverName, Credentials credentials,
    AuthApplicationType authApplicationType)
        {
            // The factory is stored in the field first so Disconnect can abort it even if later
            // setup steps throw.
            var channelFactory = this.channelFactory = this.CreateChannelFactory<TContract>(serviceName, IxdalinVmsIdentity);
            ClientCredentialsHelper.SetClientCredentials(channelFactory, authApplicationType, credentials);


            var serverAddress = new EndpointAddress(new UriBuilder(channelFactory.Endpoint.Address.Uri)
            {
                Host = serverName
            }.Uri, channelFactory.Endpoint.Address.Identity, System.Linq.Enumerable.ToArray(channelFactory.Endpoint.Address.Headers));

            return channelFactory.CreateChannel(serverAddress);
        }

        /// <summary>
        /// Subclasses supply the binding and base endpoint address; GetService then replaces only
        /// the host.
        /// </summary>
        protected abstract ChannelFactory<TChannel> CreateChannelFactory<TChannel>(string servicename, string ixdalinVmsIdentity)
            where TChannel : TContract;
    }
}
