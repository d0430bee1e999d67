/*
 * Drives one TCP connection for a function block as a state machine that advances once per
 * __Process call. The block's inputs are copied in Prepare, and the run then goes to either the
 * client path (Connecting, then Connected) or the server path (Listen, then Accepted). When
 * START_TLS is set, the TLS handshake runs off the cycle: InitializingTls hands the work to __cb,
 * and later cycles poll the flags that __cb sets. A lock on the instance keeps __cb and
 * ClosePartner apart. A critical TLS error is latched and held in ConfirmTlsError until ACTIVATE
 * drops, and Closing always ends in Ready.
 */
using System;

namespace Evlarel.Iec.Sockets.TLS
{
    internal class TLS_SOCKET_IMPL : Socket_Impl
    {
        #region fb Application Related

        /// <summary>
        /// Per-cycle diagnostic: reset to Result_OK at the start of __Process, set by whichever
        /// state or helper runs, and copied to STATUS and ERROR at the end.
        /// </summary>
        private Evlarel.Iec.Sockets.Shared.Diag.Result result;
        /// <summary>
        /// Written by __cb during the TLS handshake; InitializingTls copies it into result every
        /// cycle, so STATUS shows the handshake's progress or error.
        /// </summary>
        private Evlarel.Iec.Sockets.Shared.Diag.Result resultOfService;

        /// <summary>
        /// The data socket, either created by try_connect or accepted by listen; null when there is
        /// no partner.
        /// </summary>
        public ITlsSocket socket { get; private set; }
        /// <summary>
        /// Used on the server path only; it is closed and nulled as soon as a matching client is
        /// accepted.
        /// </summary>
        private ITlsSocket listen_socket { get; set; }
        private Statistics socketStatistics = new Statistics();

        internal Statistics SocketStatistics
        {
            get { return socketStatistics; }
        }

        internal TLS_SOCKET_IMPL()
        {
        }

        #endregion

        /// <summary>
        /// Records the error in result and closes both sockets. It then latches the code, so the
        /// next state that checks CriticalTlsError goes to ConfirmTlsError instead of Closing or
        /// Listen.
        /// </summary>
        internal void ShutdownOnTlsError(Evlarel.Iec.Sockets.Shared.Diag.Code errorCode)
        {
            Evlarel.Iec.Sockets.Shared.Diag.SetResult(out result, errorCode);
            cleanup();
            CriticalTlsError = errorCode;
        }

        /// <summary>
        /// Code.OK means no latched error; here it is cleared only in ConfirmTlsError, once
        /// ACTIVATE is false.
        /// </summary>
        private Evlarel.Iec.Sockets.Shared.Diag.Code CriticalTlsError;

        /// <summary>
        /// Sets the abort flag before taking the lock, so a later __cb skips the handshake and
        /// stops announcing itself. Because the close happens under the same lock __cb holds, it
        /// cannot close the socket in the middle of TlsInitializeClient or TlsInitializeServer.
        /// </summary>
        public void ClosePartner()
        {
            if (socket != null)
            {
                if (isInitializingTls) { abortInitializingTls = true; }
                lock (this)
                {
                    socket.Close();
                    socket = null;
                }
            }
        }

        #region Inputs

        /// <summary>
        /// Snapshot taken in Prepare; later states read these values and not the live block inputs.
        /// A changed address or port therefore takes effect only on the next activation, while
        /// ACTIVATE and START_TLS are read live.
        /// </summary>
        private struct Inputs
        {
            internal string BindToIp;
            internal ushort BindToPort;
            internal bool IsServer;
            internal string DestinationIp;
            /// <summary>
            /// Resolved lazily in try_connect and kept across retry cycles; it is cleared after a
            /// successful connect and in Prepare, so the next connection resolves DEST_IP again.
            /// </summary>
            internal System.Net.IPAddress ip_Destination;
            internal ushort DestinationPort;
            internal ConnectInfoIntern ConnectionInfo;
        }

