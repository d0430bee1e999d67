/*
 * Receives data from the TLS connection selected by HANDLE into DATA, as a two-state function
 * block run once per cycle. __Process advances the Ready/Receive machine, publishes the shared
 * result as STATUS and ERROR, then releases the receive buffer once the connection is gone. Ready
 * latches the inputs when EN_R is true and enters Receive in the same cycle. Receive polls the
 * socket without blocking, so one message may arrive over several cycles, and it resets its
 * outputs before each new message. The socket is looked up in CacheFB by the handle that
 * TLS_SOCKET registered there.
 */
using System;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using System.Diagnostics;
using Iec61131.Engineering.Prototypes.Methods;
using Shared = global::Evlarel.Iec.Sockets.Shared;
using Diag = global::Evlarel.Iec.Sockets.Shared.Diag;

namespace Evlarel.Iec.Sockets.TLS
{
    [FunctionBlock]
    [NotOverridable]
    public class TLS_RECEIVE
    {
        /// <summary>
        /// Ready waits for EN_R; Receive stays active and keeps polling for as long as EN_R is
        /// true.
        /// </summary>
        internal enum State
        {
            Ready,
            Receive,
        }
        [Input]
        public bool EN_R;
        [Input, DataType("DWORD")]
        public int HANDLE;
        [Input, DataType("UDINT")]
        public int EXP_DATA_CNT;
        [Input]
        public bool RECEIVE_SECURE;
        [Output]
        public bool NDR;
        [Output]
        public bool ERROR;
        [Output, DataType("WORD")]
        public Shared.Diag.Status STATUS;
        [Output]
        public System.Iec61131Lib.IecString80 SOURCE_IP;
        [Output, DataType("UINT")]
        public int SOURCE_PORT;
        [Output, DataType("UDINT")]
        public int DATA_CNT;
        [InOut]
        public System.Iec61131Lib.Any DATA;
        /// <summary>
        /// Handle and ExpectedLength are latched only when leaving Ready, so changing HANDLE or
        /// EXP_DATA_CNT mid-receive has no effect until EN_R drops, while ReceiveSecure is
        /// refreshed every Receive cycle.
        /// </summary>
        private struct Inputs
        {
            internal int Handle;
            internal int ExpectedLength;
            internal bool ReceiveSecure;
        }
        private Inputs IN;
        /// <summary>
        /// Bytes of the current message received so far; it is both the write position in the
        /// buffer and the value published as DATA_CNT.
        /// </summary>
        private int receive_offset;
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
        private byte[] _buffer;
        /// <summary>
        /// False makes the next Receive cycle call impl_init; it is cleared after NDR, after an
        /// error and when EN_R drops.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Each step stores its code here, and __Process turns its status into STATUS and ERROR
        /// after the state step.
        /// </summary>
        private Shared.Diag.Result result = Shared.Diag.Result_OK;
        public TLS_RECEIVE()
        {
            SOURCE_IP.ctor();
        }
        [Initialization]
        public void __Init()
        {
            // Starts with outputs reset and initialized already true, so the first Receive cycle
            // does not reset a second time.
            impl_init();
        }
        [Execution]
        public void __Process()
        {
            Goto(_state);
            STATUS = result.status;
            ERROR = Shared.Diag.IsError(result.status);
            
            if (Evlarel.Iec.Sockets.Shared.SocketDiag.Enabled)
            {
                Evlarel.Iec.Sockets.Shared.SocketDiag.LogResult(HANDLE, Shared.SocketDiag.Source.Receive, ref result);
            }

            // Runs every cycle, even in Ready, using the handle last latched in IN.
            cleanup_if_not_connected();
        }
        private void Goto(State state)
        {
            current_state = state;

            switch (state)
            {
                case State.Ready:
                    if (EN_R)
                    {
                        // Latch the inputs for the whole message, then recurse so the first poll
                        // happens in the same cycle EN_R is seen true.
                        IN.Handle = HANDLE;
                        IN.ExpectedLength = EXP_DATA_CNT;
                        IN.ReceiveSecure = RECEIVE_SECURE;
                        Goto(State.Receive);
                    }
                    break;
                case State.Receive:
                    IN.ReceiveSecure = RECEIVE_SECURE;
                    // The previous cycle cleared initialized after NDR or an error, so NDR, the
                    // source address and receive_offset reset here; NDR therefore stays true for
                    // one cycle only.
                    if (!initialized)
                    {
                        impl_init();
                    }
                    // Dropping EN_R abandons any partial message and returns to Ready for a fresh
                    // start on the next enable.
                    if (!EN_R)
                    {
                        Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.OK_Tpc_RcvDisabled);
                        initialized = false;
                        Next(State.Ready);
                        return;
                    }

                    impl_receive();

                    // The state stays Receive, so while EN_R holds a new message starts next
                    // cycle.
                    if (NDR || Shared.Diag.IsError(result.status))
                    {
                        initialized = false;
                    }
                    break;
            }
        }
        private void Next(State state)
        {
            current_state = state;
        }

