/*
 * Runs the connection state machine behind a TCP_SOCKET block, one step per cyclic __Process call.
 * Each call clears result, resumes at the stored state and runs Goto, which may recurse through
 * several states in the same call, then copies status and error to the block. A client keeps
 * retrying Connect each call until it succeeds; a server binds a listen socket, polls it for a
 * partner, keeps only one whose endpoint fits the destination filter and then closes the listener.
 * Dropping ACTIVATE, or losing the partner as a client, leads to Closing, which releases both
 * sockets and parks the machine in Ready.
 */
namespace Evlarel.Iec.Sockets.IP
{
  using System;
  using System.Diagnostics;
  using System.Net;
  using System.Net.Sockets;

  using Evlarel.Iec.Sockets.Shared;

  class TCP_SOCKET_IMPL : Socket_Impl
  {
    /// <summary>
    /// Snapshot of the block inputs taken in Prepare; input changes after that have no effect until
    /// the machine passes Ready and Prepare again.
    /// </summary>
    private Inputs IN;

    /// <summary>
    /// Every Start/End pair stores a tick at Start and, at End, adds the elapsed ticks (or for the
    /// Any pairs stores only the last interval); all of them carry
    /// Conditional("PERFORMANCE_ANALYSE"), so their calls vanish from builds without that symbol.
    /// </summary>
    internal class Statistics
    {
      #region declaration measurement

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void SetPerformanceAnalyseActive()
      {
        // The flag is static, so calling this on any instance switches it on for all instances.
        isPerformanceAnalyseActive = true;
      }

      #region fields

      #region Send function and functions nested in Send function

      // StartPrepareSending and DurationPrepareSending for measurement of PrepareSending(%), started in Send(), because first packet is initialization usually ! 
      public static bool isPerformanceAnalyseActive;
      uint startPrepareSending;
      uint durationPrepareSending;

      // fields for measurement of send-function of first packet respectively all packets in case of loop !
      uint startSend;    // StartSendingMeasurement for TSend, TSendAll1 and TSendAll2 at once (send, send1, send2)
      uint durationSend;    // also sum over measurement-loop	
      uint amountSentPackets;

      #endregion

      #region fields for Receive function and functions nested in Receive function

      // fields for receive-function of first packet respectively all packets in case of loop
      uint startImplReceive;
      uint durationImplReceive;
      uint startPollReceive;
      uint durationPollReceive;
      uint startGetReceiveBuffer;
      uint durationGetReceiveBuffer;
      uint startReceive;
      uint durationReceive;
      uint startCopyReceiveBuffer;
      uint durationCopyReceiveBuffer;
      uint amountReceivedPackets;

      #endregion

      #region unspecified area 1

      //  fields for other units,code parts
      uint startAny1;
      uint durationAny1;

      #endregion

      #region unspecified area2

      //  fields for other units,code parts
      uint startAny2;
      uint durationAny2;

      #endregion

      #endregion

