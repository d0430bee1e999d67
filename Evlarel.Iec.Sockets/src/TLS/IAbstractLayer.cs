/*
 * Abstracts TLS socket creation, an object test and byte-array allocation.
 */
using System;
using System.Net.Sockets;

namespace Evlarel.Iec.Sockets.TLS
{
    interface IAbstractLayer
    {
        /// <summary>
        /// Takes the same three parameters as a System.Net.Sockets.Socket constructor.
        /// </summary>
        ITlsSocket CreateTlsSocket(System.Net.Sockets.AddressFamily addressFamily, System.Net.Sockets.SocketType socketType, System.Net.Sockets.ProtocolType protocolType);
        bool IsPrimaryDomain(object o);
        Byte[] alloc_byte_array(Int32 size);
    }
}