        /// <summary>
        /// Reuses the array while its size equals DATA.nLength; an allocation failure becomes an
        /// FbException with E_OutOfMemory0, which the catch in impl_receive handles like any
        /// receive exception.
        /// </summary>
        byte[] GetReceiveBuffer()
        {
            try
            {
                if (_buffer == null || _buffer.Length != DATA.nLength)
                {
                    _buffer = AbstractLayer.Instance.alloc_byte_array((int)DATA.nLength);
                }

                return _buffer;
            }
            catch (Exception ex)
            {
                throw new Diag.FbException(Shared.Diag.Code.E_OutOfMemory0, ex);
            }
        }

        void cleanup_if_not_connected()
        {
            // Drops the buffer once the latched handle no longer resolves to a socket; the next
            // receive allocates again.
            if (_buffer != null)
            {
                TLS_SOCKET_IMPL tls_socket = GetSocketImpl(IN.Handle);
                if (tls_socket == null || tls_socket.socket == null)
                {
                    _buffer = null;
                }
            }
        }

        void impl_init()
        {
            NDR = false;
            Shared.utl.Copy(string.Empty, ref this.SOURCE_IP);
            SOURCE_PORT = 0;
            Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.OK_Tpc_RcvInit);
            ERROR = false;
            receive_offset = 0;
            initialized = true;
        }

        void impl_receive()
        {
            NDR = false;
            TLS_SOCKET_IMPL tls_socket = GetSocketImpl(IN.Handle);
            // Reception needs a cached socket in Connected or Accepted state whose socket still
            // reports Connected; otherwise the connection is left untouched.
            if (tls_socket == null || tls_socket.socket == null || !(tls_socket.current_state == TLS.State.Connected || tls_socket.current_state == TLS.State.Accepted) || !tls_socket.socket.Connected)
            {
                Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.E_NotConnected0);
                return;
            }

            // Zero means accept whatever one read returns; a positive count must fit DATA, so 200
            // against a 128-byte DATA gives E_MessageSize0.
            if (IN.ExpectedLength < 0 || IN.ExpectedLength > DATA.nLength)
            {
                Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.E_MessageSize0);
                return;
            }
            
            // RECEIVE_SECURE must match whether TLS is set up on the socket; a mismatch also shuts
            // the socket down.
            if (IN.ReceiveSecure != tls_socket.IsTlsInitialized)
            {
                Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.E_TlsInconsistent0);
                tls_socket.ShutdownOnTlsError(Evlarel.Iec.Sockets.Shared.Diag.Code.E_TlsInconsistent0);
                return;
            }

            bool close_partner = false;
            var socket = tls_socket.socket;
            try
            {
                // Zero timeout returns at once; with nothing readable the method ends leaving
                // result unchanged, so the cycle never blocks.
                if (socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead))
                {
                    var buffer = GetReceiveBuffer();

                    // With ExpectedLength 0 the offset is always 0, because each read completes
                    // the message; otherwise only missing bytes are requested, e.g. expected 100
                    // with 60 received asks for 40.
                    var length = IN.ExpectedLength == 0 ? buffer.Length : IN.ExpectedLength - receive_offset;
                    int received = socket.Receive(buffer, receive_offset, length, System.Net.Sockets.SocketFlags.None);
                    if (received > 0)
                    {
                        Shared.utl.Copy(received, receive_offset, buffer, ref DATA);
                        receive_offset += received;
                        DATA_CNT = receive_offset;
                        // Example: expected 100, reads of 60 then 40 give DATA_CNT 60 with
                        // S_ContinueReceiving, then 100 with NDR and OK_Tcp_Received.
                        if (IN.ExpectedLength == 0 || DATA_CNT == IN.ExpectedLength)
                        {
                            NDR = true;
                            Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.OK_Tcp_Received);
                        }
                        else
                        {
                            Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.S_ContinueReceiving);
                        }

                        Shared.utl.GetIP(socket.RemoteEndPoint, ref this.SOURCE_IP);
                        SOURCE_PORT = Shared.utl.GetPort(socket.RemoteEndPoint);
                    }
                    else if (buffer.Length == 0)
                    {
                        // A zero-length DATA makes the read length 0, so a zero return here means
                        // no room rather than a closed connection.
                        Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.E_MessageSize1);
                    }
                    else
                    {
                        // partner closed connection
                        close_partner = true;
                        Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.E_NotConnected1);
                    }

                }
            }
            catch (Exception ex)
            {
                // The earlier status is kept so a would-block exception leaves the result as it
                // was; any other exception closes the connection.
                var last = result.status;
                Shared.Diag.SetResult(out result, ex, Evlarel.Iec.Sockets.Shared.Diag.Code.E_Receive);
                if (result.status == Evlarel.Iec.Sockets.Shared.Diag.Status.E_WouldBlock)
                {
                    result.status = last;
                }
                else
                {
                    close_partner = true;
                }
            }

            // Both the zero-read path and the exception path close through here, after the
            // try/catch has finished.
            if (close_partner)
            {
                tls_socket.ClosePartner();
            }
        }

        TLS_SOCKET_IMPL GetSocketImpl(int handle)
        {
            return CacheFB.Instance.Tls(handle);
        }

        /// <summary>
        /// Calls to this method are compiled only when PERFORMANCE_ANALYSE is defined; the lookup
        /// result is discarded.
        /// </summary>
        [Conditional("PERFORMANCE_ANALYSE")]
        void BeginNewMeasurement()
        {
            CacheFB.Instance.Tls(IN.Handle);
        }
    }
}