      #region measurements for Send function and functions nested in Send function

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartPrepareSending()
      {
        startPrepareSending = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void EndPrepareSending()
      {
        durationPrepareSending = Eclr.Environment.GetMicroTickCount() - startPrepareSending;
      }

      /// <summary>
      /// Pass true before the first packet of a series to clear the sum and count; later calls with
      /// false keep adding to durationSend.
      /// </summary>
      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartSend( bool begin )
      {
        // begin != 0 --> before first sending
        if (begin)
        {
          durationSend = 0;
          amountSentPackets = 0;
        }
        startSend = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void EndSend()
      {
        durationSend += (Eclr.Environment.GetMicroTickCount() - startSend);
        amountSentPackets++;
      }

      #endregion

      #region measurements for Receive function and functions nested in Receive function

      /// <summary>
      /// Clears the sums and packet count for a new series; the start ticks are left as they are
      /// and are rewritten by the next Start call.
      /// </summary>
      [Conditional("PERFORMANCE_ANALYSE")]
      internal void BeginNewReceiveMeasurement()
      {
        // no reinitialization of start-variable, only begin of duration-measurements
        durationImplReceive = 0; 
        durationPollReceive = 0; 
        
        durationGetReceiveBuffer = 0;
        
        durationReceive = 0;
        durationCopyReceiveBuffer = 0;

        amountReceivedPackets = 0;
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartImplReceive()
      {
        startImplReceive = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void EndImplReceive()
      {
        durationImplReceive += (Eclr.Environment.GetMicroTickCount() - startImplReceive);
        amountReceivedPackets++;
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartPollReceive()
      {
        startPollReceive = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void EndPollReceive()
      {
        durationPollReceive += (Eclr.Environment.GetMicroTickCount() - startPollReceive);
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartGetReceiveBuffer()
      {
        startGetReceiveBuffer = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      public void EndGetReceiveBuffer()
      {
        durationGetReceiveBuffer += (Eclr.Environment.GetMicroTickCount() - startGetReceiveBuffer);
      }
      
      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartReceive()
      {
        startReceive = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void EndReceive()
      {
        durationReceive += (Eclr.Environment.GetMicroTickCount() - startReceive);
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartCopyReceiveBuffer()
      {
        startCopyReceiveBuffer = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void EndCopyReceiveBuffer()
      {
        durationCopyReceiveBuffer += (Eclr.Environment.GetMicroTickCount() - startCopyReceiveBuffer);
      }

      #endregion

      #region measurements for other units,code parts 1

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartAny1()
      {
        startAny1 = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void EndAny1()
      {
        durationAny1 = Eclr.Environment.GetMicroTickCount() - startAny1;
      }

      #endregion

      #region measurements for other units,code parts 2

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void StartAny2()
      {
        startAny2 = Eclr.Environment.GetMicroTickCount();
      }

      [Conditional("PERFORMANCE_ANALYSE")]
      internal void EndAny2()
      {
        durationAny2 = Eclr.Environment.GetMicroTickCount() - startAny2;
      }

      #endregion

      #endregion
    }

    internal enum State
    {
      Ready,
      Prepare,
      TryConnect,
      Connected,
      Listen,
      Accepted,
      Closing
    }

    /// <summary>
    /// The setter writes a debug line and stores the value only on a real change, so repeated
    /// writes of the same state are silent.
    /// </summary>
    internal State current_state
    {
      get { return __state; }
      private set
      {
        if (value != __state)
        {
          System.Diagnostics.Debug.WriteLine(string.Format("sock: st0 {0}->{1}", __state, value));
          __state = value;
        }
      }
    }
    State __state;

    internal TCP_SOCKET_IMPL() { }

    internal Statistics SocketStatistics
    {
      get { return socketStatistics; }
    }
    Statistics socketStatistics = new Statistics();

    /// <summary>
    /// Stores the state without running its handler, so the new state is first evaluated on the
    /// next __Process call.
    /// </summary>
    void Next(State state)
    {
      current_state = state;
    }

    /// <summary>
    /// Shared diagnostics for one call: reset at the start of __Process, overwritten by the helpers
    /// through Diag.SetResult, and copied to STATUS and ERROR at the end.
    /// </summary>
    Diag.Result result;

    public void __Process(TCP_SOCKET fb)
    {
      result = Diag.Result_OK;
      Goto(fb, __state);

      fb.STATUS = result.status;
      fb.ERROR = Diag.IsError(result.status);
      if (SocketDiag.Enabled) SocketDiag.LogResult(fb.handle, SocketDiag.Source.Socket, ref result);
    }

    /// <summary>
    /// Sets the state and runs its handler at once, so a single call can chain, e.g. Ready with
    /// ACTIVATE set goes to Prepare, then TryConnect, and on a successful Connect to Connected.
    /// </summary>
    void Goto(TCP_SOCKET fb, State state)
    {
      current_state = state;

      switch (state)
      {
        case State.Ready:
          if (fb.ACTIVATE) Goto(fb, State.Prepare);
          break;

        case State.Prepare:

          // Clearing ip_Destination makes impl_try_connect resolve the destination again for this
          // activation.
          IN.BindToIp = utl.ToString(ref fb.BIND_IP);
          IN.BindToPort = fb.BIND_PORT;
          IN.IsServer = fb.IS_SRV;
          IN.DestinationIp = utl.ToString(ref fb.DEST_IP);
          IN.ip_Destination = null;
          IN.DestinationPort = fb.DEST_PORT;

          fb.USED_PORT = 0;
          fb.BUSY = true;

          if (IN.IsServer) Goto(fb, State.Listen);
          else
            Goto(fb, State.TryConnect);

          break;

        case State.TryConnect:

          // Each active state checks ACTIVATE first, so clearing it reaches Closing in the same
          // call.
          if (!fb.ACTIVATE) { Goto(fb, State.Closing); break; }

          if (impl_try_connect(fb))
          {
            fb.Active = true;
            fb.BUSY = false;
            Goto(fb, State.Connected);
          }
          break;

        case State.Connected:

          if (!fb.ACTIVATE) { Goto(fb, State.Closing); break; }
          // Closing does not reset result, so this E_NotConnected3 is what the block reports for
          // the call in which the partner was lost.
          if (socket == null || !socket.Connected)
          {
            Diag.SetResult(out result, Diag.Code.E_NotConnected3);
            Goto(fb, State.Closing);
          }
          break;

        case State.Listen:

          if (!fb.ACTIVATE) { Goto(fb, State.Closing); break; }
          if (listen(fb)) Goto(fb, State.Accepted);
          break;

        case State.Accepted:

          if (!fb.ACTIVATE) { Goto(fb, State.Closing); break; }
          // When the accepted partner is gone, check_client has already closed it; Listen then
          // opens a new listen socket for the next partner.
          if (!check_client(fb)) { Goto(fb, State.Listen); break; }
          break;

        case State.Closing:

          fb.USED_PORT = 0;
          cleanup();

          fb.Active = false;
          fb.BUSY = false;
          // Next, not Goto, so Ready is not evaluated now; a still-set ACTIVATE starts a fresh
          // Prepare on the following call.
          Next(State.Ready);
          break;
      }
    }

    /// <summary>
    /// Create Socket for tcp -communication
    /// </summary>
    private ISocket create_socket(AddressFamily af)
    {
      // Turns both an exception from the abstraction layer and a null socket into FbException with
      // distinct codes; callers' catch blocks map these into result.
      ISocket socket = null;
      try
      {
        socket = AbstractLayer.Instance.CreateSocket(af, SocketType.Stream, ProtocolType.Tcp);
      }
      catch (Exception e)
      {
        throw new Diag.FbException(Diag.Code.E_CreateSocketError1, e);
      }
      if (socket == null)
      {
        throw new Diag.FbException(Diag.Code.E_CreateSocketError2);
      }

      return socket;
    }

    struct Inputs
    {
      internal string BindToIp;
      internal ushort BindToPort;
      internal bool IsServer;
      internal string DestinationIp;
      internal IPAddress ip_Destination;
      internal ushort DestinationPort;
    }

    bool impl_try_connect(TCP_SOCKET fb)
    {
      bool isConnected = false;

      try
      {
        // Resolved once and kept across failed attempts; cleared again after a successful connect.
        if (IN.ip_Destination == null) IN.ip_Destination = utl.GetIpAddress(IN.DestinationIp);

        // The socket is kept across retries and created with the address family of the
        // destination.
        if (socket == null)
        {
          this.socket = create_socket(IN.ip_Destination.AddressFamily);
        }
        socket.Connect(IN.ip_Destination, IN.DestinationPort);
        isConnected = true;
      }
      catch (Exception e)
      {
        // Every failure leaves the method returning false, so the state stays TryConnect and the
        // next call retries; refused or unavailable-address failures get the S_TryConnect code,
        // and an already-connected socket counts as success.
        Diag.SetResult(out result, e, Diag.Code.E_Connect);
        switch (result.status)
        {
          case Diag.Status.E_ConnectionRefused:
          case Diag.Status.E_AddressNotAvailable:
            Diag.SetCode(ref result, Diag.Code.S_TryConnect);
            break;

          case Diag.Status.E_IsConnected:
            Diag.SetCode(ref result, Diag.Code.OK_Tcp_IsConnected);
            isConnected = true;
            break;
        }
      }

      if (isConnected)
      {
        // USED_PORT reports the local port actually chosen for the connection.
        fb.USED_PORT = (UInt16)(utl.GetPort(socket.LocalEndPoint));
        IN.ip_Destination = null;

        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
      }

      return isConnected;
    }

    #region server-functions

    /// <summary>
    /// An empty BindToIp binds to IPAddress.Any; USED_PORT is read back from the bound endpoint, so
    /// BIND_PORT 0 reports the port the system picked. On failure the listen socket is closed so
    /// the next call creates a new one.
    /// </summary>
    void try_listen(TCP_SOCKET fb)
    {
      try
      {
        IPAddress ip = (IN.BindToIp.Length == 0) ? IPAddress.Any : utl.GetIpAddress(IN.BindToIp);
        if (listen_socket == null)
        {
          listen_socket = create_socket(ip.AddressFamily);
        }
        listen_socket.Bind(new IPEndPoint(ip, IN.BindToPort));
        listen_socket.Listen(5);
        fb.USED_PORT = (UInt16)(utl.GetPort(listen_socket.LocalEndPoint));
      }
      catch (Exception e)
      {
        if (listen_socket != null) { listen_socket.Close(); listen_socket = null; }
        throw new Diag.FbException(Diag.Code.E_Listen, e);
      }
    }

    /// <summary>
    /// Poll with a zero timeout makes this return null instead of blocking when no connection is
    /// pending.
    /// </summary>
    ISocket accept(TCP_SOCKET fb)
    {
      ISocket new_socket = null;

      try
      {
        if (listen_socket.Poll(0, SelectMode.SelectRead)) new_socket = listen_socket.Accept();
      }
      catch (Exception e)
      {
        throw new Diag.FbException(Diag.Code.E_Accept, e);
      }

      return new_socket;
    }

    /// <summary>
    /// Only acts while there is no partner socket. A pending connection is kept only if utl.IsFit
    /// accepts its remote endpoint against DestinationIp and DestinationPort; otherwise it is
    /// closed and the block keeps listening. Accepting closes the listener, so at most one partner
    /// is served.
    /// </summary>
    bool listen(TCP_SOCKET fb)
    {
      bool isConnected = false;
      try
      {
        fb.Active = false;
        if (socket == null)
        {
          if (listen_socket == null) try_listen(fb);
          ISocket new_socket = accept(fb);
          if (new_socket != null)
          {
            if (utl.IsFit(new_socket.RemoteEndPoint, IN.DestinationIp, IN.DestinationPort))
            {
              socket = new_socket;
              listen_socket.Close();
              listen_socket = null;
              socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
              isConnected = true;
            }
            else
            {
              new_socket.Close();
              Diag.SetResult(out result, Diag.Code.S_Listen0);
            }
          }
          else
          {
            Diag.SetResult(out result, Diag.Code.S_Listen0);
          }
        }
      }
      catch (Exception e)
      {
        Diag.SetResult(out result, e, Diag.Code.E_Listen0);
        // A would-block error from the polling path is reported as the S_Listen0 code.
        if (result.status == Diag.Status.E_WouldBlock)
        {
          Diag.SetCode(ref result, Diag.Code.S_Listen0);
        }
      }

      // Active reflects whether a partner socket exists and BUSY is its inverse, whatever path was
      // taken above.
      fb.Active = socket != null;
      fb.BUSY = fb.Active == false;
      return isConnected;
    }

    #endregion server-functions

    /// <summary>
    /// Returns false once the partner socket has reported disconnected, after closing and clearing
    /// it.
    /// </summary>
    bool check_client(TCP_SOCKET fb)
    {
      if (socket != null)
      {
        if (!socket.Connected)
        {
          ClosePartner();
        }
      }
      return socket != null;
    }

    #region special methods

    /// <summary>
    /// Closes the listen socket before the partner; both are set to null so later states recreate
    /// them.
    /// </summary>
    internal void cleanup()
    {
      if (listen_socket != null)
      {
        listen_socket.Close();
        listen_socket = null;
      }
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

    #endregion special methods

    /// <summary>
    /// Readable by other code in the assembly; it is null until a client connect or a server accept
    /// has succeeded.
    /// </summary>
    internal ISocket socket { get; private set; }
    ISocket listen_socket { get; set; }
  }
}
