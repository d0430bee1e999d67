/*
 * Implements a PLC send block that writes DATA to a socket on pool threads while the cyclic scan
 * reports progress. A rising edge of REQ starts one send request. Each scan with nothing queued
 * hands one ProcessSend step to the thread pool, and each step adds its written bytes until the
 * expected count is reached. UpdateFlags copies the lock-guarded state to DONE, BUSY, STATUS and
 * ERROR, so DONE is high for one scan and no further send starts until the next rising edge.
 */
using System;
using System.Iec61131Lib;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Framework;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;

namespace Evlarel.Iec.Sockets.TLS_2
{
	[FunctionBlock()]
	[NotOverridable]
	public class TLS_SEND_2
	{
		// Inputs:
		[Input]
		public bool REQ;

		[Input]
		[DataType("DWORD")]
		public System.Int32 HANDLE;
		
		[Input]
		[DataType("UDINT")]
		public Int32 DATA_CNT;

		[Input]
		public bool SEND_SECURE;

		// Output:
		[Output]
		public bool DONE;

		[Output]
		public bool BUSY;

		[Output]
		public bool ERROR;

		[Output]
		[DataType("WORD")]
		public UInt16 STATUS;

		// InOut:
		[InOut]
		public Any DATA;

		// Member:
		private bool m_REQ;

		// Flags:
		private int m_expectedDataCount;
		private int m_sentDataCount;
		private bool m_hasPassiveClose;

		private bool m_asyncBusy;
		private bool m_done;
		private bool m_busy;
		private StatusCodes m_statusCode;
		private object m_syncLock;

		public TLS_SEND_2()
		{
			m_syncLock = new Object();
		}

		[Initialization]
		public void __Init()
		{
		}

		[Execution]
		public unsafe void __Process()
		{
			// A rising edge of REQ sizes and starts the send: DATA_CNT bytes of DATA, all of DATA
			// when it is zero; more than DATA holds is refused.
			if (TlsSocketBase.IsRisingEdge(this.REQ, ref this.m_REQ))
			{
				// InvalidDataSize stays as the status when the size check fails, because the &&
				// stops before StartSend can write statusCode. Example: DATA_CNT 600 on a 512-byte
				// DATA is refused this way, while DATA_CNT 0 sends all 512 bytes.
				StatusCodes statusCode = StatusCodes.InvalidDataSize;
				this.m_expectedDataCount = (this.DATA_CNT == 0) ? (int)this.DATA.nLength : this.DATA_CNT;
				this.m_sentDataCount = 0;
				if ((this.DATA_CNT >= 0) && (this.DATA_CNT <= (int)this.DATA.nLength)
					&& TlsSocketBase.StartSend(this.HANDLE, this.DATA.pValue, this.m_expectedDataCount, this.SEND_SECURE, out statusCode))
				{
					this.SetFlags(false, true, false, StatusCodes.ContinueSending);
				}
				else
				{
					this.SetFlags(false, false, false, statusCode);
				}
			}
			else if (TlsSocketBase.IsFallingEdge(this.REQ, ref this.m_REQ))
			{
				// A worker still running sees no active request and discards its result.
				this.SetFlags(false, false, false, StatusCodes.NoError);
			}

			bool done;
			bool busy;
			bool asyncBusy;
			this.UpdateFlags(out done, out busy, out asyncBusy);

			// One send step at a time on a pool thread until the data is out.
			if (busy && !asyncBusy && !done)
			{
				// asyncBusy is set before queuing, so later scans do not queue another step while
				// this one runs.
				this.SetFlags(false, true, true, this.m_statusCode);
				System.Threading.ThreadPool.QueueUserWorkItem(ProcessSend);
			}
		}
		
		/// <summary>
		/// Runs one send step on a pool thread. The early return covers a request already cleared
		/// by the falling edge. The socket call is made outside the lock, and its result is
		/// published only while both m_busy and m_asyncBusy are still set.
		/// </summary>
		private void ProcessSend(object state)
		{
			StatusCodes statusCode;
			bool done = false;
			bool busy = false;
			Eclr.Log.Warning("SENDER {0} - working 0", HANDLE);
			lock (this.m_syncLock)
			{
				Eclr.Log.Warning("SENDER {0} - this.m_busy = {1} this.m_asyncBusy = {2}", HANDLE, m_busy, m_asyncBusy);
				if (!this.m_busy && !this.m_asyncBusy)
				{
					return;
				}
			}

			Eclr.Log.Warning("SENDER {0} - working 1", HANDLE);
			int writeCount = TlsSocketBase.ProcessSend(
				this.HANDLE,
				this.SEND_SECURE,
				out statusCode,
				out this.m_hasPassiveClose
				);

			Eclr.Log.Warning("SENDER {0} - working 2 {1}", HANDLE, writeCount);
			// Example: 512 expected bytes written as 300 then 212 reach 512 and finish with
			// NoError, while writing more than expected finishes with InvalidDataSize. A negative
			// count ends the request with the status from ProcessSend, and zero leaves it busy for
			// another step.
			if (writeCount > 0)
			{
				this.m_sentDataCount += writeCount;
				if (this.m_sentDataCount >= this.m_expectedDataCount)
				{
					if (this.m_sentDataCount == this.m_expectedDataCount)
					{
						statusCode = StatusCodes.NoError;
					}
					else
					{
						statusCode = StatusCodes.InvalidDataSize;
						Eclr.Log.Debug("TLS_SEND_2 Handle={0} - Error (0x{1:X}) = Sent more than was expected. Sent Count = {2}, Expected Count = {3}", HANDLE, STATUS, m_sentDataCount, m_expectedDataCount);
					}
					// Finished.
					busy = false;
					done = true;
				}
				else
				{
					// Need more data.
					busy = true;
					statusCode = StatusCodes.ContinueSending;
				}
			}
			else if (writeCount < 0)
			{
				// Error.
				busy = false;
			}
			else
			{
				busy = true;
				statusCode = StatusCodes.ContinueSending;
			}
			
			lock (this.m_syncLock)
			{
				if (this.m_busy && this.m_asyncBusy)
				{
					Eclr.Log.Warning("Set done in {0} {1}  {2}", done, GetHashCode(), System.Threading.Thread.CurrentThread.ManagedThreadId);
					this.m_done = done;
					this.m_busy = busy;
					this.m_asyncBusy = false;
					this.m_statusCode = statusCode;
				}
			}
		}

		private void UpdateFlags(out bool done, out bool busy, out bool asyncBusy)
		{
			lock (this.m_syncLock)
			{
				done = this.m_done;
				busy = this.m_busy;
				asyncBusy = this.m_asyncBusy;

				this.DONE = done;
				this.BUSY = busy;

				// A finished request is consumed here, which drops BUSY and stops further sends
				// until REQ rises again.
				if (this.m_done)
				{
					this.m_done = false;
					this.m_busy = false;
				}

				this.SetStatus(this.m_statusCode);
			}
		}

		private void SetFlags(bool done, bool busy, bool asyncBusy, StatusCodes statusCode)
		{
			lock (this.m_syncLock)
			{
				this.m_done = done;
				this.m_busy = busy;
				this.m_asyncBusy = asyncBusy;
				this.m_statusCode = statusCode;
			}
		}

		private void SetInternalStatus(StatusCodes status)
		{
			lock (this.m_syncLock)
			{
				this.m_statusCode = status;
			}
		}

		/// <summary>
		/// ERROR is true exactly when STATUS lies in the inclusive Errors_Start to Errors_End
		/// range.
		/// </summary>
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
	}
}
