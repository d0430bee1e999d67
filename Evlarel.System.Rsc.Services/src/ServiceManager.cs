/*
 * Keeps one shared manager that creates and re-initializes remoting proxies for services. It asks
 * the broker proxy where a service lives, opens or reuses one RemotingClient per local TCP port,
 * fetches the service handles and passes them with that client's stream to the proxy. The static
 * constructor ties the shared instance to PLC setup, reset and exception-task events, which
 * connect, disconnect or fully reconnect it. A connection state counter is stamped on each proxy
 * at initialization, and Reconnect bumps it so that IsServiceInitialized rejects older proxies.
 */
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Internal.Commands;
using Ade.CommonRemoting.Services;
using Eclr;
using System;
using System.Collections.Generic;
using System.Net;

namespace Evlarel.System.Rsc.Services
{
    public class ServiceManager : IDcgFixedTypeLayout, IDisposable
    {
        static ServiceManager instance;

        /// <summary>
        /// This runs once, before the first use of the type, so only the shared instance gets event
        /// handlers; instances made with the public constructor receive none.
        /// </summary>
        static ServiceManager()
        {
            instance = new ServiceManager();

            EvlarelDomain.Instance.SetupPlc += instance.EvlarelDomainOnSetupPlc;
            EvlarelDomain.Instance.ResetPlc += instance.EvlarelDomainOnResetPlc;
            EvlarelDomain.Instance.InitExceptionTask += instance.EvlarelDomainOnInitExceptionTask;
        }

        private ServiceBrokerProxy serviceBrokerProxy = new ServiceBrokerProxy();
        /// <summary>
        /// The key is the local TCP port from the service info, so services on the same port share
        /// one client and its stream; entries are only removed all at once in Disconnect.
        /// </summary>
        private Dictionary<int, RemotingClient> clients = new Dictionary<int,RemotingClient>();
        /// <summary>
        /// Each proxy receives this value in Initialize. For example, proxies stamped with 1 fail
        /// IsServiceInitialized once Reconnect raises it to 2.
        /// </summary>
        private int connectionState;

        public static ServiceManager Instance
        {
            get
            {
                return instance;
            }
        }

        public ServiceManager()
        {
            // Start with the '+' sign so that after the initial client registration, the constant '0'
            // is not used as valid connection state for a client
            this.connectionState = +1;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Gets and initialize a new service proxy
        /// </summary>
        public object GetService(Type serviceType, Type proxyType, string serviceProviderName = "Evlarel")
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException();
            }
            if (proxyType == null)
            {
                throw new ArgumentNullException();
            }
            if (string.IsNullOrEmpty(serviceProviderName))
            {
                throw new ArgumentNullException();
            }

            // The broker link is connected lazily when it is down, for example after Disconnect. A
            // failed connect throws, whereas a service that cannot be found returns null.
            if (!serviceBrokerProxy.IsConnected)
            {
                serviceBrokerProxy.Connect();
                if (!serviceBrokerProxy.IsConnected)
                {
                    throw new InvalidOperationException("ServiceBrokerProxy could not connect");
                }
            }

            short serviceHandle = 0;
            short serviceProviderHandle = 0;
            string serviceName = serviceType.FullName;
            
            IpcServiceInfo serviceInfo = serviceBrokerProxy.GetServiceInfo(serviceName, serviceProviderName);
            if (serviceInfo == null || serviceInfo.IsEmpty)
            {
                // Because the service cannot be retrieved, the service FB is not linked in the plc
                return null;
            }

            RemotingClient client;
            // A client that fails to connect is never added to the dictionary, so the next lookup
            // for that port tries again.
            if (!clients.TryGetValue(serviceInfo.LocalTcpPort, out client))
            {
                // Make remoting connection a.s.a.p.

                try
                {
                    client = new RemotingClient();
                    client.Connect(IPAddress.Loopback, serviceInfo.LocalTcpPort);
                    clients.Add(serviceInfo.LocalTcpPort, client);
                }
                catch (Exception ex)
                {
                    Log.Error("ServiceManager could not connect to tcp://localhost:{0} to get service '{1}': {2}", serviceInfo.LocalTcpPort,
                            serviceName, ex.ToString());
                    return null;
                }
            }

            // The handles come from the per-port client rather than the broker; both start at 0
            // and are filled by ref.
            client.GetServiceHandles(serviceName, serviceProviderName, ref serviceHandle, ref serviceProviderHandle);

