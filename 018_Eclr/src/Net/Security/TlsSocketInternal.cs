using System.Net.Sockets;

namespace Eclr.Net.Security
{
    /// <summary>
    /// Every member here reports failure. Create sets ProtocolNotSupported and leaves SocketHandle
    /// null, so constructing a TlsSocket on this build always throws SocketException. The bool
    /// methods return false, and the byte-count methods return -1.
    /// </summary>
    internal static class TlsSocketInternal
    {
        internal static void Create(ref SocketInfoInternal socketInfo, int sockType, int protType)
        {
            socketInfo.ErrorCode = (int)SocketError.ProtocolNotSupported;
        }

        internal static bool Close(ref SocketInfoInternal socketInfo)
        {
            // The result is not read by TlsSocket.Dispose.
            return false;
        }

        internal static unsafe int SendTo(ref SocketInfoInternal socketInfo, ref EndPointInternal address, byte* buffer, int length)
        {
            return -1;
        }

        internal static unsafe int ReceiveFrom(ref SocketInfoInternal socketInfo, ref EndPointInternal address, byte* buffer, int length)
        {
            return -1;
        }

        internal static unsafe int Send(ref SocketInfoInternal socketInfo, byte* buffer, int length)
        {
            return -1;
        }

        internal static unsafe int Receive(ref SocketInfoInternal socketInfo, byte* buffer, int length)
        {
            return -1;
        }

        internal static unsafe void* Accept(ref SocketInfoInternal socketInfo, ref EndPointInternal address)
        {
            return null;
        }

        internal static bool Bind(ref SocketInfoInternal socketInfo, ref EndPointInternal address)
        {
            return false;
        }

        internal static bool Connect(ref SocketInfoInternal socketInfo, ref EndPointInternal address)
        {
            return false;
        }

        internal static bool Listen(ref SocketInfoInternal socketInfo, int backlog)
        {
            return false;
        }

        internal static bool Poll(ref SocketInfoInternal socketInfo, int mode, uint microsecs)
        {
            // Returning false with ErrorCode unchanged makes callers treat the condition as not
            // yet met.
            return false;
        }

        internal static void SetSocketOption(ref SocketInfoInternal socketInfo, int socketOptionName, int optionValue)
        {
        }

        internal static int GetSocketOption(ref SocketInfoInternal socketInfo, int socketOptionName)
        {
            return 0;
        }

        internal static void InitClient(ref SocketInfoInternal socketInfo, string trustStoreName, string identityStoreName, string hostName)
        {
        }

        internal static void InitServer(ref SocketInfoInternal socketInfo, string identityStoreName, string trustStoreName)
        {
        }

        internal static void SetCipherList(ref SocketInfoInternal socketInfo, string cipherList)
        {
        }
    }
}
