/*
 * Declares an empty Socket_Impl class with no members.
 */
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace Evlarel.Iec.Sockets.IP
{
    class Socket_Impl
    {
    }
}
