/*
 * Exposes static socket operations that take the socket state as a ref SocketInfoInternal, so a
 * call can read and update the caller's struct in place. Operations that target a peer take a ref
 * EndPointInternal, data transfer works on raw byte pointers with an explicit length, and options
 * are exchanged as integer name-value pairs. The class carries the Native attribute.
 */
namespace Eclr
{
    [Native]
    public static class SocketInternal
    {
        public static void Create(ref SocketInfoInternal socketInfo, int sockType, int protType)
        {
        }

        public static bool Close(ref SocketInfoInternal socketInfo)
        {     
            return false;
        }

        /// <summary>
        /// Only the pointer and the count are passed, so buffer must point to at least length bytes
        /// for the whole call; the same holds for the other buffer methods.
        /// </summary>
        public static unsafe int SendTo(
            ref SocketInfoInternal socketInfo,
            ref EndPointInternal address,
            byte* buffer,
            int length)
        {
            return -1;
        }

        public static unsafe int ReceiveFrom(
            ref SocketInfoInternal socketInfo,
            ref EndPointInternal address,
            byte* buffer,
            int length)
        {
            return -1;
        }

        public static unsafe int Send(
            ref SocketInfoInternal socketInfo,
            byte* buffer,
            int length)
        {

            return -1;
        }

        public static unsafe int Receive(
            ref SocketInfoInternal socketInfo,
            byte* buffer,
            int length)
        {
            return -1;
        }

        /// <summary>
        /// Returns an untyped pointer rather than a SocketInfoInternal, and address is passed by
        /// ref, which lets the callee write into it.
        /// </summary>
        public static unsafe void* Accept(
            ref SocketInfoInternal socketInfo,
            ref EndPointInternal address)
        {
            return null;
        }

        public static bool Bind(
            ref SocketInfoInternal socketInfo,
            ref EndPointInternal address)
        {
            return false;
        }

        public static bool Connect(
            ref SocketInfoInternal socketInfo,
            ref EndPointInternal address)
        {
            return false;
        }

        public static bool Listen(
            ref SocketInfoInternal socketInfo,
            int backlog)
        {
            return false;
        }

        /// <summary>
        /// microsecs is unsigned, so the timeout cannot be negative.
        /// </summary>
        public static bool Poll(
            ref SocketInfoInternal socketInfo,
            int mode,
            uint microsecs)
        {
            return false;
        }

        public static void SetSocketOption(
            ref SocketInfoInternal socketInfo,
            int socketOptionName,
            int optionValue)
        {
        }

        public unsafe static int GetSocketOption(
            ref SocketInfoInternal socketInfo,
            int socketOptionName)
        {
            return 0;
        }

    }
}
