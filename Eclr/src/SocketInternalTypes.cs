/*
 * Native-layout poll modes, IPv4 endpoint and socket handle-plus-error state that socket code
 * passes by reference to the internal calls.
 */
namespace Eclr
{
    [Native]
    public enum SelectModeInternal
    {
        SelectRead = 0,
        SelectWrite = 1,
        SelectError = 2,
        SelectConnect = 3,
        SelectAccept = 4
    }

    [Native]
    public struct EndPointInternal
    {
        /// <summary>
        /// The first address byte occupies the lowest eight bits.
        /// </summary>
        public uint IPAddress;
        public int Port;
    }

    [Native]
    public struct SocketInfoInternal
    {
        public unsafe void* SocketHandle;
        public int ErrorCode;
    }
}
