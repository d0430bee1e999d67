/*
 * Receives UDP datagrams from a socket owned by the UDP_SOCKET_IMPL that CacheFB returns for the
 * captured handle. Setting EN_R captures HANDLE and enters Receive; while EN_R stays set, each
 * call polls the socket without waiting and, if a datagram is there, copies it into DATA and sets
 * SOURCE_IP, SOURCE_PORT, DATA_CNT and NDR. After NDR or an error the outputs are reset on the
 * following call, so NDR is true for one call per datagram. The receive buffer is dropped once the
 * socket is gone.
 */
namespace Evlarel.Iec.Sockets.IP
{
  using System;
  using System.Diagnostics;
  using System.Net;
  using System.Net.Sockets;

  using System.Iec61131Lib;

  using Iec61131.Engineering.Prototypes.Common;
  using Iec61131.Engineering.Prototypes.Methods;
  using Iec61131.Engineering.Prototypes.Pragmas;
  using Iec61131.Engineering.Prototypes.Variables;
  using Iec61131.Engineering.Prototypes.Types;

  using Evlarel.Iec.Sockets.Shared;

  /// <summary>
  /// Udp-Communication-Blocks
  /// </summary>
  [FunctionBlock]
  [NotOverridable]
  public class UDP_RECEIVE
  {
    [Input]
    public bool EN_R;
    [Input]
    [DataType("DWORD")]
    public int HANDLE;

    [Output]
    public bool NDR;  // Ready
    [Output]
    public bool ERROR;
    [Output]
    [DataType("WORD")]
    public Diag.Status STATUS;

    [Output]
    public IecString80 SOURCE_IP;
    [Output]
    [DataType("UINT")]
    public int SOURCE_PORT;
    [Output]
    [DataType("UDINT")]
    public int DATA_CNT;

    [InOut]
    public Any DATA;

    private Inputs IN;
    private State _state;
    byte[] _buffer;
    private bool initialized;

    [Initialization]
    public void __Init()
    {
      impl_init();
    }

    internal enum State
    {
      Ready,
      Receive
    }

    internal State current_state
    {
      get { return _state; }
      private set
      {
        if (value != _state)
        {
          System.Diagnostics.Debug.WriteLine(string.Format("{0}: st0 {1}->{2}", GetType().Name, _state, value));
          _state = value;
        }
      }
    }

    Diag.Result result = Diag.Result_OK;

    public UDP_RECEIVE()
    {
      SOURCE_IP.ctor();
    }

    [Execution]
    public void __Process()
    {
      // result is not reset here; it changes only through impl_init and impl_receive.
      Goto(_state);

      STATUS = result.status;
      ERROR = Diag.IsError(result.status);
      if (SocketDiag.Enabled) SocketDiag.LogResult(HANDLE, SocketDiag.Source.Receive, ref result);
      // Runs after the state step so a buffer tied to a closed socket is released in the same
      // call.
      cleanup_if_not_connected();
    }

    private void Next(State state)
    {
      current_state = state;
    }

    void Goto(State state)
    {
      current_state = state;

      switch (state)
      {
        case State.Ready:
          // HANDLE is read only on the transition out of Ready; changing it while EN_R stays set
          // has no effect.
          if (EN_R)
          {
            IN.Handle = HANDLE;
            Goto(State.Receive);
          }
          break;

        case State.Receive:

          // initialized is cleared after NDR or an error, so this resets NDR, the source outputs
          // and result on the next call; DATA_CNT is not touched here and keeps its last value.
          if (!this.initialized) impl_init();
          if (!EN_R)
          {
            // Dropping the endpoint makes the next enable start again from an Any:0 endpoint.
            this.receive_EP = null;
            this.Next(State.Ready);
            break;
          }
          impl_receive();
          if (NDR || Diag.IsError(result.status)) this.initialized = false;
          break;
      }
    }

    /// <summary>
    /// Provides the array of bytes the receive-buffer
    /// </summary>
    private byte[] GetReceiveBuffer()
    {
      try
      {
        // The buffer is one byte larger than DATA, so a datagram one byte longer than DATA still
        // yields dataLen = nLength + 1 and reaches the E_MessageSize3 branch; it is reallocated
        // only when DATA's length changes.
        if (_buffer == null || _buffer.Length != DATA.nLength + 1)
        {
          _buffer = AbstractLayer.Instance.alloc_byte_array((int)DATA.nLength + 1);
        }
        return _buffer;
      }
      catch (Exception e)
      {
        throw new Diag.FbException(Diag.Code.E_OutOfMemory1, e);
      }
    }

    /// <summary>
    /// Releases the receive-buffer when the udp socket is gone
    /// </summary>
    private void cleanup_if_not_connected()
    {
      if (_buffer != null)
      {
        var udp_client = CacheFB.Instance.Udp(IN.Handle);
        if (udp_client == null || udp_client.socket == null)
        {
          _buffer = null;
        }
      }
    }

    struct Inputs
    {
      internal int Handle;
    }

    private void impl_init()
    {
      this.NDR = false;
      utl.Copy(string.Empty, ref this.SOURCE_IP);
      this.SOURCE_PORT = 0;
      Diag.SetResult(out result, Diag.Code.OK_Udp_RcvInit);
      this.ERROR = false;
      this.initialized = true;
    }

    EndPoint receive_EP
    {
      get
      {
        if (this._rcv_EP == null)
        {
          // Any:0 template passed to ReceiveFrom, which replaces ep with the sender's endpoint.
          _rcv_EP = new IPEndPoint(IPAddress.Any, 0);
        }
        return this._rcv_EP;
      }
      set { this._rcv_EP = value; }
    }
    EndPoint _rcv_EP;

    private void impl_receive()
    {
      this.NDR = false;
      UDP_SOCKET_IMPL this_udp = CacheFB.Instance.Udp(IN.Handle);
      if (this_udp == null || this_udp.socket == null)
      {
        Diag.SetResult(out result, Diag.Code.E_NotConnected4);
        return;
      }

      ISocket udp_socket = this_udp.socket;

      try
      {
        // A zero timeout; with nothing to read, NDR stays false and result keeps its previous
        // value.
        if (udp_socket.Poll(0, SelectMode.SelectRead))
        {
          byte[] dataArray = this.GetReceiveBuffer();
          EndPoint ep = this.receive_EP;
          this.DATA_CNT = 0;
          int dataLen = udp_socket.ReceiveFrom(dataArray, ref ep);
          // An oversized datagram is not copied into DATA and DATA_CNT stays 0.
          if (dataLen > DATA.nLength)
          {
            Diag.SetResult(out result, Diag.Code.E_MessageSize3);
          }
          else if (dataLen >= 0)
          {
            this.DATA_CNT = dataLen;
            utl.GetIP(ep, ref this.SOURCE_IP);
            this.SOURCE_PORT = utl.GetPort(ep);

            utl.Copy(DATA_CNT, dataArray, ref DATA);

            this.NDR = true;
          }
        }
      }
      catch (Exception e)
      {
        Diag.SetResult(out result, e, Diag.Code.E_Receive0);
        // A would-block failure is reported as OK, since no datagram was ready.
        if (result.status == Diag.Status.E_WouldBlock)
        {
          result.status = Diag.Status.OK;
        }
      }
    }
  }
}