        /// <summary>
        /// String copies of the block's ConnectInfo fields, used as the TLS parameters for
        /// SetCipherList and the Init calls.
        /// </summary>
        internal struct ConnectInfoIntern
        {
            internal string TrustStoreName;
            internal string IdentityStoreName;
            internal string CipherList;
            internal string HostName;
            internal ConnectInfoIntern(ref ConnectInfo connectInfo)
            {
                TrustStoreName = connectInfo.TrustStoreName.ToString();
                IdentityStoreName = connectInfo.IdentityStoreName.ToString();
                CipherList = connectInfo.CipherList.ToString();
                HostName = connectInfo.HostName.ToString();
            }
        }

        private Inputs IN;

        #endregion

        #region States

        /// <summary>
        /// Persists between cycles; each __Process starts Goto from it.
        /// </summary>
        private State __state;

        internal State current_state
        {
            get { return __state; }
            private set
            {
                if (value != __state) { __state = value; }
            }
        }

        #endregion

        /// <summary>
        /// Changes the state without running it, so the new state is first evaluated on the next
        /// cycle.
        /// </summary>
        private void Next(State state)
        {
            current_state = state;
        }

        #region Wichtige bekannte Methoden

        public bool IsTlsInitialized { get; private set; }

        internal int handle;

        /// <summary>
        /// Runs one cycle: reset result, advance the state machine, then publish status. ERROR is
        /// derived from the same status.
        /// </summary>
        public void __Process(TLS_SOCKET fb)
        {
            result = Evlarel.Iec.Sockets.Shared.Diag.Result_OK;
            // Goto can chain several states in one call; for example, Ready with ACTIVATE true
            // runs Prepare and then Connecting, so the first connect attempt happens in the same
            // cycle.
            Goto(fb, __state);
            fb.STATUS = result.status;
            fb.ERROR = Evlarel.Iec.Sockets.Shared.Diag.IsError(result.status);

            if (Evlarel.Iec.Sockets.Shared.SocketDiag.Enabled)
            {
                Evlarel.Iec.Sockets.Shared.SocketDiag.LogResult(fb.handle, Shared.SocketDiag.Source.Socket, ref result);
            }
        }
        /// <summary>
        /// Stores the state before acting on it, so when cases chain by calling Goto recursively,
        /// __state ends as the last state entered. Each case that hands over breaks right after the
        /// call.
        /// </summary>
        private void Goto(TLS_SOCKET fb, State state)
        {
            current_state = state;

            switch (state)
            {
                default: break;

                case State.Ready:
                    // Ready does nothing until ACTIVATE is true.
                    if (fb.ACTIVATE) { Goto(fb, State.Prepare); }
                    break;

                case State.Prepare:
                    #region Prepare

                    IN.BindToIp = fb.BIND_IP.ToString();
                    IN.BindToPort = fb.BIND_PORT;

                    IN.IsServer = fb.IS_SRV;
                    IN.DestinationIp = fb.DEST_IP.ToString();
                    // Clears the cached address so a new DEST_IP is resolved on the first connect
                    // attempt.
                    IN.ip_Destination = null;
                    IN.DestinationPort = fb.DEST_PORT;
                    IN.ConnectionInfo.TrustStoreName = fb.CONNECT_INFO.TrustStoreName.ToString();
                    IN.ConnectionInfo.IdentityStoreName = fb.CONNECT_INFO.IdentityStoreName.ToString();
                    IN.ConnectionInfo.CipherList = fb.CONNECT_INFO.CipherList.ToString();
                    IN.ConnectionInfo.HostName = fb.CONNECT_INFO.HostName.ToString();

                    // Clears handshake flags left from an earlier activation, so InitializingTls
                    // starts a fresh attempt.
                    isInitializingTls = false;
                    isInitializingTlsFinished = false;
                    abortInitializingTls = false;

                    fb.USED_PORT = 0;
                    fb.Active = false;
                    fb.BUSY = true;

                    // IS_SRV is read only here; the choice holds for the whole activation.
                    if (IN.IsServer) { Goto(fb, State.Listen); } else { Goto(fb, State.Connecting); }

                    break;

                    #endregion

                case State.Connecting:
                    if (!fb.ACTIVATE) { Goto(fb, State.Closing); break; }

                    // A false result leaves the state at Connecting, so the connect is retried
                    // next cycle with S_TryConnect or the exception's status in STATUS.
                    if (try_connect(fb))
                    {
                        // Active and BUSY stay as Prepare set them (false and true) until the
                        // handshake finishes.
                        if (fb.START_TLS) { Goto(fb, State.InitializingTls); break; }
                        else
                        {
                            fb.Active = true;
                            fb.BUSY = false;
                            Goto(fb, State.Connected);
                        }

                    }
                    break;

                case State.Connected:
                    #region Connected

                    if (!fb.ACTIVATE) { Goto(fb, State.Closing); break; }
                    // A null socket here can come from ShutdownOnTlsError, which closes the
                    // socket, or from ClosePartner. The latched code tells a TLS failure apart
                    // from a plain loss of the partner.
                    if ((socket == null) || !socket.Connected)
                    {
                        if (CriticalTlsError == Evlarel.Iec.Sockets.Shared.Diag.Code.OK)
                        {
                            Evlarel.Iec.Sockets.Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.E_NotConnected3);
                            Goto(fb, State.Closing); break;
                        }
                        else
                        {
                            Goto(fb, State.ConfirmTlsError); break;
                        }
                    }
                    // If START_TLS was raised after a plain connection, TlsCheck moves to
                    // InitializingTls itself and returns true, and this break keeps that state. If
                    // START_TLS dropped after TLS was set up, TlsCheck shuts down and returns
                    // false.
                    if (!TlsCheck(fb)) { Goto(fb, State.ConfirmTlsError); break; }

                    break;

                #endregion

                case State.Listen:
                    if (!fb.ACTIVATE) { Goto(fb, State.Closing); break; }

                    // listen returns true only once a client that passes IsFit has been stored in
                    // socket; otherwise it keeps waiting in Listen.
                    if (listen(fb))
                    {
                        if (fb.START_TLS) { Goto(fb, State.InitializingTls); break; }
                        else
                        {
                            // listen returned true only with socket set, so this makes Active true
                            // and BUSY false.
                            fb.Active = socket != null;
                            fb.BUSY = !fb.Active;

                            Goto(fb, State.Accepted);
                        }
                    }
                    break;

                case State.Accepted:
                    #region Accepted
                    if (!fb.ACTIVATE) { Goto(fb, State.Closing); break; }
                    // When the partner has gone and no TLS error is latched, the state returns to
                    // Listen. The listener was closed after the accept, so try_listen binds a new
                    // one.
                    if (!check_client(fb))
                    {
                        if (CriticalTlsError == Evlarel.Iec.Sockets.Shared.Diag.Code.OK) { Goto(fb, State.Listen); break; ; }
                        else
                        {
                            Goto(fb, State.ConfirmTlsError); break;
                        }
                    }
                    if (!TlsCheck(fb)) { Goto(fb, State.ConfirmTlsError); break; }

                    break;
                #endregion

                case State.InitializingTls:
                    #region InitializingTls

                    // While __cb may still be working, deactivation only requests an abort, and
                    // the state keeps waiting below. __cb then marks the attempt finished, and a
                    // later cycle with ACTIVATE still false takes the else branch to Closing.
                    if (!fb.ACTIVATE)
                    {
                        if (isInitializingTls && !isInitializingTlsFinished)
                        {
                            abortInitializingTls = true;
                        }
                        else
                        {
                            isInitializingTls = false;
                            Goto(fb, State.Closing); break;
                        }
                    }

                    // An error latched by ShutdownOnTlsError, for example from TlsCheck, takes
                    // priority over the pending handshake.
                    if (CriticalTlsError != Evlarel.Iec.Sockets.Shared.Diag.Code.OK) { Goto(fb, State.ConfirmTlsError); break; }

                    fb.BUSY = true;
                    fb.Active = false;

                    // On later cycles, the state only polls the flags that __cb writes.
                    if (isInitializingTls)
                    {
                        // If an attempt fails but is not finished, its error stays in
                        // resultOfService and __cb announces itself again. The handshake is
                        // therefore retried while STATUS shows that error.
                        result = resultOfService;
                        if (isInitializingTlsFinished)
                        {
                            isInitializingTls = false;
                            isInitializingTlsFinished = false;

                            fb.Active = true;
                            fb.BUSY = false;

                            // Goes back to the state that started the handshake; there TlsCheck
                            // now finds IsTlsInitialized set.
                            if (IN.IsServer) { Goto(fb, State.Accepted); } else { Goto(fb, State.Connected); }
                        }
                    }
                    else
                    {
                        // The flags and S_TryConnect are set before the announcement, so they are
                        // in place whenever __cb runs. The handshake itself happens in __cb, which
                        // announces itself again until it succeeds or is aborted.
                        isInitializingTls = true;
                        Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref result, Shared.Diag.Code.S_TryConnect);
                        resultOfService = result;
                        Eclr.Pcos.ServiceThread.AnnounceService(this);
                    }
                    break;

