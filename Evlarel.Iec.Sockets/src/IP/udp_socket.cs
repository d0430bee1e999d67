/*
 * Opens, binds and closes UDP sockets and registers each socket implementation in CacheFB, whose
 * handle the send blocks use to reach it. Each public block forwards __Process to its
 * implementation object, which keeps the socket and a state machine. Ready waits for ACTIVATE,
 * Prepare latches BIND_IP and BIND_PORT, and TryCreate creates and binds the socket, retrying
 * every cycle while binding fails. ON holds until ACTIVATE falls, and Closing closes the socket
 * and returns to Ready. The implementation writes BUSY, ACTIVE, USED_PORT, STATUS and ERROR back
 * into the block it is given. UDP_SOCKET_2 adds a broadcast input and socket option pass-throughs,
 * and publishes its handle offset by CacheFB.IsNewUdpHandle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using System.Iec61131Lib;

using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using Iec61131.Engineering.Prototypes.Methods;

using Evlarel.Iec.Sockets.Shared;
using static Evlarel.Iec.Sockets.Shared.Diag;
using Iec61131.Engineering.Prototypes.Common;

namespace Evlarel.Iec.Sockets.IP
{
	[FunctionBlock]
	[NotOverridable]
	public class UDP_SOCKET : IpSocketFB
	{
		#region Interface
		[Input]
		public Boolean ACTIVATE;

		[Input]
		public IecString80 BIND_IP;

		[Input]
		public UInt16 BIND_PORT;

		[Output]
		[DataType("DWORD")]
		public Int32 HANDLE;

		[Output]
		public Boolean ACTIVE;

		[Output]
		public Boolean BUSY;

		[Output]
		public Boolean ERROR;

		[Output]
		[DataType("WORD")]
		public Status STATUS;

		[Output]
		public UInt16 USED_PORT;
		#endregion

		#region Constructor

		public UDP_SOCKET()
		{
			BIND_IP.ctor();
			impl = new UDP_SOCKET_IMPL();
		}

		/// <summary>
		/// Closes the socket if it is still open and unregisters the handle; handle 0 means
		/// __Process never ran, so nothing was registered.
		/// </summary>
		~UDP_SOCKET()
		{
			if (impl != null)
			{
				impl.cleanup();

				if (handle != 0 && CacheFB.Instance != null)
				{
					CacheFB.Instance.Remove(handle);
				}
			}
		}

		#endregion

		#region private

		internal UDP_SOCKET_IMPL impl
		{
			get;
			private set;
		}

		internal Int32 handle
		{
			get;
			private set;
		}

		/// <summary>
		/// Hides the base Active so every change also updates the ACTIVE output.
		/// </summary>
		internal new Boolean Active
		{
			set
			{
				base.Active = value;
				ACTIVE = value; // copy value to interface variable
			}
		}

		/// <summary>
		/// This method is initially called from the execution environment.
		/// </summary>
		[Initialization]
		public void __Init()
		{
		}

		/// <summary>
		/// The execution environment cyclically calls this method in order to
		/// execute the function block instance.
		/// </summary>
		[Execution]
		public void __Process()
		{
			// Registration happens once, on the first cycle, and the returned handle is kept for
			// the life of the block.
			if (handle == 0)
			{
				handle = CacheFB.Instance.Add(impl);
				HANDLE = handle;
			}

			impl.__Process(this);

			HANDLE = handle;
		}
		#endregion
	}

	/// <summary>
	/// Holds the socket and the state machine for one UDP_SOCKET and is driven with its owning
	/// block each cycle.
	/// </summary>
	internal class UDP_SOCKET_IMPL : Socket_Impl
	{
		/// <summary>
		/// Latched in Prepare and reused by TryCreate retries, so a change to BIND_IP or BIND_PORT
		/// takes effect only after ACTIVATE goes false and then true again.
		/// </summary>
		struct Inputs
		{
			internal String BindToIp;
			internal UInt16 BindToPort;
		}

		internal enum State
		{
			Ready,
			Prepare,
			TryCreate,
			ON,
			Closing
		}

		Inputs IN;

		State __state;

		// system
		internal ISocket socket
		{
			get;
			private set;
		}

		Result result;

		// implementation
		internal State current_state
		{
			get
			{
				return __state;
			}
			private set
			{
	            if(value != __state)
	            {
	                __state = value;
	            }
		    }
		}

		public void __Process(UDP_SOCKET fb)
		{
			// Reset every cycle, unlike in UDP_SEND, so an E_Bind error shows only in a cycle
			// where binding failed.
			result = Result_OK;

			Goto(fb, __state);

			// copy result to interface variables
			fb.STATUS = result.status;
			fb.ERROR = Diag.IsError(result.status);

			if (SocketDiag.Enabled)
			{
				SocketDiag.LogResult(fb.handle, SocketDiag.Source.Socket, ref result);
			}
		}

		#region Transition control

		void Next(State state)
		{
			current_state = state;
		}


		void Goto(UDP_SOCKET fb, State state)
		{
			current_state = state;
			switch (state)
			{
				case State.Ready:
				#region case State.Ready
				if (fb.ACTIVATE)
				{
					// Ready, Prepare and TryCreate run in the same cycle through recursive Goto,
					// so binding is first tried in the cycle ACTIVATE is seen.
					Goto(fb, State.Prepare);
				}
				break;
				#endregion

				case State.Prepare:
				#region case State.Prepare
				IN.BindToIp = utl.ToString(ref fb.BIND_IP);
				IN.BindToPort = fb.BIND_PORT;

				fb.BUSY = true;

				Goto(fb, State.TryCreate);
				break;
				#endregion

				case State.TryCreate:
				#region case State.TryCreate
				// Dropping ACTIVATE while a bind keeps failing goes straight to Closing, which
				// closes any socket the failed attempts created.
				if(!fb.ACTIVATE)
				{
					Goto(fb, State.Closing);
				}
				else if (impl_create_bind(fb))
				{
					// Reached only after a successful bind; after a failure the state stays
					// TryCreate and the bind is tried again on the next cycle.
					fb.Active = true;
					fb.BUSY = false;

					Goto(fb, State.ON);
				}
				break;
				#endregion

				case State.ON:
				#region case State.ON
				if (!fb.ACTIVATE)
				{
					Goto(fb, State.Closing);
				}
				break;
				#endregion

				case State.Closing:
				#region case State.Closing
				// Runs in the same cycle ACTIVATE is seen false; because of Next, Ready is checked
				// again only on the following cycle.
				fb.USED_PORT = 0;

				cleanup();

				fb.Active = false;
				fb.BUSY = false;

				Next(State.Ready);
				break;
				#endregion
			}
		}
		#endregion

		#region commands
		/// <summary>
		/// Both failure paths throw FbException, which reaches the catch in impl_create_bind and is
		/// passed to Diag.SetResult together with E_Bind.
		/// </summary>
		ISocket create_socket(System.Net.Sockets.AddressFamily af)
		{
			ISocket result = null;
			try
			{
				result = AbstractLayer.Instance.CreateSocket(af, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
			}
			catch (Exception ex)
			{
				throw new FbException(Diag.Code.E_CreateSocketError, ex);
			}

			if (result == null)
			{
				throw new FbException(Diag.Code.E_CreateSocketError0, null);
			}

			return result;
		}

		Boolean impl_create_bind(UDP_SOCKET fb)
		{
			Boolean resultIsOk = false;

			try
			{
				// An empty BIND_IP binds to IPAddress.Any; the socket's address family follows the
				// bind address, so an IPv6 BIND_IP gives an IPv6 socket.
				System.Net.IPAddress address = IN.BindToIp.Length == 0 ? IPAddress.Any : utl.GetIpAddress(IN.BindToIp);

				// A socket left from a failed bind is reused on the retry instead of being created
				// again.
				if (socket == null)
				{
					socket = create_socket(address.AddressFamily);
				}

				socket.Bind(new IPEndPoint(address, IN.BindToPort));

				// With BIND_PORT 0 the system picks a free port; reading LocalEndPoint reports the
				// port actually bound.
				fb.USED_PORT = (UInt16)utl.GetPort(socket.LocalEndPoint);

				resultIsOk = true;
			}
			catch (Exception ex)
			{
				Diag.SetResult(out result, ex, Diag.Code.E_Bind);
			}

			return resultIsOk;
		}

		internal void cleanup()
		{
			ClosePartner();
		}

		/// <summary>
		/// Setting socket to null makes the next activation create a new socket.
		/// </summary>
		internal void ClosePartner()
		{
			if (socket != null)
			{
				socket.Close();
				socket = null;
			}
		}
		#endregion
	}

	/// <summary>
	/// Variant of UDP_SOCKET with a BROADCAST input and socket option access; its HANDLE output is
	/// offset, so UDP_SEND_2 must subtract CacheFB.IsNewUdpHandle before lookup.
	/// </summary>
	[FunctionBlock]
	[NotOverridable]
	public class UDP_SOCKET_2 : SocketFB_UDP_2
	{
		#region Interface
		[Input]
		public Boolean ACTIVATE;

		[Input]
		public IecString80 BIND_IP;

		[Input]
		public UInt16 BIND_PORT;

		/// <summary>
		/// Read only when a bind succeeds; changing it while ACTIVE has no effect until the socket
		/// is reopened.
		/// </summary>
		[Input]
		public Boolean BROADCAST;

		[Output]
		[DataType("DWORD")]
		public Int32 HANDLE;

		[Output]
		public Boolean ACTIVE;

		[Output]
		public Boolean BUSY;

		[Output]
		public Boolean ERROR;

		[Output]
		[DataType("WORD")]
		public Status STATUS;

		[Output]
		public UInt16 USED_PORT;
		#endregion

		#region Constructor

		public UDP_SOCKET_2()
		{
			BIND_IP.ctor();
			impl = new UDP_SOCKET_IMPL_2();
		}

		~UDP_SOCKET_2()
		{
			if (impl != null)
			{
				impl.cleanup();

				if (handle != 0 && CacheFB.Instance != null)
				{
					CacheFB.Instance.Remove(handle);
				}
			}
		}

		#endregion

		#region private

		internal UDP_SOCKET_IMPL_2 impl
		{
			get;
			private set;
		}

		internal Int32 handle
		{
			get;
			private set;
		}

		internal new Boolean Broadcast
		{
			get
			{
				return base.Broadcast;
			}
			set
			{
				base.Broadcast = value;
			}
		}

		internal new Boolean Active
		{
			set
			{
				base.Active = value;
				ACTIVE = value; // copy value to interface variable
			}
		}

		/// <summary>
		/// This method is initially called from the execution environment.
		/// </summary>
		[Initialization]
		public void __Init()
		{
		}

		/// <summary>
		/// The execution environment cyclically calls this method in order to
		/// execute the function block instance.
		/// </summary>
		[Execution]
		public void __Process()
		{
			if (handle == 0)
			{
				handle = CacheFB.Instance.Add(impl);
				// The output is the cache handle plus CacheFB.IsNewUdpHandle; UDP_SEND_2 subtracts
				// the same value to get the key back.
				HANDLE = handle + CacheFB.IsNewUdpHandle;
			}

			impl.__Process(this);

			HANDLE = handle + CacheFB.IsNewUdpHandle;
		}

		/// <summary>
		/// Forwarded to the implementation, which decides which option names take effect.
		/// </summary>
		public System.Object getSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName)
		{
			return impl.getSocketOption(optionLevel, optionName);
		}

		public void setSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, System.Boolean optionValue)
		{
			impl.setSocketOption(optionLevel, optionName, optionValue);
		}

		public void setSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, System.Int32 optionValue)
		{
			impl.setSocketOption(optionLevel, optionName, optionValue);
		}
		#endregion
	}

	internal class UDP_SOCKET_IMPL_2 : Socket_Impl
	{
		struct Inputs
		{
			internal String BindToIp;
			internal UInt16 BindToPort;
		}

		internal enum State
		{
			Ready,
			Prepare,
			TryCreate,
			ON,
			Closing
		}

		Inputs IN;

		State __state;

		// system
		internal ISocket socket
		{
			get;
			private set;
		}

		Result result;

		// implementation
		internal State current_state
		{
			get
			{
				return __state;
			}
			private set
			{
	            if(value != __state)
	            {
	                __state = value;
	            }
		    }
		}

		public void __Process(UDP_SOCKET_2 fb)
		{
			result = Result_OK;

			Goto(fb, __state);

			// copy result to interface variables
			fb.STATUS = result.status;
			fb.ERROR = Diag.IsError(result.status);

			if (SocketDiag.Enabled)
			{
				SocketDiag.LogResult(fb.handle, SocketDiag.Source.Socket, ref result);
			}
		}

		/// <summary>
		/// Only the listed option names are read; any other name, or having no open socket, yields
		/// null.
		/// </summary>
		public Object getSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName)
		{
			Object result = null;

			switch(optionName)
			{
				case System.Net.Sockets.SocketOptionName.Debug:
				case System.Net.Sockets.SocketOptionName.ReuseAddress:
				case System.Net.Sockets.SocketOptionName.MulticastInterface:
				case System.Net.Sockets.SocketOptionName.MulticastTimeToLive:
				case System.Net.Sockets.SocketOptionName.MulticastLoopback:
				case System.Net.Sockets.SocketOptionName.Broadcast:
				case System.Net.Sockets.SocketOptionName.Linger:
				{
					result = socket?.GetSocketOption(optionLevel, optionName);
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Only Debug and KeepAlive are applied; other names, and calls without an open socket, are
		/// ignored without error.
		/// </summary>
		public void setSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, Boolean optionValue)
		{
			if (optionName == System.Net.Sockets.SocketOptionName.Debug || optionName == System.Net.Sockets.SocketOptionName.KeepAlive)
			{
				socket?.SetSocketOption(optionLevel, optionName, optionValue);
			}
		}

		/// <summary>
		/// Only Linger is applied; other names are ignored.
		/// </summary>
		public void setSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, Int32 optionValue)
		{
			if (optionName == System.Net.Sockets.SocketOptionName.Linger)
			{
				socket?.SetSocketOption(optionLevel, optionName, optionValue);
			}
		}

		#region Transition control

		void Next(State state)
		{
			current_state = state;
		}


		void Goto(UDP_SOCKET_2 fb, State state)
		{
			current_state = state;
			switch (state)
			{
				case State.Ready:
				#region case State.Ready
				if (fb.ACTIVATE)
				{
					Goto(fb, State.Prepare);
				}
				break;
				#endregion

				case State.Prepare:
				#region case State.Prepare
				IN.BindToIp = utl.ToString(ref fb.BIND_IP);
				IN.BindToPort = fb.BIND_PORT;

				fb.BUSY = true;

				Goto(fb, State.TryCreate);
				break;
				#endregion

				case State.TryCreate:
				#region case State.TryCreate
				if(!fb.ACTIVATE)
				{
					Goto(fb, State.Closing);
				}
				else if (impl_create_bind(fb))
				{
					// BROADCAST is latched here. The socket option is only ever set to true, never
					// cleared on the socket; Closing closes the socket instead.
					fb.Broadcast = fb.BROADCAST;

					if (fb.Broadcast)
					{
						socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.Broadcast, true);
					}

					fb.Active = true;
					fb.BUSY = false;

					Goto(fb, State.ON);
				}
				break;
				#endregion

				case State.ON:
				#region case State.ON
				if (!fb.ACTIVATE)
				{
					Goto(fb, State.Closing);
				}
				break;
				#endregion

				case State.Closing:
				#region case State.Closing
				fb.USED_PORT = 0;

				cleanup();

				// Cleared only after the socket is closed, so base.Broadcast matches the open
				// socket's setting.
				fb.Broadcast = false;
				fb.Active = false;
				
				fb.BUSY = false;

				Next(State.Ready);
				break;
				#endregion
			}
		}
		#endregion

		#region commands
		ISocket create_socket(System.Net.Sockets.AddressFamily af)
		{
			ISocket result = null;
			try
			{
				result = AbstractLayer.Instance.CreateSocket(af, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
			}
			catch (Exception ex)
			{
				throw new FbException(Diag.Code.E_CreateSocketError, ex);
			}

			if (result == null)
			{
				throw new FbException(Diag.Code.E_CreateSocketError0, null);
			}

			return result;
		}

		Boolean impl_create_bind(UDP_SOCKET_2 fb)
		{
			Boolean resultIsOk = false;

			try
			{
				System.Net.IPAddress address = IN.BindToIp.Length == 0 ? IPAddress.Any : utl.GetIpAddress(IN.BindToIp);

				if (socket == null)
				{
					socket = create_socket(address.AddressFamily);
				}

				socket.Bind(new IPEndPoint(address, IN.BindToPort));

				fb.USED_PORT = (UInt16)utl.GetPort(socket.LocalEndPoint);

				resultIsOk = true;
			}
			catch (Exception ex)
			{
				Diag.SetResult(out result, ex, Diag.Code.E_Bind);
			}

			return resultIsOk;
		}

		internal void cleanup()
		{
			ClosePartner();
		}

		internal void ClosePartner()
		{
			if (socket != null)
			{
				socket.Close();
				socket = null;
			}
		}
		#endregion
	}
}
