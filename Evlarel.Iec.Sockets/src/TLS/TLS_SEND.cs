/*
 * Sends the bytes of DATA over a TLS socket found by handle, as a function block stepped once per
 * cycle through __Process. When REQ is set in Ready, the handle, count and secure flag are latched
 * and prepare_sending copies DATA into a reusable byte array. Sending then passes the unsent part
 * to the socket each cycle until send_length bytes have gone. Error and End report the finish and
 * wait for REQ to fall. After each step __Process publishes the stored result as STATUS and ERROR,
 * then drops the byte array if the socket has gone.
 */
using System;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using Iec61131.Engineering.Prototypes.Methods;
using Shared = global::Evlarel.Iec.Sockets.Shared;
using Diag = global::Evlarel.Iec.Sockets.Shared.Diag;

namespace Evlarel.Iec.Sockets.TLS
{
    [FunctionBlock]
    [NotOverridable]
    public class TLS_SEND
    {
        internal enum State
        {
            Ready,
            Sending,
            Error,
            End,
        }
        [Input]
        public bool REQ;
        [Input, DataType("DWORD")]
        public int HANDLE;
        [Input, DataType("UDINT")]
        public int DATA_CNT;
        [Input]
        public bool SEND_SECURE;
        [Output]
        public bool DONE;
        [Output]
        public bool BUSY;
        [Output]
        public bool ERROR;
        [Output, DataType("WORD")]
        public Shared.Diag.Status STATUS;
        [InOut]
        public System.Iec61131Lib.Any DATA;
        /// <summary>
        /// Inputs latched when a request starts, so changing HANDLE or DATA_CNT while sending has
        /// no effect on the running request.
        /// </summary>
        private struct Inputs
        {
            internal int Handle;
            internal int SendLength;
            internal bool SendSecure;
        }
        private Inputs IN;
        private State _state;
        internal State current_state
        {
            get { return _state; }
            private set
            {
                if (value != _state)
                {
                    _state = value;
                }
            }
        }
        /// <summary>
        /// send_offset counts the bytes the socket has accepted so far; send_length is the total
        /// for the request, e.g. 100 to send with 60 accepted leaves 40 for the next Send.
        /// </summary>
        private int send_offset;
        private int send_length;
        /// <summary>
        /// Staging copy of DATA owned by this block and kept across requests until cleanup drops
        /// it.
        /// </summary>
        byte[] send_bytes;
        /// <summary>
        /// The result persists across cycles, so STATUS keeps showing the last stored result until
        /// a later step overwrites it.
        /// </summary>
        private Shared.Diag.Result result = Shared.Diag.Result_OK;
        public TLS_SEND()
        {
        }
        [Initialization]
        public void __Init()
        {
        }
        [Execution]
        public void __Process()
        {
            // Outputs are derived after the state step, so they reflect whatever that step stored
            // in result.
            Goto(_state);
            STATUS = result.status;
            ERROR = Diag.IsError(result.status);

            if (Evlarel.Iec.Sockets.Shared.SocketDiag.Enabled)
            {
                Evlarel.Iec.Sockets.Shared.SocketDiag.LogResult(HANDLE, Shared.SocketDiag.Source.Send, ref result);
            }
            cleanup_if_not_connected();
        }
        /// <summary>
        /// Goto runs the target state within the same cycle, while Next only sets the state that
        /// the next cycle will run.
        /// </summary>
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
                        IN.SendSecure = SEND_SECURE;
                        // BUSY is raised before preparation; on failure Error clears it again in
                        // the same cycle, so the caller sees BUSY false, ERROR set and the state
                        // at End.
                        BUSY = true;
                        if (prepare_sending())
                        {
                            // Entering Sending through Goto makes the first Send happen in the
                            // same cycle as the request.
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
                        // A partial send stays in Sending and continues from send_offset on the
                        // next cycle.
                        if (send_offset < send_length)
                        {
                            Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.S_ContinueSending);
                            // continue
                        }
                        else
                        {
                            // The secure flag is re-latched only after a complete send, so a
                            // change takes effect on the next request.
                            IN.SendSecure = SEND_SECURE;
                            DONE = true;
                            BUSY = false;
                            Diag.SetResult(out result, Shared.Diag.Code.OK_Tcp_Sent);
                            Next(State.End);
                        }
                    }
                    else
                    {
                        // Would-block keeps the block in Sending to retry; any other failure goes
                        // to Error.
                        if (result.status != Shared.Diag.Status.E_WouldBlock)
                        {
                            Goto(State.Error);
                        }
                    }
                    break;
                // Error keeps the failing result, so STATUS shows it for this cycle; End
                // overwrites it with OK_Tcp_SendEnd on the next cycle.
                case State.Error:
                    BUSY = false;
                    Next(State.End);
                    break;
                // DONE stays true for exactly one cycle; End then waits for REQ to fall before a
                // new request is accepted.
                case State.End:
                    DONE = false;
                    Diag.SetResult(out result, Shared.Diag.Code.OK_Tcp_SendEnd);
                    if (!REQ)
                    {
                        Goto(State.Ready);
                    }
                    break;
            }
        }
        private void Next(State state)
        {
            current_state = state;
        }

        /// <summary>
        /// Runs every cycle, Ready included, and looks up the handle latched by the last request,
        /// so the array is freed once that socket is closed.
        /// </summary>
        void cleanup_if_not_connected()
        {
            if (send_bytes != null)
            {
                TLS_SOCKET_IMPL tls_socket = GetSocketImpl(IN.Handle);
                if (tls_socket == null || tls_socket.socket == null)
                {
                    send_bytes = null;
                }
            }
        }

        /// <summary>
        /// Only the size check and allocation failures store a result here; a missing socket is not
        /// reported at this point, and the return value comes from whatever result is stored.
        /// </summary>
        bool prepare_sending()
        {
            TLS_SOCKET_IMPL tls_socket = GetSocketImpl(IN.Handle);
            // DATA must hold at least DATA_CNT bytes; a DATA_CNT of zero sends the whole DATA
            // buffer.
            if (DATA.nLength < (uint)IN.SendLength)
            {
                // For example, a 50-byte DATA with DATA_CNT 100 fails; the cast to uint turns a
                // negative DATA_CNT into a large value, so that fails as well.
                Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.E_MessageSize2);
            }
            else if (tls_socket != null && tls_socket.socket != null)
            {
                send_offset = 0;
                // For example, DATA_CNT 0 with a 64-byte DATA gives send_length 64.
                send_length = IN.SendLength == 0 ? (int)DATA.nLength : IN.SendLength;
                try
                {
                    // The send buffer only grows, so a shorter message reuses the larger array and
                    // only send_length bytes of it are sent.
                    if (send_bytes == null || send_bytes.Length < send_length)
                    {
                        send_bytes = AbstractLayer.Instance.alloc_byte_array(send_length);
                    }
                    // Copies exactly send_length bytes from DATA into the start of send_bytes,
                    // taken once at request time, so later changes to DATA are not sent.
                    Shared.utl.CopyTo(ref DATA, send_length, send_bytes);
                }
                catch (Exception ex)
                {
                    Diag.SetResult(out result, ex, Shared.Diag.Code.E_OutOfMemory1);
                }
            }
            return Diag.IsOK(result.status);
        }

        TLS_SOCKET_IMPL GetSocketImpl(int handle)
        {
            return CacheFB.Instance.Tls(handle);
        }

        bool impl_sending()
        {
            bool close_partner = false;

            // The socket is looked up again each cycle by the latched handle, so one closed or
            // changed state between cycles is caught before the next Send.
            TLS_SOCKET_IMPL tls_socket = GetSocketImpl(IN.Handle);
            try
            {
                if (tls_socket == null || tls_socket.socket == null || !(tls_socket.current_state == TLS.State.Connected || tls_socket.current_state == TLS.State.Accepted))
                {
                    Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.E_NotConnected2);
                }
                else
                {
                    // send_length of zero (an empty DATA) still issues one Send call with zero
                    // bytes.
                    if (send_offset < send_length || send_length == 0)
                    {
                        if (IN.SendSecure != tls_socket.IsTlsInitialized)
                        {
                            Diag.SetResult(out result, Shared.Diag.Code.E_TlsInconsistent1);
                            tls_socket.ShutdownOnTlsError(Shared.Diag.Code.E_TlsInconsistent1);
                        }
                        else
                        {
                            // Send can accept fewer bytes than asked for; it always asks for the
                            // rest from send_offset, e.g. 40 bytes at offset 60 when 100 are to
                            // go.
                            int sent = tls_socket.socket.Send(send_bytes, send_offset, send_length - send_offset, System.Net.Sockets.SocketFlags.None);
                            send_offset += sent;
                            // A send that goes through clears a would-block left from an earlier cycle.
                            result = Shared.Diag.Result_OK;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is mapped to a status, which is then checked for would-block to
                // decide whether the connection is kept.
                Diag.SetResult(out result, ex, Shared.Diag.Code.E_Send);
                // Any exception other than would-block closes the partner connection.
                close_partner = result.status == Shared.Diag.Status.E_WouldBlock ? false : true;
            }

            if (close_partner && tls_socket != null)
            {
                tls_socket.ClosePartner();
            }

            // Success is judged from the last stored result, so an OK status left from an earlier
            // step also counts as success.
            return Diag.IsOK(result.status);
        }
    }
}
