// Stand-in for the remoting library's proxy base: holds the handles and stream a proxy was
// initialized with and carries each call to the service provider.
using System;
using System.IO;
using Ade.CommonRemoting.Internal;

namespace Ade.CommonRemoting.Services
{
    public abstract class RemotingProxyBase
    {
        short serviceHandle;
        short serviceProviderHandle;
        Stream stream;

        protected RemotingProxyBase(Type serviceType, string serviceProviderName)
        {
            ServiceTypeName = serviceType.FullName;
            ServiceProviderName = serviceProviderName;
        }

        public string ServiceTypeName { get; }

        public string ServiceProviderName { get; }

        public int ConnectionState { get; private set; }

        public void Initialize(short serviceHandle, short serviceProviderHandle, Stream stream, int connectionState)
        {
            this.serviceHandle = serviceHandle;
            this.serviceProviderHandle = serviceProviderHandle;
            this.stream = stream;
            ConnectionState = connectionState;
        }

        public bool IsInitialized()
        {
            return stream != null;
        }

        /// <summary>Sends the service handle, method id and arguments (out slots as null); the answer
        /// holds the return value and every argument slot by position.</summary>
        protected ResponseMessage Invoke(CallMessage message, short methodId)
        {
            object[] args = (object[])message.Args.Clone();
            for (int i = 0; i < args.Length; i++) if (message.ArgTags[i].IsOut) args[i] = null;
            object[] answer = Wire.Call(stream, "Invoke", serviceHandle, methodId, args);
            return new ResponseMessage(answer[0], (object[])answer[1]);
        }
    }
}
