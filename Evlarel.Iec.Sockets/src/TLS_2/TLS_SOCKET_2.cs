/*
 * Implements a PLC block that opens a listening or connecting socket, optionally upgrades it to
 * TLS and publishes a HANDLE for it. Each scan first polls the existing socket through
 * ProcessListen or ProcessConnect, which also recreate it after it closes. It then reacts to edges
 * of ACTIVATE and START_TLS. HANDLE, USED_PORT and ACTIVE are set once, when the socket is
 * established: plainly, or with TLS when START_TLS is high. Socket options set before the socket
 * exists are stored and applied when it is created; Deactivate discards them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Iec61131Lib;
using Evlarel.Iec.Sockets.TLS;

using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Framework;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;

using System.Net.Sockets;
using System.Net;

namespace Evlarel.Iec.Sockets.TLS_2
{
	[FunctionBlock()]
	[NotOverridable]
	public class TLS_SOCKET_2
	{
		// Inputs:
		[Input]
		public bool ACTIVATE;

		[Input]
		public bool IS_SRV;

		[Input]
		public IecString80 BIND_IP;

		[Input]
		public UInt16 BIND_PORT;

		[Input]
		public IecString80 DEST_IP;

		[Input]
		public UInt16 DEST_PORT;

		[Input]
		public ConnectInfo CONNECT_INFO;

		[Input]
		public bool START_TLS;

		// Output:
		[Output]
		[DataType("DWORD")]
		public Int32 HANDLE;

		[Output]
		public bool ACTIVE;

		[Output]
		public bool BUSY;

		[Output]
		public bool ERROR;

		[Output]
		[DataType("WORD")]
		public UInt16 STATUS;

		[Output]
		public UInt16 USED_PORT;

		// Flags:
		private bool m_ACTIVATE;
		/// <summary>
		/// Previous START_TLS value for edge detection. It is cleared whenever the socket is torn
		/// down or replaced, so a START_TLS still held high counts as a new request.
		/// </summary>
		private bool m_START_TLS;
		/// <summary>
		/// Null before activation, after Deactivate, and when the endpoints could not be parsed;
		/// the polling methods then return at once.
		/// </summary>
		private TlsSocketBase m_socket;

		// Startup socket options.
		private StartupSocketOptions m_startupSocketOptions;

		public TLS_SOCKET_2()
		{
			BIND_IP.ctor();
			DEST_IP.ctor();
			CONNECT_INFO.ctor();
		}

		[Initialization]
		public void __Init()
		{
		}

		[Execution]
		public void __Process()
		{
			if (this.IS_SRV)
			{
				this.ProcessListen();
			}
			else // IS_CLT
			{
				this.ProcessConnect();
			}

			// Synchronise.
			this.SynchroniseStatusCodes();

			// BUSY stays true from here until the established branch below or Deactivate clears
			// it. ACTIVE is forced false while the new socket is set up.
			if (TlsSocketBase.IsRisingEdge(this.ACTIVATE, ref this.m_ACTIVATE))
			{
				this.BUSY = true;
				this.ACTIVE = false;
				if (this.IS_SRV)
				{
					this.StartListen();

				}
				else // IS_CLT
				{
					this.StartConnect();
				}
				// Synchronise.
				this.SynchroniseStatusCodes();
			}
			else
			{
				if (TlsSocketBase.IsFallingEdge(this.ACTIVATE, ref this.m_ACTIVATE))
				{
					this.Deactivate();
					// Synchronise.
					this.SynchroniseStatusCodes();
				}
			}
			
			if (ACTIVATE)
			{
				if (TlsSocketBase.IsRisingEdge(this.START_TLS, ref this.m_START_TLS))
				{
					this.StartTls();
					// Synchronise.
					this.SynchroniseStatusCodes();
				}
				else
				{
					if (TlsSocketBase.IsFallingEdge(this.START_TLS, ref this.m_START_TLS))
					{
						// Dropping START_TLS is flagged as an error only on a socket that is
						// already ACTIVE; before that it has no effect.
						if (this.ACTIVE)
						{
							this.m_socket.SetStatusCode(StatusCodes.IllegalTlsStop);
							Eclr.Log.Debug("TLS_SOCKET_2 Handle={0} - Error (0x{1:X}) = Illegal TLS Stop.",
								this.HANDLE, this.STATUS);
						}
					}
					else
					{
						if (this.START_TLS)
						{
							this.ProcessTls();
							// Synchronise.
							this.SynchroniseStatusCodes();
						}
					}
				}
				
				//
				// Common code for both.
				//

				if ((HANDLE == 0) && (m_socket != null))
				{
					// HANDLE is zero only until this branch runs, so the established outputs are
					// published once per socket. With START_TLS high, a plain connection is not
					// enough and TLS must also be up.
					if ((START_TLS && m_socket.IsTlsEstablished()) ||
						(!START_TLS && m_socket.IsEstablished()))
					{
						// Established
						this.HANDLE = m_socket.GetHandle();
						this.USED_PORT = m_socket.GetUsedPort();

						this.SetACTIVE(true);
						this.BUSY = false;

						this.SetStatus(m_socket.GetStatusCode());

						string remoteIPandPort = TlsSocketBase.GetIPEndPoint(this.HANDLE).ToString();
						if (IS_SRV)
						{
							Eclr.Log.Debug("TLS_SOCKET_2 - Server - TCP socket accepted from client {0}, HANDLE={1} DEST_IP={2}",
										remoteIPandPort, this.HANDLE, this.DEST_IP.ToString());
						}
						else
						{
							string localIPandPort = TlsSocketBase.GetLocalEndPoint(this.HANDLE).ToString();
							Eclr.Log.Debug("TLS_SOCKET_2 - Client - TCP Client {0} connected to server {1}, HANDLE={2}",
									localIPandPort, remoteIPandPort, HANDLE); 
						}
					}
				}
			}
		}

		/// <summary>
		/// Only Debug and KeepAlive are forwarded, and only once a socket exists; every other case
		/// returns null.
		/// </summary>
		public object getSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName)
		{
			object returnObject = null;

			if (m_socket != null)
			{
				// GET supported options:
				// 1. Debug
				// 2. KeepAlive
				//

				if ((optionName == System.Net.Sockets.SocketOptionName.Debug) || (optionName == System.Net.Sockets.SocketOptionName.KeepAlive))
				{
					returnObject = m_socket.getSocketOption(optionLevel, optionName);				

				}
				else
				{
					Eclr.Log.Debug("TLS_SOCKET_2.getSocketOption(), optionLevel={0}, optionName={1} is not supported",
							optionLevel, optionName);
				}
			}

			// This is for logging.
			if (returnObject == null)
			{
				Eclr.Log.Debug("getSocketOption() returnObject == null, optionLevel == {0}, optionName == {1}",
				    optionLevel, optionName);
			}

			return returnObject;
		}

		/// <summary>
		/// Debug and KeepAlive are applied to the live socket, or saved when there is none yet.
		/// Other options are ignored apart from a log entry.
		/// </summary>
		public void setSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, Boolean optionValue)
		{
			// SET supported options:
			// 1. Debug
			// 2. KeepAlive
			//

			if ((optionName == System.Net.Sockets.SocketOptionName.Debug) ||  (optionName == System.Net.Sockets.SocketOptionName.KeepAlive))
			{
				if (m_socket == null)
				{
					// If the socket is not yet open then the options are saved and set immediately after the 
					// socket is opened. The results are undefined if another SOCK_OPT_SET to the same option happens
					// in the mean time. Not all options are supported.

					// WARNING:
					//
					// Be careful here, if you change this class then make sure that the saved m_startupSocketOptions
					// are reset every time the socket is closed.

					if (!m_startupSocketOptions.hasSetOptions)
					{
						m_startupSocketOptions = new StartupSocketOptions();
						m_startupSocketOptions.hasSetOptions = true;
					}

					m_startupSocketOptions.SetOption(optionName, optionValue);

				}
				else
				{
					m_socket.setSocketOption(optionLevel, optionName, optionValue);
				}
			}
			else
			{
				Eclr.Log.Debug("TLS_SOCKET_2.getSocketOption(), optionLevel={0}, optionName={1} is not supported",
							optionLevel, optionName);
			}
		}

		
		/// <summary>
		/// Integer-valued options are not supported; the call only logs.
		/// </summary>
		public void setSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, Int32 optionValue)
		{
			Eclr.Log.Debug("TLS_SOCKET_2.getSocketOption(), optionLevel={0}, optionName={1} is not supported",
						optionLevel, optionName);	
		}

		// Implementation ********************************************************

		private void Deactivate()
		{
			// Tears down the socket, clears all outputs and counts the block as inactive. Saved
			// startup options are also dropped, so options set before the next activation start
			// from empty.
			this.BUSY = true;
			if (this.IS_SRV)
			{
				this.StopListen();
			}
			else // IS_CLT
			{
				this.StopConnect();
			}

			this.SetACTIVE(false);
			this.BUSY = false;
			this.m_START_TLS = false;
			this.ERROR = false;
			this.STATUS = 0;
			this.HANDLE = 0;
			this.USED_PORT = 0;

			// Clear out options so when the socket is created there is no risk of duplicates.
			m_startupSocketOptions = new StartupSocketOptions();
		}
		
		private void StartListen()
		{
			System.Net.IPEndPoint bindIP = this.CreateEndPoint(ref this.BIND_IP.s, this.BIND_PORT);
			System.Net.IPEndPoint destIP = this.CreateEndPoint(ref this.DEST_IP.s, this.DEST_PORT);

			if ((bindIP != null) && (destIP != null))
			{
				// Options saved before activation go to the new socket here. Only Deactivate
				// clears them, so a listener recreated after a close gets them again.
				if (m_startupSocketOptions.hasSetOptions)
				{
					m_socket = TlsSocketBase.StartListener(bindIP, destIP, ref this.m_startupSocketOptions);
				}
				else
				{
					m_socket = TlsSocketBase.StartListener(bindIP, destIP);
				}
				this.SynchroniseStatusCodes();
			}
			else
			{
				this.SetStatus(StatusCodes.WrongIpFormat);

				// NOTE: Nothing to create etc so cannot connect or listen on a wrong IP.
				// After clear STATUS etc FUNCTION in PLC program to re-trigger START.
			}
		}

		private void ProcessListen()
		{
			if (m_socket == null)
			{
				return;
			}

			// A closed listener is removed with isReset set, and a new one is started on the same
			// endpoints without ACTIVATE toggling. HANDLE returns to zero, so the next connection
			// is published afresh.
			if (m_socket.GetState() == TlsSocketBase.State.Closed)
			{
				// Stop and let START detect reconnect.
				this.StopListen(true);
				this.HANDLE = 0;

				this.BUSY = true;
				this.SetACTIVE(false);
				// A START_TLS still held high asks for TLS on the new socket.
				this.m_START_TLS = false;
				this.StartListen();
			}

			if (m_socket != null && !m_socket.IsEstablished())
			{
				// Poll.
				m_socket.ProcessAccepting();
				// STATUS is overwritten directly here even when ERROR is set, unlike in
				// SynchroniseStatusCodes.
				this.SetStatus(m_socket.GetStatusCode());
			}
		}

		private void StopListen(bool isReset = false)
		{
			if (m_socket != null)
			{
				TlsSocketBase.RemoveSocket(m_socket, isReset);
				m_socket = null;
			}
		}


		private void StartConnect()
		{
			System.Net.IPEndPoint ipEndPoint = this.CreateEndPoint(ref this.BIND_IP.s, this.BIND_PORT);
			System.Net.IPEndPoint destIP = this.CreateEndPoint(ref this.DEST_IP.s, this.DEST_PORT);

			
			if ((ipEndPoint != null) && (destIP != null))
			{
				if (m_startupSocketOptions.hasSetOptions)
				{
					m_socket = TlsSocketBase.StartConnect(ipEndPoint, destIP, ref this.m_startupSocketOptions);
				}
				else
				{
					m_socket = TlsSocketBase.StartConnect(ipEndPoint, destIP);
				}
			}
			else
			{
				this.SetStatus(StatusCodes.WrongIpFormat);

				// NOTE: Nothing to create etc so cannot connect or listen on a wrong IP.
				// After clear STATUS etc FUNCTION in PLC program to re-trigger START.
			}
		}
		
		private void ProcessConnect()
		{
			if (m_socket == null)
			{
				return;
			}

			// A latched connection error is turned back to Connecting on both the socket and
			// STATUS, so SynchroniseStatusCodes can follow later progress again.
			if (this.ERROR && m_socket.HadConnectionError())
			{
				// Remember error will be overwritten if start's completed.
				m_socket.SetStatusCode(StatusCodes.Connecting);
				this.SetStatus(StatusCodes.Connecting);
			}

			// A closed client socket is replaced at once by a new connection attempt to the same
			// endpoints, with outputs reset as for a fresh activation.
			if (m_socket.GetState() == TlsSocketBase.State.Closed)
			{
				// Stop and let START detect reconnect.
				this.StopConnect();
				this.HANDLE = 0;

				this.BUSY = true;
				this.USED_PORT = 0;
				this.SetACTIVE(false);
				this.m_START_TLS = false;
				this.StartConnect();
			}

			if (m_socket != null && !m_socket.IsEstablished())
			{
				// Async poll.
				m_socket.ProcessConnectingAsync();
			}
		}

		private void StopConnect()
		{
			if (m_socket != null)
			{
				TlsSocketBase.RemoveSocket(m_socket);
				m_socket = null;
			}
		}

		private void StartTls()
		{
			Eclr.Log.Debug("TLS_SOCKET_2 - StartTls Handle={0}", HANDLE);
			// Without a socket, the rising edge of START_TLS is ignored and BUSY is left as it is.
			if (m_socket != null)
			{
				// Copy to security wrapper type to call function.
				TlsSocketBase.ConnectInfo connectInfo = new TlsSocketBase.ConnectInfo();

				connectInfo.TrustStoreName = this.CONNECT_INFO.TrustStoreName.ToString();
				connectInfo.IdentityStoreName = this.CONNECT_INFO.IdentityStoreName.ToString();
				connectInfo.CipherList = this.CONNECT_INFO.CipherList.ToString();
				connectInfo.HostName = this.CONNECT_INFO.HostName.ToString();

				// Queue request.
				m_socket.StartTls(connectInfo);

				// Busy.
				this.BUSY = true;
			}
		}

		private void ProcessTls()
		{
			if (m_socket != null)
			{
				m_socket.ProcessTls();
				if (m_socket.IsTlsEstablished())
				{
					this.BUSY = false;
				}
			}
		}

		
		// Support ***************************************************************

		private System.Net.IPEndPoint CreateEndPoint(ref IecStringEx s, int port)
		{
			// Example: an empty string with port 0 gives IPAddress.Any on port 0, and a parsable
			// address gives that address with the port. Unparsable text gives null, which the
			// start methods report as WrongIpFormat.
			System.Net.IPEndPoint ep = null;

			if (s.currentLength > 0)
			{
				System.Net.IPAddress ip;
				if (System.Net.IPAddress.TryParse(s.ToString(), out ip))
				{
					ep = new System.Net.IPEndPoint(ip, port);
				}
			}
			else
			{
				ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, port);
			}

			return ep;
		}

		private void SetStatus(StatusCodes status)
		{
			this.STATUS = (UInt16)status;

			if (this.STATUS >= (UInt16)StatusCodes.Errors_Start && this.STATUS <= (UInt16)StatusCodes.Errors_End)
			{
				this.ERROR = true;
			}
			else
			{
				this.ERROR = false;
			}
		}

		/// <summary>
		/// The socket status is copied only while ERROR is clear, so an error stays on STATUS until
		/// something resets ERROR, such as Deactivate or the Connecting reset in ProcessConnect.
		/// </summary>
		private void SynchroniseStatusCodes()
		{
			if (m_socket != null && !this.ERROR)
			{
				StatusCodes statusCode = m_socket.GetStatusCode();
				this.SetStatus(statusCode);
			}
		}

		/// <summary>
		/// The shared active socket count changes only on a real transition of ACTIVE, so repeated
		/// calls with the same value do not count twice.
		/// </summary>
		private void SetACTIVE(bool value)
		{
			if (ACTIVE != value)
			{
				if (value)
				{
					TlsSocketBase.IncrementActiveSocketCount();
				}
				else
				{
					TlsSocketBase.DecrementActiveSocketCount();
				}

				this.ACTIVE = value;
			}
		}
	}
}
