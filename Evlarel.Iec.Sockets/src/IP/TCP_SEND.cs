/*
 * Sends the contents of DATA over a TCP connection looked up by handle in CacheFB, spread over as
 * many execution cycles as the socket needs. When REQ is true in Ready, the block latches HANDLE
 * and DATA_CNT, copies the data into a private byte buffer and enters Sending in the same cycle.
 * Sending moves an offset forward each cycle until all bytes are out, then sets DONE and moves to
 * End. Failures pass through Error to End, and End waits for REQ to fall before returning to
 * Ready. STATUS and ERROR are copied from the stored result after every cycle.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

using Iec61131.Engineering.Prototypes.Variables;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Runtime;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131;
using Iec61131.Engineering.Prototypes.Pragmas;

using System.Iec61131Lib;
using Evlarel.Iec.Sockets.Shared;
using Diag = Evlarel.Iec.Sockets.Shared.Diag;


namespace Evlarel.Iec.Sockets.IP
{
    [FunctionBlock, NotOverridable]
    public class TCP_SEND
    {
        struct Inputs
        {
            internal int Handle;
            internal int SendLength;
        }

        #region externe Paraneter

        [Input]
        public bool REQ;

        [Input, DataType("DWORD")]
        public int HANDLE;

        [Input, DataType("UDINT")]
        public int DATA_CNT;


        [Output]
        public bool DONE;

        [Output]
        public bool BUSY;

        [Output]
        public bool ERROR;

        [Output, DataType("WORD")]
        public Diag.Status STATUS;


        [InOut]
        public Any DATA;
        #endregion

        /// <summary>
        /// Inputs are latched at the start of a send, so later changes to HANDLE or DATA_CNT don't
        /// affect a send in progress.
        /// </summary>
        Inputs IN;

        Diag.Result result = Diag.Result_OK;

        /// <summary>
        /// send_offset counts the bytes already handed to the socket out of send_length. send_bytes
        /// is a snapshot of DATA, so changing DATA during a send does not change what is sent.
        /// </summary>
        int send_offset;
        int send_length;
        byte[] send_bytes;

        internal enum State { Ready, Sending, Error, End };

        private State _state;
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

        private void Next(State state)
        {
            current_state = state;
        }

        private void Goto(State state)
        {
            current_state = state;

            switch (state)
            {
                case State.Ready:
                    if (REQ)
                    {
                        IN.Handle = HANDLE;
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

                case State.Sending:

                    if (impl_sending())
                    {
                        // A partial send stays in Sending. Example: 256 bytes with 100 accepted
                        // leaves the offset at 100, and the next cycle sends the remaining 156.
                        if (send_offset < send_length)
                        {
                            Diag.SetResult(out result, Diag.Code.S_ContinueSending); // 32771
                            return;
                        }

                        // DONE is raised here and cleared by End on the next cycle, so it stays
                        // true for one cycle.
                        DONE = true;
                        BUSY = false;
                        Diag.SetResult(out result, Diag.Code.OK_Tcp_Sent); // 57360
                        Next(State.End);
                    }
                    else
                    {
                        Goto(State.Error);
                    }
                    break;

                case State.Error:

                    // Error only clears BUSY and schedules End. End runs on the next cycle and
                    // replaces the error result with OK_Tcp_SendEnd, so the error status is
                    // visible for one cycle.
                    BUSY = false;
                    Next(State.End);
                    break;

                case State.End:

                    DONE = false;
                    Diag.SetResult(out result, Diag.Code.OK_Tcp_SendEnd); // 57361

                    // REQ must drop before another send can start, so holding REQ true sends only
                    // once.
                    if (!REQ)
                    {
                        Goto(State.Ready);
                    }
                    break;

                default:
                    break;
            }
        }

        private void cleanup_if_not_connected()
        {
            if (send_bytes != null)
            {
                // Make buffer available for garbage collection, if no connection exists.
                // This prevents blocking the garbage collection whole live time of the connection
                // although no space is booked.
                var tcp = CacheFB.Instance.Tcp(IN.Handle);
                {
                    if (tcp == null || tcp.socket == null)
                    {
                        // socket has been closed or never has been bound on
                        send_bytes = null;
                    }
                }
            }
        }

        private bool prepare_sending()
        {
            TCP_SOCKET_IMPL tcp = CacheFB.Instance.Tcp(IN.Handle);

            // A DATA_CNT larger than DATA is rejected before anything is copied.
            if (DATA.nLength < (uint)IN.SendLength)
            {
                Diag.SetResult(out result, Diag.Code.E_MessageSize2); // 53282
            }
            else if (tcp != null && tcp.socket != null)
            {
                send_offset = 0;
                // DATA_CNT 0 means send all of DATA. Example: DATA of 64 bytes with DATA_CNT 0
                // sends 64 bytes, while DATA_CNT 10 sends the first 10.
                send_length = (IN.SendLength == 0) ? (int)DATA.nLength : IN.SendLength;

                try
                {
                    // The buffer only grows: a smaller later send reuses the larger array and uses
                    // only its first send_length bytes.
                    if (send_bytes == null || send_bytes.Length < send_length)
                    {
                        send_bytes = AbstractLayer.Instance.alloc_byte_array(send_length);
                    }
                    utl.CopyTo(ref DATA, send_length, send_bytes);
                }
                catch (Exception e)
                {
                    Diag.SetResult(out result, e, Diag.Code.E_OutOfMemory1); // 53378
                }
            }
            // Without a cached socket nothing is copied and no result is set here, so the return
            // value reflects the result left by earlier steps.
            return Diag.IsOK(result.status);
        }

        private bool impl_sending()
        {
            bool broken = false;

            TCP_SOCKET_IMPL tcp = CacheFB.Instance.Tcp(IN.Handle);

            try
            {
                if (tcp == null || tcp.socket == null)
                {
                    Diag.SetResult(out result, Diag.Code.E_NotConnected2); // 53266
                }
                else if ((send_offset < send_length) || (send_length == 0))
                {
                    // Send may accept fewer bytes than offered; the offset records how far it got.
                    var sent = tcp.socket.Send(send_bytes, send_offset, send_length - send_offset, SocketFlags.None);
                    send_offset += sent;
                }
            }
            catch (Exception e)
            {
                var previous_result = result.status;
                Diag.SetResult(out result, e, Diag.Code.E_Send); // 49410

                // WouldBlock means there are no more buffer places for more space
                // This is Ok for a polling sending FB
                broken = (result.status != Diag.Status.E_WouldBlock);
                if (!broken)
                {
                    result.status = previous_result;
                }
            }

            if (broken && tcp != null)
            {
                tcp.ClosePartner();
            }
            return Diag.IsOK(result.status);
        }

    }
}