                #endregion

                // Keeps the outputs off and reports the latched error every cycle until ACTIVATE
                // goes false. Only then is the error cleared and the state sent to Closing, so a
                // new activation needs ACTIVATE to fall first.
                case State.ConfirmTlsError:
                    fb.Active = false;
                    fb.BUSY = false;
                    fb.USED_PORT = 0;

                    Evlarel.Iec.Sockets.Shared.Diag.SetResult(out result, CriticalTlsError);

                    if (!fb.ACTIVATE) { CriticalTlsError = Evlarel.Iec.Sockets.Shared.Diag.Code.OK; Goto(fb, State.Closing); break; }
                    break;

                case State.Closing:
                    #region Closing
                    fb.USED_PORT = 0;
                    // Cleared so that a later activation with START_TLS runs the handshake again.
                    IsTlsInitialized = false;

                    cleanup();
                    fb.Active = false;
                    fb.BUSY = false;
                    // Next is used here and not Goto, so Ready checks ACTIVATE on the next cycle,
                    // and the block shows BUSY false for at least one cycle.
                    Next(State.Ready);
                    break;
                #endregion
            }
        }

        #region Help Functions

        /// <summary>
        /// A factory exception becomes E_CreateSocketError1 and a null result becomes
        /// E_CreateSocketError2. Both are thrown to the caller, whose catch turns them into result.
        /// </summary>
        private ITlsSocket create_socket(System.Net.Sockets.AddressFamily af)
        {
            ITlsSocket socket = null;
            try
            {
                socket = AbstractLayer.Instance.CreateTlsSocket(af, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            }
            catch (Exception ex)
            {
                throw new Shared.Diag.FbException(Shared.Diag.Code.E_CreateSocketError1, ex);
            }
            if (socket == null) { throw new Shared.Diag.FbException(Shared.Diag.Code.E_CreateSocketError2, null); }
            return socket;
        }

        /// <summary>
        /// Returns true when connected, or when the socket reports it is already connected. On
        /// failure it leaves status in result and keeps the socket for the next cycle's retry.
        /// </summary>
        private bool try_connect(TLS_SOCKET fb)
        {
            bool ret = false;
            try
            {
                // The new socket's address family follows the resolved destination, so an IPv6
                // destination gets an IPv6 socket.
                if (IN.ip_Destination == null) { IN.ip_Destination = Shared.utl.GetIpAddress(IN.DestinationIp); }
                // The socket is reused across retries and created only when null.
                if (socket == null) { socket = create_socket(IN.ip_Destination.AddressFamily); }
                socket.Connect(IN.ip_Destination, IN.DestinationPort);
                ret = true;
            }
            catch (Exception ex)
            {
                Evlarel.Iec.Sockets.Shared.Diag.SetResult(out result, ex);
                // A pending connect (would-block) and a refused one are reported as status, and
                // the attempt is retried next cycle. An "already connected" error counts as success.
                switch (result.status)
                {
                    case Shared.Diag.Status.E_WouldBlock:
                    case Shared.Diag.Status.E_ConnectionRefused:
                        Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref result, Shared.Diag.Code.S_TryConnect);
                        break;

                    case Shared.Diag.Status.E_IsConnected:
                        Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref result, Shared.Diag.Code.OK_Tcp_IsConnected);
                        ret = true;
                        break;

                    default: break;
                }
            }
            // On success, the local port is reported and the cached address is dropped. TCP
            // keep-alive is turned on so a silent peer can eventually show up as not Connected.
            if (ret)
            {
                fb.USED_PORT = (ushort)Shared.utl.GetPort(socket.LocalEndPoint);
                IN.ip_Destination = null;
                socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, true);
            }

            return ret;
        }

        /// <summary>
        /// An empty BIND_IP binds to IPAddress.Any, the IPv4 wildcard. USED_PORT is read back from
        /// the bound endpoint, so a BIND_PORT of 0 reports the port the system chose. The backlog
        /// is 3 pending connections.
        /// </summary>
        private void try_listen(TLS_SOCKET fb)
        {
            try
            {
                System.Net.IPAddress ip = (IN.BindToIp.Length == 0) ? System.Net.IPAddress.Any : Shared.utl.GetIpAddress(IN.BindToIp);
                if (listen_socket == null) { listen_socket = create_socket(ip.AddressFamily); }
                listen_socket.Bind(new System.Net.IPEndPoint(ip, IN.BindToPort));
                listen_socket.Listen(3);
                fb.USED_PORT = (ushort)Shared.utl.GetPort(listen_socket.LocalEndPoint);
            }
            catch (Exception ex)
            {
                // The listener is closed and nulled on any failure, so the next cycle's listen
                // starts over with a fresh socket and bind.
                if (listen_socket != null)
                {
                    listen_socket.Close();
                    listen_socket = null;
                }
                throw new Evlarel.Iec.Sockets.Shared.Diag.FbException(Shared.Diag.Code.E_Listen, ex);
            }
        }

        /// <summary>
        /// Polls with a zero timeout, so it never waits; it returns null when no connection is
        /// pending.
        /// </summary>
        private ITlsSocket accept(TLS_SOCKET fb)
        {
            ITlsSocket socket = null;
            try
            {
                if (listen_socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead))
                {
                    socket = listen_socket.Accept() as ITlsSocket;
                }
            }
            catch (Exception ex)
            {
                throw new Evlarel.Iec.Sockets.Shared.Diag.FbException(Evlarel.Iec.Sockets.Shared.Diag.Code.E_Accept, ex);
            }
            return socket;
        }

        /// <summary>
        /// Acts only while no partner is held. A client rejected by IsFit against DEST_IP and
        /// DEST_PORT is closed, and the listener keeps waiting with status S_Listen0.
        /// </summary>
        private bool listen(TLS_SOCKET fb)
        {
            bool ret = false;
            try
            {
                fb.Active = false;
                if (socket == null)
                {
                    // The listener is created on the first call, or again after it was closed by a
                    // failure or an accept.
                    if (listen_socket == null) { try_listen(fb); }
                    ITlsSocket sa = accept(fb);
                    if (sa != null)
                    {
                        if (Shared.utl.IsFit(sa.RemoteEndPoint, IN.DestinationIp, IN.DestinationPort))
                        {
                            socket = sa;
                            // Closing the listener limits the server to one partner per
                            // connection; a new client can connect only after Accepted falls back
                            // to Listen.
                            listen_socket.Close();
                            listen_socket = null;
                            socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, true);
                            ret = true;
                        }
                        else
                        {
                            sa.Close();
                            Evlarel.Iec.Sockets.Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.S_Listen0);
                        }
                    }
                    else
                    {
                        Evlarel.Iec.Sockets.Shared.Diag.SetResult(out result, Evlarel.Iec.Sockets.Shared.Diag.Code.S_Listen0);
                    }
                }
            }
            catch (Exception ex)
            {
                Evlarel.Iec.Sockets.Shared.Diag.SetResult(out result, ex, Evlarel.Iec.Sockets.Shared.Diag.Code.E_Listen0);
                // Having no pending connection is reported as waiting and not as an error.
                if (result.status == Shared.Diag.Status.E_WouldBlock) { Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref result, Shared.Diag.Code.S_Listen0); }
            }
            return ret;
        }

        /// <summary>
        /// Runs from __cb on the service thread and reports through diagResult, which is
        /// resultOfService. It returns true on success or when the socket reports it is already
        /// connected. A null socket gives false and leaves diagResult as it was.
        /// </summary>
        private bool TlsInitializeClient(ITlsSocket socket, ref Shared.Diag.Result diagResult)
        {
            bool ret = false;
            try
            {
                if (socket != null)
                {
                    // The cipher list is applied before InitClient.
                    socket.SetCipherList(IN.ConnectionInfo.CipherList);
                    // Client order of arguments: trust store, identity store, then the expected
                    // host name.
                    socket.InitClient(IN.ConnectionInfo.TrustStoreName,  IN.ConnectionInfo.IdentityStoreName, IN.ConnectionInfo.HostName);
                    IsTlsInitialized = true;
                    Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref diagResult, Shared.Diag.Code.OK);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Shared.Diag.Result exceptionResult;
                Evlarel.Iec.Sockets.Shared.Diag.SetResult(out exceptionResult, ex);
                // Uses the same mapping as try_connect: would-block and refused become
                // S_TryConnect and are retried. Any other error is passed on whole.
                switch (exceptionResult.status)
                {
                    case Shared.Diag.Status.E_WouldBlock:
                    case Shared.Diag.Status.E_ConnectionRefused:
                        Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref diagResult, Shared.Diag.Code.S_TryConnect);
                        break;

                    case Shared.Diag.Status.E_IsConnected:
                        Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref diagResult, Shared.Diag.Code.OK_Tcp_IsConnected);
                        ret = true;
                        break;

                    default:
                        diagResult = exceptionResult;
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same contract as TlsInitializeClient, but InitServer takes the identity store first and
        /// the trust store second, and no host name.
        /// </summary>
        private bool TlsInitializeServer(ITlsSocket socket, ref Shared.Diag.Result diagResult)
        {
            bool ret = false;
            try
            {
                if (socket != null)
                {
                    socket.SetCipherList(IN.ConnectionInfo.CipherList);
                    socket.InitServer(IN.ConnectionInfo.IdentityStoreName, IN.ConnectionInfo.TrustStoreName);
                    IsTlsInitialized = true;
                    Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref diagResult, Shared.Diag.Code.OK);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Shared.Diag.Result exceptionResult;
                Evlarel.Iec.Sockets.Shared.Diag.SetResult(out exceptionResult, ex);
                switch (exceptionResult.status)
                {
                    case Shared.Diag.Status.E_WouldBlock:
                    case Shared.Diag.Status.E_ConnectionRefused:
                        Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref diagResult, Shared.Diag.Code.S_TryConnect);
                        break;

                    case Shared.Diag.Status.E_IsConnected:
                        Evlarel.Iec.Sockets.Shared.Diag.SetCode(ref diagResult, Shared.Diag.Code.OK_Tcp_IsConnected);
                        ret = true;
                        break;
                    case Shared.Diag.Status.E_InvalidArgument:
                        diagResult = exceptionResult;
                        break;

                    default:
                        diagResult = exceptionResult;
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Keeps the TLS state in line with the live START_TLS input while connected. Raising
        /// START_TLS starts a handshake and still returns true. Dropping START_TLS after TLS was
        /// set up is treated as a critical error.
        /// </summary>
        private bool TlsCheck(TLS_SOCKET fb)
        {
            bool ret = true;
            if (!IsTlsInitialized && fb.START_TLS) { Goto(fb, State.InitializingTls); }
            if (IsTlsInitialized && !fb.START_TLS)
            {
                ShutdownOnTlsError(Shared.Diag.Code.E_TlsStart0);
                ret = false;
            }
            return ret;
        }


        /// <summary>
        /// Closes the partner when the socket reports it is no longer connected, and returns
        /// whether a partner remains.
        /// </summary>
        private bool check_client(TLS_SOCKET fb)
        {
            if (socket != null)
            {
                if (!socket.Connected) { ClosePartner(); }
            }
            return socket != null;
        }

        /// <summary>
        /// Closes the listener first and then the partner. Closing and ShutdownOnTlsError both rely
        /// on it to leave both socket fields null.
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

        /// <summary>
        /// These flags are shared between the cycle, which sets in-progress and abort, and __cb,
        /// which sets finished. They are cleared in Prepare.
        /// </summary>
        bool isInitializingTls;
        bool isInitializingTlsFinished;
        bool abortInitializingTls;

        /// <summary>
        /// Each call makes one handshake attempt under the lock, unless an abort was requested.
        /// </summary>
        public override void __cb()
        {
            lock (this)
            {
                if (!abortInitializingTls)
                {
                    if (IN.IsServer)
                    {
                        if (TlsInitializeServer(socket, ref resultOfService)) { isInitializingTlsFinished = true; }
                    }
                    else
                    {
                        if (TlsInitializeClient(socket, ref resultOfService)) { isInitializingTlsFinished = true; }
                    }
                }
            }
            // An attempt that is not finished and not aborted is announced again to retry. In the
            // other case the attempt is marked finished, so after an abort InitializingTls can
            // move on to Closing.
            if (!isInitializingTlsFinished && !abortInitializingTls)
            {
                Eclr.Pcos.ServiceThread.AnnounceService(this);
            }
            else
            {
                isInitializingTlsFinished = true;
            }
        }
        #region Performance statistics

        /// <summary>
        /// Timing counters for the send and receive paths. Each method carries
        /// Conditional("PERFORMANCE_ANALYSE"), so its calls are dropped at build time unless the
        /// calling code defines that symbol, and then the fields never change.
        /// </summary>
        internal class Statistics
        {
            /// <summary>
            /// Static, so setting it affects every instance.
            /// </summary>
            public static bool isPerformanceAnalyseActive = false;

            uint startPrepareSending;
            uint durationPrepareSending;

            uint startSend;
            uint durationSend;
            uint amountSentPackets;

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

            uint startAny1;
            uint durationAny1;

            uint startAny2;
            uint durationAny2;

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void SetPerformanceAnalyseActive() { isPerformanceAnalyseActive = true; }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartPrepareSending()
            {
                startPrepareSending = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void EndPrepareSending()
            {
                // The uint subtraction wraps, so an interval across a counter rollover is still
                // right: start 4294967290 and now 5 give 11.
                durationPrepareSending = Eclr.Environment.GetMicroTickCount() - startPrepareSending;
            }

            /// <summary>
            /// Passing begin as true resets the accumulated send time and packet count. Each later
            /// Start/End pair adds its interval and one packet.
            /// </summary>
            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartSend(bool begin)
            {
                if (begin)
                {
                    durationSend = 0;
                    amountSentPackets = 0;
                }

                startSend = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void EndSend()
            {
                // Accumulates across calls, unlike durationPrepareSending, which holds only the
                // last interval.
                durationSend = durationSend + Eclr.Environment.GetMicroTickCount() - startSend;
                ++amountSentPackets;
            }

            /// <summary>
            /// Resets all receive accumulators before a new series of receive measurements.
            /// </summary>
            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void BeginNewReceiveMeasurement()
            {
                durationImplReceive = 0;
                durationPollReceive = 0;
                durationGetReceiveBuffer = 0;
                durationReceive = 0;
                durationCopyReceiveBuffer = 0;
                amountReceivedPackets = 0;
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartImplReceive()
            {
                startImplReceive = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void EndImplReceive()
            {
                // Each receive pass through the socket layer adds its time and counts one received
                // packet.
                durationImplReceive = durationImplReceive + Eclr.Environment.GetMicroTickCount() - startImplReceive;
                ++amountReceivedPackets;
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartPollReceive()
            {
                startPollReceive = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void EndPollReceive()
            {
                // The poll, buffer, receive and copy durations add up across calls between two
                // BeginNewReceiveMeasurement calls.
                durationPollReceive = durationPollReceive + Eclr.Environment.GetMicroTickCount() - startPollReceive;
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartGetReceiveBuffer()
            {
                startGetReceiveBuffer = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            public void EndGetReceiveBuffer()
            {
                durationGetReceiveBuffer = durationGetReceiveBuffer + Eclr.Environment.GetMicroTickCount() - startGetReceiveBuffer;
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartReceive()
            {
                startReceive = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void EndReceive()
            {
                durationReceive = durationReceive + Eclr.Environment.GetMicroTickCount() - startReceive;
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartCopyReceiveBuffer()
            {
                startCopyReceiveBuffer = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void EndCopyReceiveBuffer()
            {
                durationCopyReceiveBuffer = durationCopyReceiveBuffer + Eclr.Environment.GetMicroTickCount() - startCopyReceiveBuffer;
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartAny1()
            {
                startAny1 = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void EndAny1()
            {
                // The Any1 and Any2 pairs keep only the most recent interval, for timing any code
                // path ad hoc.
                durationAny1 = Eclr.Environment.GetMicroTickCount() - startAny1;
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void StartAny2()
            {
                startAny2 = Eclr.Environment.GetMicroTickCount();
            }

            [System.Diagnostics.Conditional("PERFORMANCE_ANALYSE")]
            internal void EndAny2()
            {
                durationAny2 = Eclr.Environment.GetMicroTickCount() - startAny2;
            }
        }

        #endregion

        #endregion

        #endregion
    }
}
