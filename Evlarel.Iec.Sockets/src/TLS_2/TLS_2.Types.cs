/*
 * Holds the settings for a TLS connection and records socket options before a socket exists, to
 * replay them later onto a TlsSocket. Callers record options with SetOption, then
 * ApplySocketOptions writes only the recorded boolean options to the socket.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Eclr.Net.Security;
using Iec61131.Engineering.Prototypes.Types;
using System.Iec61131Lib;

namespace Evlarel.Iec.Sockets.TLS_2 {
	[Structure]
	public struct ConnectInfo {
		public IecString80 TrustStoreName;
		public IecString80 IdentityStoreName;
		public IecString80 CipherList;
		public IecString80 HostName;
		/// <summary>
		/// Each of the four string fields is set up through its own ctor call.
		/// </summary>
		public void ctor() { TrustStoreName.ctor(); IdentityStoreName.ctor(); CipherList.ctor(); HostName.ctor(); }
	}

	public struct StartupSocketOptions {

		public bool hasSetOptions;

		public bool hasNoDelay;
		public bool noDelayValue;

		public bool hasKeepAlive;
		public bool keepAliveValue;

		public bool hasLinger;
		public int lingerValue;

		/// <summary>
		/// Copies every flag and value from the source, so the copy replays the same options.
		/// </summary>
		public StartupSocketOptions(ref StartupSocketOptions startupSocketOptions) {
			this.hasSetOptions = startupSocketOptions.hasSetOptions;

			this.hasNoDelay = startupSocketOptions.hasNoDelay;
			this.noDelayValue = startupSocketOptions.noDelayValue;

			this.hasKeepAlive = startupSocketOptions.hasKeepAlive;
			this.keepAliveValue = startupSocketOptions.keepAliveValue;

			this.hasLinger = startupSocketOptions.hasLinger;
			this.lingerValue = startupSocketOptions.lingerValue;
		}

		/// <summary>
		/// Option names other than the two handled cases only set hasSetOptions.
		/// </summary>
		public void SetOption(SocketOptionName optionName, bool value) {
			this.hasSetOptions = true;
			switch (optionName) {
				case SocketOptionName.Debug:{
					this.hasNoDelay = true;
					this.noDelayValue = value;
					break;
				}
				case SocketOptionName.KeepAlive:{
					this.hasKeepAlive = true;
					this.keepAliveValue = value;
					break;
				}
			}
		}

		public void SetOption(SocketOptionName optionName, int value) {
			this.hasSetOptions = true;
		}

		internal void ApplySocketOptions(TlsSocket tlsSocket) {
			// A default instance, where SetOption was never called, leaves the socket untouched.
			if (!this.hasSetOptions) {
				return;
			}
			// Each option is written only when its has-flag was set, so options never recorded are
			// not changed on the socket.
			if (this.hasNoDelay) {
				tlsSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, this.noDelayValue);
			}
			if (this.hasKeepAlive) {
				tlsSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, this.keepAliveValue);
			}
		}
	}

}
