/*
 * Receives TCP data without blocking, for a connection looked up by handle in CacheFB. While EN_R
 * is true, Ready latches HANDLE and EXP_DATA_CNT and enters Receive in the same cycle. Receive
 * reads whatever has arrived into DATA, and a message may take several cycles. A completed message
 * or an error clears initialized, so the next cycle resets the outputs and starts a new message.
 * After each cycle STATUS and ERROR mirror the stored result, and the receive buffer is released
 * once the connection is gone.
 */
using System;
using System.Diagnostics;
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
  public class TCP_RECEIVE
  {
    #region externe Parameter
    [Input]
    public bool EN_R;

    [Input, DataType("DWORD")]
    public int HANDLE;

    [Input, DataType("UDINT")]
    public int EXP_DATA_CNT;


    [Output]
    public bool NDR;

    [Output]
    public bool ERROR;

    [Output, DataType("WORD")]
    public Diag.Status STATUS;

    [Output]
    public IecString80 SOURCE_IP;

    [Output, DataType("UINT")]
    public int SOURCE_PORT;

    [Output, DataType("UDINT")]
    public int DATA_CNT;


    [InOut]
    public Any DATA;
    #endregion

    struct Inputs
    {
      internal int Handle;
      internal int ExpectedLength;
    }

    /// <summary>
    /// Handle and expected length are latched when reception starts, so changing the inputs in the
    /// middle of a message has no effect until the block returns to Ready.
    /// </summary>
    Inputs IN;
    /// <summary>
    /// Number of bytes already placed in DATA for the current message; impl_init resets it to zero.
    /// </summary>
    int receive_offset;

    Diag.Result result = Diag.Result_OK;

    internal enum State { Ready, Receive };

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

    private byte[] _buffer;
    private bool initialized;

    public TCP_RECEIVE()
    {
      SOURCE_IP.ctor();
    }

    [Initialization]
    public void __Init()
    {
      impl_init();
    }

    [Execution]
    public void __Process()
    {
      Goto(_state);

      STATUS = result.status;
      ERROR = Diag.IsError(result.status);

      if (SocketDiag.Enabled)
      {
        SocketDiag.LogResult(HANDLE, SocketDiag.Source.Receive, ref result);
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
          if (!EN_R)
          {
            return;
          }
          IN.Handle = HANDLE;
          IN.ExpectedLength = EXP_DATA_CNT;
          Goto(State.Receive);
          break;

        case State.Receive:

          // A previous cycle that finished a message or failed cleared initialized. Resetting here
          // keeps NDR true for just one cycle and restarts the offset at zero.
          if (!initialized)
          {
            impl_init();
          }

          if (!EN_R)
          {
            // Dropping EN_R abandons any partly received message; the next enable starts over from
            // Ready.
            Diag.SetResult(out result, Diag.Code.OK_Tpc_RcvDisabled); // 57376
            initialized = false;
            Next(State.Ready);
            return;
          }

          impl_receive();

          if (NDR || Diag.IsError(result.status))
          {
            initialized = false;
          }

          break;

        default:
          break;
      }
    }

    private byte[] GetReceiveBuffer()
    {
      try
      {
        // The buffer is reused across cycles and reallocated only when the size of DATA changes.
        // An allocation failure is raised as FbException, which the catch in impl_receive turns
        // into a result.
        if (_buffer == null || _buffer.Length != DATA.nLength)
        {
          _buffer = AbstractLayer.Instance.alloc_byte_array((int)DATA.nLength);
        }
        return _buffer;
      }
      catch (Exception e)
      {
        throw new Diag.FbException(Diag.Code.E_OutOfMemory0, e);
      }
    }

    private void cleanup_if_not_connected()
    {
      if (_buffer != null)
      {
        // Make buffer available for garbage collection, if no connection exists.
        // This prevents blocking the garbage collection whole live time of the connection
        // although no space is booked.
        var tcp = CacheFB.Instance.Tcp(IN.Handle);
        if (tcp == null || tcp.socket == null)
        {
          // socket has been closed or never has been bound on
          _buffer = null;
        }
      }
    }

    private void impl_init()
    {
      NDR = false;
      utl.Copy(String.Empty, ref SOURCE_IP);
      SOURCE_PORT = 0;
      Diag.SetResult(out result, Diag.Code.OK_Tpc_RcvInit); // 57377
      ERROR = false;
      receive_offset = 0;

      initialized = true;
    }

    private void impl_receive()
    {
      NDR = false;

      var tcp = CacheFB.Instance.Tcp(IN.Handle);
      if (tcp == null || tcp.socket == null || !tcp.socket.Connected)
      {
        Diag.SetResult(out result, Diag.Code.E_NotConnected0); // 53264
        return;
      }

      // EXP_DATA_CNT 0 means take whatever arrives in one read; any other value must fit in DATA.
      if (IN.ExpectedLength < 0 || IN.ExpectedLength > DATA.nLength)
      {
        Diag.SetResult(out result, Diag.Code.E_MessageSize0); // 53280
        return;
      }

      bool broken = false;

      var socket = tcp.socket;

      try
      {
        // A zero timeout keeps the cycle from blocking. Poll also reports the socket as readable
        // when the peer has closed, and the zero-byte branch below handles that case.
        if (socket.Poll(0, SelectMode.SelectRead))
        {
          var buffer = GetReceiveBuffer();
          // Example: with 100 expected and 60 already received, this asks for the remaining 40
          // bytes; with 0 expected, the whole buffer is offered.
          var length = (IN.ExpectedLength == 0) ? buffer.Length : IN.ExpectedLength - receive_offset;

          int received = socket.Receive(buffer, receive_offset, length, SocketFlags.None);

          if (received > 0)
          {
            // Only the newly received bytes are copied, at the same offset in DATA, so a message
            // split across cycles is put back together in place.
            utl.Copy(received, receive_offset, buffer, ref DATA);
            receive_offset += received;
            DATA_CNT = receive_offset;
            if (IN.ExpectedLength == 0 || DATA_CNT == IN.ExpectedLength)
            {
              NDR = true;
              Diag.SetResult(out result, Diag.Code.OK_Tcp_Received); // 57378
            }
            else
            {
              Diag.SetResult(out result, Diag.Code.S_ContinueReceiving); // 32772
            }

            utl.GetIP(socket.RemoteEndPoint, ref SOURCE_IP);
            SOURCE_PORT = utl.GetPort(socket.RemoteEndPoint);
          }
          else if (buffer.Length == 0)
          {
            // Zero bytes because DATA has length zero is a size error, not a closed connection.
            Diag.SetResult(out result, Diag.Code.E_MessageSize1); // 53281
          }
          else
          {
            // Zero bytes with room to read, after Poll reported the socket readable, means the
            // peer closed, so the partner connection is closed below.
            broken = true;
            Diag.SetResult(out result, Diag.Code.E_NotConnected1); // 53265
          }
        }

      }
      catch (Exception e)
      {
        var previous_result = result.status;
        Diag.SetResult(out result, e, Diag.Code.E_Receive); // 49409
        // WouldBlock is not treated as broken: the earlier status is restored, so a polling caller
        // sees no error when the socket is empty.
        broken = (result.status != Diag.Status.E_WouldBlock);
        if (!broken)
        {
          // WouldBlock means there is no more data in buffer yet.
          // This is Ok for a polling receiver FB
          result.status = previous_result;
        }
      }

      if (broken)
      {
        tcp.ClosePartner();
      }
    }

    [Conditional("PERFORMANCE_ANALYSE")]
    private void BeginNewMeasurement()
    {
      CacheFB.Instance.Tcp(IN.Handle);
    }
  }
}
