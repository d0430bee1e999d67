/*
 * Sends a UDP payload for each request through a socket that a UDP socket block registered in
 * CacheFB, found by its handle. Each block runs a state machine from __Process. Ready latches the
 * inputs and copies DATA into a reusable byte buffer. Sending calls SendTo until the whole length
 * is out. End holds until REQ falls before a new request is accepted. The result field persists
 * between cycles and is copied to STATUS and ERROR after every step. UDP_SEND_2 differs only in
 * subtracting CacheFB.IsNewUdpHandle from HANDLE and in using the Udp_2 lookup, which matches the
 * offset handle that UDP_SOCKET_2 publishes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using System.Iec61131Lib;

using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;

using Evlarel.Iec.Sockets.Shared;
using static Evlarel.Iec.Sockets.Shared.Diag;

namespace Evlarel.Iec.Sockets.IP
{
	[FunctionBlock]
	[NotOverridable]
	public class UDP_SEND
	{
		#region Interface
		[Input]
		public Boolean REQ;

		[Input][DataType("DWORD")]
		public Int32 HANDLE;

		[Input]
		public IecString80 DEST_IP;

		[Input]
		public UInt16 DEST_PORT;

		/// <summary>
		/// Number of bytes of DATA to send; the constructor default WHOLE_DATA sends DATA.nLength
		/// bytes.
		/// </summary>
		[Input][DataType("UDINT")]
		public Int32 DATA_CNT;

		[Output]
		public Boolean DONE;

		[Output]
		public Boolean BUSY;

		[Output]
		public Boolean ERROR;

		[Output][DataType("WORD")]
		public Status STATUS;

		[InOut]
		public Any DATA;
		#endregion

		#region Constructor

		public UDP_SEND()
		{
			DEST_IP.ctor();
			DATA_CNT = WHOLE_DATA;
		}

		#endregion

		#region Implementation
		/// <summary>
		/// Snapshot of the inputs taken when REQ is seen in Ready, so input changes during a send
		/// do not affect it.
		/// </summary>
		struct Inputs
		{
			internal Int32 Handle;
			internal String DestinationIp;
			internal UInt16 DestinationPort;
			internal Int32 SendLength;
		}

		internal enum State
		{
			Ready,
			Sending,
			Error,
			End
		}

		internal const Int32 WHOLE_DATA = -1;

		Inputs IN;

		State _state;
		internal State current_state
		{
			get
			{
				return _state;
			}
			private set
			{
				if (value != _state)
				{
					_state = value;
				}
			}
		}

		/// <summary>
		/// send_offset counts the bytes already passed to SendTo and send_length is the total for
		/// the current request; the request is complete when the offset reaches the length.
		/// </summary>
		Int32 send_offset;
		Int32 send_length;

		/// <summary>
		/// Reused across requests and reallocated only when too small, so it may be longer than
		/// send_length; SendTo is bounded by send_length, not by the array length. For example, a
		/// 200-byte send followed by a 50-byte send reuses the 200-byte array.
		/// </summary>
		Byte[] send_bytes;

		/// <summary>
		/// Not reset at the start of a cycle, so a status stays until a state overwrites it;
		/// prepare_sending returns this carried-over value when it sets nothing.
		/// </summary>
		Result result = Result_OK;

		[Initialization]
		public void __Init()
		{
		}

		[Execution]
		public void __Process()
		{
			// Runs one step from the stored state, or several when Goto recurses; the outputs
			// below reflect whatever result that step left.
			Goto(_state);

			STATUS = result.status;
			ERROR = Diag.IsError(result.status);

			if (SocketDiag.Enabled)
			{
				SocketDiag.LogResult(HANDLE, SocketDiag.Source.Send, ref result);
			}

			// Runs after every cycle so the buffer is dropped once the handle no longer resolves
			// to an open socket.
			cleanup_if_not_connected();
		}

		/// <summary>
		/// Changes state without running it, so the new state's work happens on the next cycle;
		/// Goto runs the new state at once.
		/// </summary>
		void Next(State state)
		{
			current_state = state;
		}


		void Goto(State state)
		{
			current_state = state;
			switch (state)
			{
				case State.Ready:
				#region case State.Ready
				// A send starts only in Ready, and Ready is reached again only after REQ is false
				// in End, so holding REQ true sends once.
				if (REQ)
				{
					IN.Handle = HANDLE;
					IN.DestinationIp = utl.ToString(ref DEST_IP);
					IN.DestinationPort = DEST_PORT;
					IN.SendLength = DATA_CNT;

					BUSY = true;

					// On success the first SendTo happens in this same cycle through the recursive
					// Goto.
					if (prepare_sending())
					{
						Goto(State.Sending);
					}
					else
					{
						Goto(State.Error);
					}
				}
				break;
				#endregion

				case State.Sending:
				#region case State.Sending
				if (impl_sending())
				{
					// Example: send_length is 100 and SendTo returns 100, so the offset becomes
					// 100 and the block finishes. If SendTo returned 60, the block would stay in
					// Sending and send the remaining 40 from offset 60 on the next cycle.
					if (send_offset >= send_length)
					{
						DONE = true;
						BUSY = false;

						Diag.SetResult(out result, Diag.Code.OK_Udp_Sent);

						// Next is used rather than Goto, so DONE stays true in this cycle's
						// outputs and End clears it on the following cycle.
						Next(State.End);
					}
					else
					{
						Diag.SetResult(out result, Diag.Code.S_ContinueSending);
					}
				}
				else
				{
					Goto(State.Error);
				}
				break;
				#endregion

				case State.Error:
				#region case State.Error
				// The error code from prepare_sending or impl_sending is still in result, so ERROR
				// is true for this cycle; End replaces it with OK_Udp_SendEnd on the next one.
				BUSY = false;
				Next(State.End);
				break;
				#endregion

				case State.End:
				#region case State.end
				DONE = false;
				Diag.SetResult(out result, Diag.Code.OK_Udp_SendEnd);

				// While REQ stays true the block remains in End each cycle.
				if (!REQ)
				{
					Goto(State.Ready);
				}
				break;
				#endregion
			}
		}

		void cleanup_if_not_connected()
		{
			// Clearing the buffer makes prepare_sending allocate a fresh one for the next request.
			if (send_bytes != null)
			{
				var impl = CacheFB.Instance.Udp(IN.Handle);
				if (impl == null || impl.socket == null)
				{
					send_bytes = null;
				}
			}
		}

		bool prepare_sending()
		{
			// When the handle has no open socket, nothing is set here and the return value is the
			// status result already holds; if that status counts as OK, the Sending step then
			// reports E_NotConnected5.
			var impl = CacheFB.Instance.Udp(IN.Handle);
			// The check is skipped for WHOLE_DATA because -1 cast to UInt32 is 0xFFFFFFFF and
			// would always fail. For example, DATA_CNT 100 with a 64-byte DATA gives E_MessageSize4.
			if (DATA.nLength < (UInt32)IN.SendLength && IN.SendLength != WHOLE_DATA)
			{
				Diag.SetResult(out result, Diag.Code.E_MessageSize4);
			}
			else if (impl != null && impl.socket != null)
			{
				send_offset = 0;
				send_length = IN.SendLength == WHOLE_DATA ? (Int32)DATA.nLength : IN.SendLength;

				try
				{
					if (send_bytes == null || send_bytes.Length < send_length)
					{
						send_bytes = AbstractLayer.Instance.alloc_byte_array(send_length);
					}

					// Copies exactly send_length bytes from the start of DATA; an allocation or
					// copy failure is reported as E_OutOfMemory2 and makes this method return
					// false.
					utl.CopyTo(ref DATA, send_length, send_bytes);
				}
				catch (Exception ex)
				{
					Diag.SetResult(out result, ex, Diag.Code.E_OutOfMemory2);
				}
			}

			return Diag.IsOK(result.status);
		}

		bool impl_sending()
		{
			try
			{
				// The socket is looked up again on each step because the socket block may close it
				// between cycles.
				var impl = CacheFB.Instance.Udp(IN.Handle);
				if (impl == null || impl.socket == null)
				{
					Diag.SetResult(out result, Diag.Code.E_NotConnected5);
				}
				else if (send_offset <= send_length)
				{
					// The destination is parsed on every call, so an invalid IP string raises an
					// exception and gives E_Send0.
					EndPoint remoteTo = new IPEndPoint(utl.GetIpAddress(IN.DestinationIp), IN.DestinationPort);

					// Sends the unsent tail starting at send_offset; the returned byte count
					// advances the offset.
					Int32 count = impl.socket.SendTo(send_bytes, send_offset, send_length - send_offset, SocketFlags.None, remoteTo);

					send_offset += count;
				}
			}
			catch (Exception ex)
			{
				// Any exception from parsing the address or from SendTo ends the request through
				// the Error state.
				Diag.SetResult(out result, ex, Diag.Code.E_Send0);
			}

			// A false result makes the Sending state jump to Error in the same cycle.
			return Diag.IsOK(result.status);
		}

		#endregion
	}

	/// <summary>
	/// Same behaviour as UDP_SEND; only the handle translation and the cache lookup differ.
	/// </summary>
	[FunctionBlock]
	[NotOverridable]
	public class UDP_SEND_2
	{
		#region Interface
		[Input]
		public Boolean REQ;

		[Input][DataType("DWORD")]
		public Int32 HANDLE;

		[Input]
		public IecString80 DEST_IP;

		[Input]
		public UInt16 DEST_PORT;

		[Input][DataType("UDINT")]
		public Int32 DATA_CNT;

		[Output]
		public Boolean DONE;

		[Output]
		public Boolean BUSY;

		[Output]
		public Boolean ERROR;

		[Output][DataType("WORD")]
		public Status STATUS;

		[InOut]
		public Any DATA;
		#endregion

		#region Constructor

		public UDP_SEND_2()
		{
			DEST_IP.ctor();
			DATA_CNT = WHOLE_DATA;
		}

		#endregion

		#region Implementation
		struct Inputs
		{
			internal Int32 Handle;
			internal String DestinationIp;
			internal UInt16 DestinationPort;
			internal Int32 SendLength;
		}

		internal enum State
		{
			Ready,
			Sending,
			Error,
			End
		}

		internal const Int32 WHOLE_DATA = -1;

		Inputs IN;

		State _state;
		internal State current_state
		{
			get
			{
				return _state;
			}
			private set
			{
				if (value != _state)
				{
					_state = value;
				}
			}
		}

		Int32 send_offset;
		Int32 send_length;

		Byte[] send_bytes;

		Result result = Result_OK;

		[Initialization]
		public void __Init()
		{
		}

		[Execution]
		public void __Process()
		{
			Goto(_state);

			STATUS = result.status;
			ERROR = Diag.IsError(result.status);

			if (SocketDiag.Enabled)
			{
				SocketDiag.LogResult(HANDLE, SocketDiag.Source.Send, ref result);
			}

			cleanup_if_not_connected();
		}

		void Next(State state)
		{
			current_state = state;
		}


		void Goto(State state)
		{
			current_state = state;
			switch (state)
			{
				case State.Ready:
				#region case State.Ready
				if (REQ)
				{
					// UDP_SOCKET_2 publishes its cache handle plus CacheFB.IsNewUdpHandle, so
					// subtracting that value recovers the key that Udp_2 looks up.
					IN.Handle = HANDLE - CacheFB.IsNewUdpHandle;
					IN.DestinationIp = utl.ToString(ref DEST_IP);
					IN.DestinationPort = DEST_PORT;
					IN.SendLength = DATA_CNT;

					BUSY = true;

					if (prepare_sending())
					{
						Goto(State.Sending);
					}
					else
					{
						Goto(State.Error);
					}
				}
				break;
				#endregion

				case State.Sending:
				#region case State.Sending
				if (impl_sending())
				{
					if (send_offset >= send_length)
					{
						DONE = true;
						BUSY = false;

						Diag.SetResult(out result, Diag.Code.OK_Udp_Sent);

						Next(State.End);
					}
					else
					{
						Diag.SetResult(out result, Diag.Code.S_ContinueSending);
					}
				}
				else
				{
					Goto(State.Error);
				}
				break;
				#endregion

				case State.Error:
				#region case State.Error
				BUSY = false;
				Next(State.End);
				break;
				#endregion

				case State.End:
				#region case State.end
				DONE = false;
				Diag.SetResult(out result, Diag.Code.OK_Udp_SendEnd);

				if (!REQ)
				{
					Goto(State.Ready);
				}
				break;
				#endregion
			}
		}

		void cleanup_if_not_connected()
		{
			if (send_bytes != null)
			{
				var impl = CacheFB.Instance.Udp_2(IN.Handle);
				if (impl == null || impl.socket == null)
				{
					send_bytes = null;
				}
			}
		}

		bool prepare_sending()
		{
			// Udp_2 resolves handles registered by UDP_SOCKET_2; the checks that follow match
			// UDP_SEND.prepare_sending.
			var impl = CacheFB.Instance.Udp_2(IN.Handle);
			if (DATA.nLength < (UInt32)IN.SendLength && IN.SendLength != WHOLE_DATA)
			{
				Diag.SetResult(out result, Diag.Code.E_MessageSize4);
			}
			else if (impl != null && impl.socket != null)
			{
				send_offset = 0;
				send_length = IN.SendLength == WHOLE_DATA ? (Int32)DATA.nLength : IN.SendLength;

				try
				{
					if (send_bytes == null || send_bytes.Length < send_length)
					{
						send_bytes = AbstractLayer.Instance.alloc_byte_array(send_length);
					}

					utl.CopyTo(ref DATA, send_length, send_bytes);
				}
				catch (Exception ex)
				{
					Diag.SetResult(out result, ex, Diag.Code.E_OutOfMemory2);
				}
			}

			return Diag.IsOK(result.status);
		}

		bool impl_sending()
		{
			try
			{
				var impl = CacheFB.Instance.Udp_2(IN.Handle);
				if (impl == null || impl.socket == null)
				{
					Diag.SetResult(out result, Diag.Code.E_NotConnected5);
				}
				else if (send_offset <= send_length)
				{
					EndPoint remoteTo = new IPEndPoint(utl.GetIpAddress(IN.DestinationIp), IN.DestinationPort);

					Int32 count = impl.socket.SendTo(send_bytes, send_offset, send_length - send_offset, SocketFlags.None, remoteTo);

					send_offset += count;
				}
			}
			catch (Exception ex)
			{
				Diag.SetResult(out result, ex, Diag.Code.E_Send0);
			}

			return Diag.IsOK(result.status);
		}

		#endregion
	}
}
