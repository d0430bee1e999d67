/*
 * Supplies the IAbstractLayer services for code hosted in the Eclr environment: a domain check,
 * byte-array allocation and a socket factory. One shared instance hands out ISocket wrappers, each
 * owning one System.Net.Sockets.Socket and passing calls straight through to it. Sockets made by
 * CreateSocket are non-blocking and, for TCP, have Nagle disabled, so callers have to poll or
 * handle WouldBlock instead of waiting. Sockets returned by Accept are wrapped by a constructor
 * that applies no options of its own.
 */
using Evlarel.Iec.Sockets.Shared;
using Eclr;
using System;
using System.Net;
using System.Net.Sockets;

namespace Evlarel.Iec.Sockets.IP
{
	internal class AbstractLayer : IAbstractLayer
	{
		#region Abstract layer - For applications running embedded in <eclr> environment

		/// <summary>
		/// The only instance, since the constructor is private; callers reach the layer through
		/// this field.
		/// </summary>
		internal static IAbstractLayer Instance = new AbstractLayer();
		private AbstractLayer() { }
		bool IAbstractLayer.IsPrimaryDomain(object o)
		{
			return Eclr.Environment.IsPrimaryDomain(o);
		}

		byte[] IAbstractLayer.alloc_byte_array(int size)
		{
			return new byte[size];
		}

		public ISocket CreateSocket(System.Net.Sockets.AddressFamily addressFamily, System.Net.Sockets.SocketType socketType, System.Net.Sockets.ProtocolType protocolType)
		{
			return new Socket(addressFamily, socketType, protocolType);
		}

		internal class Socket : ISocket
		{
			/// <summary>
			/// The wrapped socket, created or adopted at construction; Close closes it.
			/// </summary>
			private System.Net.Sockets.Socket socket;

			/// <summary>
			/// Opens a new socket and applies the options every socket from CreateSocket gets.
			/// </summary>
			internal Socket(System.Net.Sockets.AddressFamily addressFamily, System.Net.Sockets.SocketType socketType, System.Net.Sockets.ProtocolType protocolType)
			{
				socket = new System.Net.Sockets.Socket(addressFamily, socketType, protocolType);
				if (protocolType == System.Net.Sockets.ProtocolType.Tcp)
					socket.NoDelay = true;					// no Nagle algorithm
				// In non-blocking mode, Receive, Send, Accept and Connect throw a SocketException
				// with WouldBlock instead of waiting, which Diag maps to E_WouldBlock.
				socket.Blocking = false;					// no blocking calls
			}

			/// <summary>
			/// Adopts an already open socket, as returned by Accept, leaving its options as they
			/// are.
			/// </summary>
			private Socket(System.Net.Sockets.Socket sc)
			{
				socket = sc;
			}

			EndPoint ISocket.LocalEndPoint
			{
				get { return socket.LocalEndPoint; }
			}

			EndPoint ISocket.RemoteEndPoint
			{
				get { return socket.RemoteEndPoint; }
			}

			bool ISocket.Connected
			{
				get { return socket.Connected; }
			}

			void ISocket.Close()
			{
				socket.Close();
			}

			int ISocket.Receive(byte[] buffer, int offset, int size, SocketFlags sFlags)
			{
				return socket.Receive(buffer, offset, size, sFlags);
			}

			int ISocket.ReceiveFrom(byte[] buffer, ref EndPoint remoteEP)
			{
				return socket.ReceiveFrom(buffer, ref remoteEP);
			}

			int ISocket.Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
			{
				return socket.Send(buffer, offset, size, socketFlags);
			}

			int ISocket.SendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP)
			{
				return socket.SendTo(buffer, offset, size, socketFlags, remoteEP);
			}

			// to the server
			ISocket ISocket.Accept()
			{
				return new Socket(socket.Accept());
			}

			void ISocket.Bind(EndPoint endPoint)
			{
				socket.Bind(endPoint);
			}

			void ISocket.Listen(int backlog)
			{
				socket.Listen(backlog);
			}

			// only client side
			void ISocket.Connect(IPAddress address, int port)
			{
				socket.Connect(address, port);
			}

			/// <summary>
			/// The way to wait for readiness on a non-blocking socket; the timeout is in
			/// microseconds.
			/// </summary>
			bool ISocket.Poll(int microSeconds, SelectMode mode)
			{
				return socket.Poll(microSeconds, mode);
			}

			public object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
			{
				return socket.GetSocketOption(optionLevel, optionName);
			}

			public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
			{
				socket.SetSocketOption(optionLevel, optionName, optionValue);
			}

			public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue)
			{
				socket.SetSocketOption(optionLevel, optionName, optionValue);
			}

			public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
			{
			}
		}
		#endregion
	}
}
