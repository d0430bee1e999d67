/*
 * Puts runtime environment calls and TLS socket calls behind the IAbstractLayer and ITlsSocket
 * interfaces, reached through the single shared Instance. CreateTlsSocket builds a TlsSocket
 * wrapper around an Eclr.Net.Security.TlsSocket, and most wrapper members forward straight to that
 * inner socket. Sockets made by CreateTlsSocket are switched to non-blocking, and TCP ones also
 * have NoDelay set. Sockets returned by Accept are wrapped without changing either setting.
 */
using System;
using Eclr.Collections.Generic;
using System.Collections.Concurrent;

using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using Eclr.Net.Security;

using System.Iec61131Lib;

using Evlarel.Iec.Sockets.Shared;

namespace Evlarel.Iec.Sockets.TLS
{
	// Contains abstractions of environment functions.
	internal class AbstractLayer : IAbstractLayer
	{
		/// <summary>
		/// The private constructor makes Instance the only object of this type.
		/// </summary>
		AbstractLayer() { }

		internal static IAbstractLayer Instance = new AbstractLayer();

		bool IAbstractLayer.IsPrimaryDomain(object o)
		{
			return Eclr.Environment.IsPrimaryDomain(o);
		}

		/// <summary>
		/// Plain managed allocation: a negative size makes the array creation throw
		/// OverflowException.
		/// </summary>
		byte[] IAbstractLayer.alloc_byte_array(int size)
		{
			return new byte[size];
		}

		public
		ITlsSocket CreateTlsSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
		{
			return new TlsSocket(addressFamily, socketType, protocolType);
		}

		// This is a wrapper type.
		internal class TlsSocket : ITlsSocket
		{
			Eclr.Net.Security.TlsSocket socket;

			internal TlsSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
			{
				socket = new Eclr.Net.Security.TlsSocket(addressFamily, socketType, protocolType);
				// NoDelay is a TCP option, so it is set only when the protocol is TCP.
				if (protocolType == ProtocolType.Tcp)
				{
					socket.NoDelay = true;
				}
				// The socket is switched to non-blocking before any bind, connect or TLS setup is
				// made through this wrapper.
				socket.Blocking = false;
			}

			/// <summary>
			/// Wraps a socket produced by Accept as it is, without touching its NoDelay or blocking
			/// settings.
			/// </summary>
			TlsSocket(Eclr.Net.Security.TlsSocket sc)
			{
				socket = sc;
			}

			EndPoint ISocket.LocalEndPoint
			{
				get
				{
					return socket.LocalEndPoint;
				}
			}

			EndPoint ISocket.RemoteEndPoint
			{
				get
				{
					return socket.RemoteEndPoint;
				}
			}

			bool ISocket.Connected
			{
				get
				{
					return socket.Connected;
				}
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
				// NOT SUPPORTED FOR TLS
				return 0;
			}

			int ISocket.Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
			{
				return socket.Send(buffer, offset, size, socketFlags);
			}

			int ISocket.SendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP)
			{
				// NOT SUPPORTED FOR TLS
				return 0;
			}

			/// <summary>
			/// Each accepted connection gets a new wrapper around the socket that the inner Accept
			/// returned.
			/// </summary>
			ISocket ISocket.Accept()
			{
				return new TlsSocket(socket.Accept());
			}

			void ISocket.Bind(EndPoint endPoint)
			{
				socket.Bind(endPoint);
			}

			void ISocket.Listen(int backlog)
			{
				socket.Listen(backlog);
			}

			void ISocket.Connect(IPAddress address, int port)
			{
				socket.Connect(address, port);
			}

			public void SetCipherList(string cipherList)
			{
				socket.SetCipherList(cipherList);
			}

			/// <summary>
			/// Client setup takes the trust store first, then the identity store and host name.
			/// InitServer takes the identity store before the trust store, so the argument order
			/// differs between the two.
			/// </summary>
			public void InitClient(string trustStoreName, string identityStoreName, string hostName)
			{
				socket.InitClient(trustStoreName, identityStoreName, hostName);
			}

			public void InitServer(string identityStoreName, string trustStoreName)
			{
				socket.InitServer(identityStoreName, trustStoreName);
			}

			bool ISocket.Poll(int microSeconds, System.Net.Sockets.SelectMode mode)
			{
				return socket.Poll(microSeconds, mode);
			}

			// Implemented abstraction functions.
			
			public object GetSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName)
			{
				return socket.GetSocketOption(optionLevel, optionName);
			}

			public void SetSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, Int32 optionValue)
			{
				socket.SetSocketOption(optionLevel, optionName, optionValue);
			}

			public void SetSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, Boolean optionValue)
			{
				socket.SetSocketOption(optionLevel, optionName, optionValue);
			}
    		
			public void SetSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, byte[] optionValue)
			{
			}

		}
	}
}// ns Evlarel.Iec.Sockets.TLS
