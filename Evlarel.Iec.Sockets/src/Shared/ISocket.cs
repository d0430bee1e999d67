/*
 * The members take the same parameters as the matching System.Net.Sockets.Socket members, so an
 * implementation can hand each call on to a platform socket or wrap it in another layer.
 */
using System.Net;
using System.Net.Sockets;

namespace Evlarel.Iec.Sockets.Shared
{
	/// <summary>
	/// The socket surface the IP and TLS abstract layers implement, so the blocks never use a
	/// platform socket directly.
	/// </summary>
	internal interface ISocket
	{
		EndPoint LocalEndPoint { get; }
		EndPoint RemoteEndPoint { get; }
		bool Connected { get; }
		void Close();
		int Receive(byte[] buffer, int offset, int size, SocketFlags sFlags);
		int ReceiveFrom(byte[] buffer, ref EndPoint remoteEP);
		int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);
		int SendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP);
		/// <summary>
		/// Returns an ISocket, so an accepted connection goes through the same layer as the
		/// listener.
		/// </summary>
		ISocket Accept();
		void Bind(EndPoint endPoint);
		void Listen(int backlog);
		void Connect(IPAddress address, int port);
		bool Poll(int microSeconds, SelectMode mode);
		object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName);
		/// <summary>
		/// Overloads for int, bool and byte[] values; GetSocketOption returns an object the caller
		/// casts.
		/// </summary>
		void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue);
		void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue);
		void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue);
	}
}
