/*
 * Wraps one RemotingClient that talks to the service broker on a fixed loopback TCP port and turns
 * service and provider names into handles and service info. Each query checks its arguments and
 * the connection first. It then makes the remote call while holding the client's SyncRoot, the
 * same lock that Connect and Disconnect take, so calls from different threads never interleave on
 * the one connection. ServiceManager connects it on demand before asking for service info.
 */
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Internal.Commands;
using System;
using System.Net;
using Eclr;

namespace Evlarel.System.Rsc.Services
{
    internal class ServiceBrokerProxy : IDcgFixedTypeLayout
    {
        private const int invariantTcpPort = 41120;
        /// <summary>
        /// Connect and Disconnect both act on this single instance, so a disconnect followed by a
        /// connect reuses it instead of creating a new client.
        /// </summary>
        private RemotingClient remotingClient = new RemotingClient();

        public bool IsConnected
        {
            get
            {
                return remotingClient.IsConnected;
            }
        }

        internal void Connect()
        {
            lock (remotingClient.SyncRoot)
            {
                remotingClient.Connect(IPAddress.Loopback, invariantTcpPort);
                Log.Debug("Connected ServiceBrokerProxy successfully to: 127.0.0.1:{0}", invariantTcpPort);
            }
        }

        internal void Disconnect()
        {
            lock (remotingClient.SyncRoot)
            {
                remotingClient.Disconnect();
            }
        }

        internal void GetServiceProviderHandle(string serviceProviderName, out short serviceProviderHandle)
        {
            // The out handle is set to 0 before validation, so it reads 0 if an exception follows;
            // the remote call then fills it through ref.
            serviceProviderHandle = 0;

            if (string.IsNullOrEmpty(serviceProviderName))
            {
                throw new ArgumentNullException();
            }
            if (!IsConnected)
            {
                throw new InvalidOperationException("ServiceBokerProxy is not connected");
            }

            lock (remotingClient.SyncRoot)
            {
                remotingClient.GetServiceProviderHandle(serviceProviderName, ref serviceProviderHandle);
            }
        }

        internal void GetServiceHandles(string serviceName, string serviceProviderName, out short serviceHandle, out short serviceProviderHandle)
        {
            // Both handles start at 0 for the same reason, and the remote call fills them together
            // by ref.
            serviceProviderHandle = 0;
            serviceHandle = 0;

            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentNullException();
            }
            if (string.IsNullOrEmpty(serviceProviderName))
            {
                throw new ArgumentNullException();
            }
            if (!IsConnected)
            {
                throw new InvalidOperationException("ServiceBokerProxy is not connected");
            }

            lock (remotingClient.SyncRoot)
            {
                remotingClient.GetServiceHandles(serviceName, serviceProviderName, ref serviceHandle, ref serviceProviderHandle);
            }
        }

        internal IpcServiceInfo GetServiceInfo(string serviceName, short serviceProviderHandle)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentNullException();
            }
            // A provider handle of 0 counts as missing, which matches the 0 that the handle
            // lookups start from.
            if (serviceProviderHandle == 0)
            {
                throw new ArgumentNullException();
            }
            if (!IsConnected)
            {
                throw new InvalidOperationException("ServiceBokerProxy is not connected");
            }

            lock (remotingClient.SyncRoot)
            {
                return remotingClient.GetServiceInfo(serviceName, serviceProviderHandle);
            }
        }

        /// <summary>
        /// This overload looks up the service by provider name instead of a provider handle already
        /// fetched; ServiceManager uses it to find the local TCP port of the service.
        /// </summary>
        internal IpcServiceInfo GetServiceInfo(string serviceName, string serviceProviderName)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentNullException();
            }
            if (string.IsNullOrEmpty(serviceProviderName))
            {
                throw new ArgumentNullException();
            }
            if (!IsConnected)
            {
                throw new InvalidOperationException("ServiceBokerProxy is not connected");
            }

            lock (remotingClient.SyncRoot)
            {
                return remotingClient.GetServiceInfo(serviceName, serviceProviderName);
            }
        }
    }
}
