/*
 * Extends ISocket with TLS setup: a cipher list, and client or server initialization.
 */
using System;
using Evlarel.Iec.Sockets.Shared;

namespace Evlarel.Iec.Sockets.TLS
{
	internal interface ITlsSocket : ISocket
	{
		void SetCipherList(String cipherList);
		void InitClient(string trustStoreName, string identityStoreName, string hostName);
		/// <summary>
		/// The argument order is identity store then trust store, the reverse of InitClient.
		/// </summary>
		void InitServer(string identityStoreName, string trustStoreName);
	}
}
