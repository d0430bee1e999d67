/*
 * Implements a PLC receive block that reads socket data into DATA on pool threads while the cyclic
 * scan polls for the result. A rising edge of EN_R sizes the request. Each scan with EN_R high
 * starts a receive when none is running and the last one did not fail. ProcessReceive runs one
 * receive step per queued work item and publishes its outcome through the lock-guarded m_ fields.
 * UpdateFlags copies that state to the outputs every scan, so NDR is high for one scan and the
 * next scan starts a fresh receive.
 */
using System;
using System.Threading;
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
	public class TLS_RECEIVE_2
	{
		// Inputs:
		[Input]
		public bool EN_R;

		[Input]
		[DataType("DWORD")]
		public Int32 HANDLE;

		[Input]
		[DataType("UDINT")]
		public Int32 EXP_DATA_CNT;

		[Input]
		public bool RECEIVE_SECURE;

		// Output:
		[Output]
		public bool NDR;

		[Output]
		public bool ERROR;

		[Output]
		[DataType("WORD")]
		public UInt16 STATUS;

		[Output]
		public IecString80 SOURCE_IP;

		[Output]
		[DataType("UINT")]
		public UInt16 SOURCE_PORT;

		[Output]
		[DataType("UDINT")]
		public Int32 DATA_CNT;

		// InOut:
		[InOut]
		public Any DATA;

		// Member:
		private bool m_EN_R;

		// Flags:
		private bool m_receiving;
		/// <summary>
		/// Byte target of the current request: EXP_DATA_CNT when it is positive, otherwise the
		/// length of DATA.
		/// </summary>
		private int m_expectedDataCount;
		/// <summary>
		/// True when the request must collect exactly m_expectedDataCount bytes; false when any
		/// non-empty chunk completes it.
		/// </summary>
		private bool m_fullBufferRead;
		private int m_receivedDataCount;
		/// <summary>
		/// Written by ProcessRecv on the pool thread through its out parameter. When set, it lets
		/// the next receive start even though ERROR is set.
		/// </summary>
		private bool m_hasPassiveClose;

		private bool m_asyncBusy;
		private bool m_ndr;
		private StatusCodes m_statusCode;
		private object m_syncLock;

		public TLS_RECEIVE_2()
		{
			SOURCE_IP.ctor();
			m_syncLock = new Object();
		}

		[Initialization]
		public void __Init()
		{
		}

		[Execution]
		public unsafe void __Process()
		{
			if (TlsSocketBase.IsRisingEdge(this.EN_R, ref this.m_EN_R))
			{
				bool sktFound = (TlsSocketBase.GetEstablishedSocket(HANDLE) != null);

				if (sktFound)
				{
					// Copy the source IP address.
					System.Net.IPEndPoint endPoint = TlsSocketBase.GetIPEndPoint(HANDLE);
					this.SOURCE_IP.Init(endPoint.Address.ToString());
					this.SOURCE_PORT = (UInt16)(endPoint.Port);

					// Example: EXP_DATA_CNT 100 with a 256-byte DATA asks for exactly 100 bytes. A
					// value of 300 sets InvalidDataSize, which UpdateFlags copies to STATUS and
					// ERROR later in the same scan.
					if (this.EXP_DATA_CNT > 0)
					{
						if ((this.EXP_DATA_CNT < 0)
							|| (this.EXP_DATA_CNT > (int)this.DATA.nLength))
						{
							// Set error condition for invalid DataSize and stop because one is defined.
							this.SetInternalStatus(StatusCodes.InvalidDataSize);

							Eclr.Log.Debug("TLS_RECEIVE_2 Handle={0} - Error (0x{1:X}) = Invalid Expected Data Size: {2}",
								this.HANDLE, (ushort)StatusCodes.InvalidDataSize, this.EXP_DATA_CNT);
						}
						else
						{
							// Use EXP_DATA_CNT.
							this.m_expectedDataCount = this.EXP_DATA_CNT;
						}

						// NOTE: Read complete data buffer.
						this.m_fullBufferRead = true;
					}
					else
					{
						// If the EXP_DATA_CNT is zero then use the variable size given in the DATA
						// variable. Fill as much of the buffer as is possible and complete the
						// transfer.
						m_expectedDataCount = (int)this.DATA.nLength;
						this.m_fullBufferRead = false;
					}
				}
				else
				{
					Eclr.Log.Debug("TLS_RECEIVE_2 Handle={0} - Error = Not Connected", HANDLE);
					// The edge counts once the link is up, so the request is sized then.
					this.m_EN_R = false;
					return;
				}
			}
			else
			{
				if (TlsSocketBase.IsFallingEdge(this.EN_R, ref this.m_EN_R))
				{
					// Clear output.
					this.SOURCE_IP.Empty();
					this.SOURCE_PORT = 0;
					this.DATA_CNT = 0;

					// Clearing m_receiving under the lock makes a worker that finishes afterwards
					// skip publishing its result.
					lock (this.m_syncLock)
					{
						// Clear booleans
						this.m_ndr = false;
						this.m_receiving = false;
						// m_asyncBusy is left to the worker, so a new request waits until it ends.

						// Clear status
						this.m_statusCode = StatusCodes.NoError;
						this.NDR = false;
						this.ERROR = false;
						this.STATUS = 0;
					}
				}
			}

			if (!this.EN_R)
			{
				// Nothing to do.
				return;
			}

			// Update flags
			bool ndr;
			bool receiving;
			bool asyncBusy;
			// A set m_ndr is consumed here, so NDR is true for exactly one scan.
			this.UpdateFlags(out ndr, out receiving, out asyncBusy);

			// Block until results are updated and reset for the next run.
			if (ndr || asyncBusy)
			{
				return;
			}

			// A new receive starts unless the last one ended in error. Errors after a passive
			// close, or with NotConnected status, still allow a retry; any other error waits for
			// EN_R to fall.
			if (!receiving)
			{
				// Previous request completed?
				if (this.ERROR == false || this.m_hasPassiveClose || this.STATUS == (UInt16)StatusCodes.NotConnected)
				{
					// Do Receive.
					StatusCodes statusCode;
					bool busy = TlsSocketBase.StartRecv(
							this.HANDLE,
							this.DATA.pValue,
							this.m_expectedDataCount,
							this.m_fullBufferRead,
							this.RECEIVE_SECURE,
							out statusCode);

					if (busy)
					{
						this.m_hasPassiveClose = false;

						// Packet has been sent so clear previous error.
						this.ERROR = false;
						this.SetStatus(StatusCodes.ContinueReceiving);

						receiving = busy;

						// Counters restart per request, not per edge, so each receive in a run
						// with EN_R held high reports only its own bytes.
						this.m_receivedDataCount = 0;
						this.DATA_CNT = 0;
					}
					else
					{
						this.SetStatus(statusCode);
					}
				}
			}

			// Check status.
			if (receiving)
			{
				// asyncBusy is set before queuing, so the following scans return early instead of
				// queuing a second worker.
				this.SetFlags(false, receiving, true, this.m_statusCode);

				// Started so queue to check for completion.
				ThreadPool.QueueUserWorkItem(ProcessReceive);
			}
		}
		
		/// <summary>
		/// The socket call runs outside the lock. The result is published only if the request is
		/// still active, and asyncBusy is cleared on every path so the scan can queue the next
		/// step.
		/// </summary>
		private void ProcessReceive(object state)
		{
			bool ndr = false;
			bool receiving;
			StatusCodes statusCode;

			lock (this.m_syncLock)
			{
				if (!this.m_receiving)
				{
					this.m_asyncBusy = false;
					return;
				}
			}

			int readCount = TlsSocketBase.ProcessRecv(
				this.HANDLE,
				this.RECEIVE_SECURE,
				out statusCode,
				out this.m_hasPassiveClose
				);

			// A negative count ends the request with the status code that ProcessRecv reported;
			// zero keeps it running for another step.
			if (readCount > 0)
			{
				this.m_receivedDataCount += readCount;
				this.DATA_CNT = this.m_receivedDataCount; // for IEC backward compatibility.
				Eclr.Log.Error("TLS_RECV PACKET: Handle={0}, Got={1} bytes, Total={2}/{3}, full_read={4}", HANDLE, readCount, m_receivedDataCount, m_expectedDataCount, m_fullBufferRead);
				// Example for a full read of 100 bytes: chunks of 60 and 40 total 100 and finish
				// with NoError. Chunks of 60 and 50 total 110 and finish with InvalidDataSize.
				if (this.m_fullBufferRead)
				{
					if (this.m_receivedDataCount >= this.m_expectedDataCount)
					{
						if (this.m_receivedDataCount == this.m_expectedDataCount)
						{
							statusCode = StatusCodes.NoError;
						}
						else
						{
							statusCode = StatusCodes.InvalidDataSize;
							Eclr.Log.Debug("TLS_RECEIVE_2 Handle={0} - Error (0x{1:X}) = Received more than was expected. Received Count = {2}, Expected Count = {3}", HANDLE, STATUS, m_receivedDataCount, m_expectedDataCount);
						}
						// FInished.
						receiving = false;
						ndr = true;
					}
					else
					{
						// Need more data.
						receiving = true;
						statusCode = StatusCodes.ContinueReceiving;
					}
				}
				else
				{
					statusCode = StatusCodes.NoError;
					// Done.
					receiving = false;
					ndr = true;
				}
			}
			else if (readCount < 0)
			{
				// Error.
				receiving = false;
			}
			else
			{
				receiving = true;
				statusCode = StatusCodes.ContinueReceiving;
			}

			lock (this.m_syncLock)
			{
				if (this.m_receiving && this.m_asyncBusy)
				{
					this.m_ndr = ndr;
					this.m_receiving = receiving;
					this.m_asyncBusy = false;
					this.m_statusCode = statusCode;
				}
				this.m_asyncBusy = false;
			}
		}

		private void UpdateFlags(out bool ndr, out bool receiving, out bool asyncBusy)
		{
			lock (this.m_syncLock)
			{
				ndr = this.m_ndr;
				receiving = this.m_receiving;
				asyncBusy = this.m_asyncBusy;

				this.NDR = this.m_ndr;
				if (this.m_ndr)
				{
					this.m_ndr = false;
					this.m_receiving = false;
				}

				this.SetStatus(this.m_statusCode);
			}
		}

		private void SetFlags(bool ndr, bool receiving, bool asyncBusy, StatusCodes statusCode)
		{
			lock (this.m_syncLock)
			{
				this.m_ndr = ndr;
				this.m_receiving = receiving;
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
