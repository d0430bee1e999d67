/*
 * Declares the operations the UDP blocks reach through AbstractLayer.Instance: creating a socket,
 * testing an object with IsPrimaryDomain, and allocating a byte array.
 */
using System;

using System.Net.Sockets;

namespace Evlarel.Iec.Sockets.IP
{
	interface IAbstractLayer
	{
		Shared.ISocket CreateSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType);

		Boolean IsPrimaryDomain(object o);

		Byte[] alloc_byte_array(Int32 size);
	}
}
