// Stand-in for the controller firmware's remoting side: the service broker on 127.0.0.1:41120
// (service name -> provider port) and one service provider ("Evlarel") on a free loopback port,
// which hands out service handles and runs each call on the service class under Services/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Ade.CommonRemoting.Internal;

namespace DeviceStub
{
    public static class Device
    {
        const int BrokerPort = 41120;
        const string Provider = "Evlarel";
        static readonly object gate = new object();
        /// <summary>Service handle n is entry n-1: the interface and the instance serving it.</summary>
        static readonly List<KeyValuePair<Type, object>> services = new List<KeyValuePair<Type, object>>();
        static int providerPort;

        /// <summary>One instance of every service class, offered under each interface of Evlarel.ServiceProxies it implements.</summary>
        static Device()
        {
            foreach (Type t in typeof(Device).Assembly.GetTypes().Where(t => t.IsClass && t.IsPublic && !t.IsAbstract && t.Namespace == "DeviceStub"))
            {
                Type[] interfaces = t.GetInterfaces().Where(i => i.Assembly.GetName().Name == "Evlarel.ServiceProxies").ToArray();
                object instance = interfaces.Length > 0 ? Activator.CreateInstance(t) : null;
                foreach (Type i in interfaces) services.Add(new KeyValuePair<Type, object>(i, instance));
            }
        }

        public static void Start()
        {
            lock (gate)
            {
                if (providerPort != 0) return;
                TcpListener broker = new TcpListener(IPAddress.Loopback, BrokerPort);
                broker.Start();
                TcpListener provider = new TcpListener(IPAddress.Loopback, 0);
                provider.Start();
                providerPort = ((IPEndPoint)provider.LocalEndpoint).Port;
                Listen(broker);
                Listen(provider);
            }
        }

        /// <summary>The running instance of a service class.</summary>
        public static T Service<T>() where T : class
        {
            return services.Select(s => s.Value).OfType<T>().First();
        }

        static void Listen(TcpListener listener)
        {
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        /// <summary>Answers one request after the other until the client goes; a failing request is answered with its message.</summary>
        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    while (true)
                    {
                        object[] request = (object[])Wire.Receive(client.GetStream());
                        object answer;
                        try { answer = Answer(request); }
                        catch (Exception e) { answer = (e is TargetInvocationException ? e.InnerException : e).Message; }
                        Wire.Send(client.GetStream(), answer);
                    }
                }
                catch (Exception) { }
            }
        }

        static object[] Answer(object[] r)
        {
            int index = r.Length > 2 && r[1] is string name ? services.FindIndex(s => s.Key.FullName == name) : -1;
            switch ((string)r[0])
            {
                case "GetServiceInfo":
                    return new object[] { index >= 0 && IsProvider(r[2]) ? providerPort : 0 };
                case "GetServiceProviderHandle":
                    return new object[] { (short)(IsProvider(r[1]) ? 1 : 0) };
                case "GetServiceHandles":
                    return index >= 0 && IsProvider(r[2]) ? new object[] { (short)(index + 1), (short)1 } : new object[] { (short)0, (short)0 };
                case "Invoke":
                    KeyValuePair<Type, object> service = services[(short)r[1] - 1];
                    MethodInfo method = service.Key.GetMethods().OrderBy(m => m.MetadataToken).ElementAt((short)r[2] - 1);
                    object[] args = (object[])r[3];
                    return new object[] { method.Invoke(service.Value, args), args };
            }
            throw new NotSupportedException((string)r[0]);
        }

        static bool IsProvider(object provider)
        {
            return provider is short handle ? handle == 1 : (string)provider == Provider;
        }
    }
}
