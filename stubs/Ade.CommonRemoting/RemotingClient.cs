// Stand-in for the remoting library's client: one TCP connection to the device's broker or to a
// service provider; each command is one request and one answer over the connection's stream.
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ade.CommonRemoting.Internal.Commands;

namespace Ade.CommonRemoting.Internal
{
    public class RemotingClient
    {
        TcpClient tcp;

        public object SyncRoot { get; } = new object();

        public bool IsConnected { get { return tcp != null && tcp.Connected; } }

        public Stream Stream { get { return tcp == null ? null : tcp.GetStream(); } }

        public void Connect(IPAddress address, int port)
        {
            Disconnect();
            tcp = new TcpClient { NoDelay = true };
            tcp.Connect(address, port);
        }

        public void Disconnect()
        {
            if (tcp != null) tcp.Close();
            tcp = null;
        }

        public void GetServiceProviderHandle(string serviceProviderName, ref short serviceProviderHandle)
        {
            serviceProviderHandle = (short)Wire.Call(Stream, "GetServiceProviderHandle", serviceProviderName)[0];
        }

        public void GetServiceHandles(string serviceName, string serviceProviderName, ref short serviceHandle, ref short serviceProviderHandle)
        {
            object[] handles = Wire.Call(Stream, "GetServiceHandles", serviceName, serviceProviderName);
            serviceHandle = (short)handles[0];
            serviceProviderHandle = (short)handles[1];
        }

        public IpcServiceInfo GetServiceInfo(string serviceName, short serviceProviderHandle)
        {
            return new IpcServiceInfo((int)Wire.Call(Stream, "GetServiceInfo", serviceName, serviceProviderHandle)[0]);
        }

        public IpcServiceInfo GetServiceInfo(string serviceName, string serviceProviderName)
        {
            return new IpcServiceInfo((int)Wire.Call(Stream, "GetServiceInfo", serviceName, serviceProviderName)[0]);
        }
    }
}