            // proxyType is expected to derive from RemotingProxyBase and have a parameterless
            // constructor for Activator.CreateInstance.
            RemotingProxyBase serviceProxy = Activator.CreateInstance(proxyType) as RemotingProxyBase;
            serviceProxy.Initialize(serviceHandle, serviceProviderHandle, client.Stream, this.connectionState);

            Log.Debug("ServiceManager created service '{0}'", serviceName);
            return serviceProxy;
        }

        /// <summary>
        /// Re-initializes an existing proxy in place, using the same lookup as GetService but
        /// reading the type and provider names from the proxy. It returns false where GetService
        /// returns null, and it brings a stale proxy up to the current connection state.
        /// </summary>
        public bool InitializeService(RemotingProxyBase serviceProxy)
        {
            if (!serviceBrokerProxy.IsConnected)
            {
                serviceBrokerProxy.Connect();
                if (!serviceBrokerProxy.IsConnected)
                {
                    throw new InvalidOperationException("ServiceBrokerProxy could not connect");
                }
            }

            short serviceHandle = 0;
            short serviceProviderHandle = 0;
            string serviceTypeName = serviceProxy.ServiceTypeName;
            string serviceProviderName = serviceProxy.ServiceProviderName;

            IpcServiceInfo serviceInfo = serviceBrokerProxy.GetServiceInfo(serviceTypeName, serviceProviderName);
            if (serviceInfo == null || serviceInfo.IsEmpty)
            {
                // Because the service cannot be retrieved, the service FB is not linked in the plc
                return false;
            }

            RemotingClient client;
            if (!clients.TryGetValue(serviceInfo.LocalTcpPort, out client))
            {
                // Make remoting connection a.s.a.p.

                try
                {
                    client = new RemotingClient();
                    client.Connect(IPAddress.Loopback, serviceInfo.LocalTcpPort);
                    clients.Add(serviceInfo.LocalTcpPort, client);
                }
                catch (Exception ex)
                {
                    Log.Error("ServiceManager could not connect to tcp://localhost:{0} to get service '{1}:{2}': {3}", serviceInfo.LocalTcpPort,
                            serviceProviderName, serviceTypeName, ex.ToString());
                    return false;
                }
            }

            client.GetServiceHandles(serviceTypeName, serviceProviderName, ref serviceHandle, ref serviceProviderHandle);

            serviceProxy.Initialize(serviceHandle, serviceProviderHandle, client.Stream, this.connectionState);
            return true;
        }

        public bool IsServiceInitialized(RemotingProxyBase serviceProxy)
        {
            // Both checks are needed, because a proxy initialized before the last Reconnect still
            // reports IsInitialized but carries an older connection state.
            return serviceProxy.IsInitialized() && this.connectionState == serviceProxy.ConnectionState;
        }

        internal void Connect()
        {
            // No connection to ServiceProvider or PCP service are made here. This is arranged on-demand via GetService.
            serviceBrokerProxy.Connect();
        }

        /// <summary>
        /// The per-port clients are closed and forgotten first, so the next lookup opens fresh
        /// ones; the connection state is left unchanged here.
        /// </summary>
        internal void Disconnect()
        {
            foreach (var client in clients)
            {
                client.Value.Disconnect();
            }
            clients.Clear();

            serviceBrokerProxy.Disconnect();
        }

        /// <summary>
        /// Only the broker is reconnected; per-port clients return on the next lookup. When
        /// initializeProxies is false, existing proxies keep a matching connection state.
        /// </summary>
        internal void Reconnect(bool initializeProxies = true)
        {
            Disconnect();
            Connect();

            if (initializeProxies)
            {
                // Invalidate all service proxies by increasing the connection state (which turns it out of sync).
                // The next time the RemotingProxy may be called, GetService is called lazily internally.
                ++this.connectionState;

                Log.Info("ServiceManager demands reconnection of all service proxies");
            }
        }

        private void EvlarelDomainOnSetupPlc(object sender, EventArgs e)
        {
            // Both PLC handlers act only when the PLC is not changing; setup connects only the
            // broker.
            if (!PlcChangeArgs.GetIsChanging(e))
            {
                Connect();
            }
        }

        private void EvlarelDomainOnResetPlc(object sender, EventArgs e)
        {
            if (!PlcChangeArgs.GetIsChanging(e))
            {
                Disconnect();
            }
        }

        private void EvlarelDomainOnInitExceptionTask(object sender, EventArgs e)
        {
            // Force reconnection of clients
            Reconnect();
        }
    }
}
