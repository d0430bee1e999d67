#pragma warning disable 436
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

using Eclr.Net.Security;
using Eclr;

using TLS_FBs.TlsSysVar;

namespace Evlarel.Iec.Sockets.TLS_2
{
    // ===================================================================================

    public class TlsSocketBase
    {
        /// <summary>
        /// Life cycle of a handle. Clients go Binding, Connecting, Established; listeners go
        /// ListenerStarting, Binding, Listening; servers wait in Accepting. With TLS info set,
        /// Established is followed by TlsAsyncBeg, TlsAsyncEnd and TlsEstablished.
        /// </summary>
        public enum State
        {
            None = 0,               // invalid state (for debug only)
            ListenerStarting,       // call Listener.beginBind()
            Binding,                // calling listener.endBind()
            Listening,              // call listener.poll() until a connection is accepted
            Accepting,              // wait until server socket is added to socket list by AddSocket()
            Connecting,             // call socket.beginConnect()
            Established,            // Ready for Send/Receive or start of TLS setup
            TlsAsyncBeg,            // call InitializeTls() process - beginTLS()
            TlsAsyncEnd,            // call InitializeTls() process - endTLS()
            TlsEstablished,         // call Send/Receive with TLS encoding
            Error,                  // error reported by ProcessNonBlockingConnect() or InitializeTls()
            Closed,
        }

        // ===================================================================================

        public enum Error
        {
            None = 0,               // no error (for debug only)
            ConnectTimeout,         // timeout in ProcessNonBlockingAsync()
            ConnectRefused,         // connection refused reported in ProcessNonBlockingAsync()
            TlsInitError,           // error reported by ProcessInitTlsAsync()
            TlsInconsistentSend,    // Send with TLS encoding %MB request on a non TLS connection
            TlsInconsistentRecv,    // Receive with TLS encoding %MB request on a non TLS connection
        }

        // ===================================================================================

        public class ConnectInfo
        {
            public string TrustStoreName;
            public string IdentityStoreName;
            public string CipherList;
            public string HostName;
        }

        // ===================================================================================

        private const int MAX_HANDLE_COUNT = 64;

        private static int Major = 3;
        private static int Minor = 4;
        private static int Build = 479;

        /// <summary>
        /// Fixed tables of 64 slots each. An empty slot is null, and a handle lives in only one
        /// table.
        /// </summary>
        private static TlsSocketBase[] s_sockets;
        private static TlsSocketBase[] s_listenerSockets;

        /// <summary>
        /// s_syncLock guards both tables and the handle counters. s_netSocketSyncLock guards every
        /// call on a TlsSocket, so socket calls on all handles run one at a time.
        /// </summary>
        private static object s_syncLock = new object();
        private static object s_netSocketSyncLock = new object();
        private static object s_listenerSyncLock = new object();


        /// <summary>
        /// Client and server handles start just above 1073741824 (0x40000000) and listener handles
        /// just above 1342177280 (0x50000000), so the two ranges never overlap.
        /// </summary>
        private static int s_lastHandle;
        private static int s_lastListenerHandle;

        private static int s_recvBufferSize = 2000;
        private static int s_sendBufferSize = 2000;
        /// <summary>
        /// A connect timeout of 0 means IsElapsed never reports a timeout, so a client keeps
        /// retrying until it is removed.
        /// </summary>
        private static int s_connectTimeout = 0;
        /// <summary>
        /// A bind that keeps failing with address-in-use is given up after 100000 ms, or 100 s.
        /// </summary>
        private static int s_bindingTimeout = 100 * 1000;

        private int m_asyncDelay = 50;
        /// <summary>
        /// Shared by all listeners: set while one pass of ProcessListening is queued or running, so
        /// only one pass runs at a time.
        /// </summary>
        private static bool m_isProcesing = false;
        private static int s_listenerDelay = 100;
        private static int s_listenerDelayStart = 0;

        private TlsSocket m_tlsSocket;              // .NET socket instance
        private IPEndPoint m_localEndPoint;
        private IPEndPoint m_remoteEndPoint;
        private SendBufferStream m_sendBuffer;      // temporary buffer used by SEND_DATA_BASE,SEND_DATA_TLS_BASE
        private RecvBufferStream m_recvBuffer;      // temporary buffer used by RECV_DATA_BASE,RECV_DATA_TLS_BASE

        private ConnectInfo m_tlsInfo;

        private int m_handle;
        private int m_listenerHandle;

        private int m_startProcessTime;

        private State m_state;
        private Error m_error;
        private StatusCodes m_externalStatusCode;
        private bool m_isServer;
        
        private bool m_hadSocketExceptionOnConnect;
        private int m_socketExceptionCodeOnConnect;

        // === BEG StartupSocketOptions ======================================================
        private StartupSocketOptions m_startupSocketOptions;        // options that are set for (but, by default, not applied to) the internal socket triggered by StartListener/StartConnect() with the optional last parameter
        // === END StartupSocketOptions ======================================================

        private const int m_retransmissionTimeout = 35000; // In ms, default TCP_USER_TIMEOUT is minimum retransmission value in milliseconds before data is aborted

        /// <summary>
        /// Set while a pool work item for this handle runs. ProcessListening skips a listener whose
        /// flag is set, and no new connect step is queued for it.
        /// </summary>
        private bool m_asyncBusy = false;
        private Random m_random;

        private object m_timerLock;
        private int m_asyncDelayStart;

        // ===================================================================================

        static TlsSocketBase()
        {
            Log.Info("TLS_SOCKET_2.TlsSocketBase Version: {0}.{1}.0.{2}", Major, Minor, Build);
        }

        // ===================================================================================

        TlsSocketBase(IPEndPoint local, IPEndPoint remote, bool isServer, bool isListener)
        {
            if (isListener)
            {
                int newHandle = GetNextListenerHandle();
                while (GetListenerSocket(newHandle) != null)
                {
                    newHandle = GetNextListenerHandle();
                }
                m_handle = newHandle;
            }
            else
            {
                int newHandle = GetNextHandle();
                while (GetSocket(newHandle) != null)
                {
                    newHandle = GetNextHandle();
                }
                m_handle = newHandle;
            }

            m_timerLock = new object();
            // Seeded with the handle, so each handle gets its own sequence of retry delays.
            m_random = new Random(m_handle);

            m_localEndPoint = local;
            m_remoteEndPoint = remote;

            m_state = State.None;
            m_error = Error.None;
            m_externalStatusCode = StatusCodes.NoError;

            m_isServer = isServer;

            m_hadSocketExceptionOnConnect = false;
            m_socketExceptionCodeOnConnect = 0;
        }

        // ===================================================================================

        public State GetState()
        {
            return m_state;
        }

        public Error GetError()
        {
            return m_error;
        }

        // ===================================================================================

        /// <summary>
        ///   Converts a .NET SocketError to its equivilent IEC StatusCodes
        /// </summary>
        /// <param name="netSocketError">The .NET SocketError</param>
        /// <returns>The IEC StatusCode</returns>
        public StatusCodes ConvertNetSocketError(int netSocketError)
        {
            StatusCodes retVal;
            switch (netSocketError)
            {
                case 10022: // WSAEINVAL
                    retVal = StatusCodes.InvalidTlsArgument;
                    break;
                case 10048: // WSAEADDRINUSE
                    retVal = StatusCodes.AddressAlreadyInUse;
                    break;
                case 10049: // WSAEADDRNOTAVAIL
                    retVal = StatusCodes.AddressNotAvailable;
                    break;
                case 10050: // WSAENETDOWN
                    retVal = StatusCodes.NetworkDown;
                    break;
                case 10051: // WSAENETUNREACH
                    retVal = StatusCodes.NetworkUnreachable;
                    break;
                case 10052: // WSAENETRESET
                    retVal = StatusCodes.NetworkReset;
                    break;
                case 10053: // WSAECONNABORTED
                    retVal = StatusCodes.ConnectionAborted;
                    break;
                case 10054: // WSAECONNRESET
                    retVal = StatusCodes.ConnectionReset;
                    break;
                case 10057: // WSAENOTCONN
                    retVal = StatusCodes.NotConnected;
                    break;
                case 10061: // WSAECONNREFUSED
                    retVal = StatusCodes.ConnectionRefused;
                    break;
                case 10064: // WSAEHOSTDOWN
                    retVal = StatusCodes.HostDown;
                    break;
                case 10065: // WSAEHOSTUNREACH
                    retVal = StatusCodes.HostUnreachable;
                    break;
                default: // 10044, WSAEAFNOSUPPORT ... ??? (SocketError)
                    retVal = StatusCodes.SocketError;
                    break;
            }
            return retVal;
        }

        // ===================================================================================

        public void SetStatusCode(StatusCodes statusCode)
        {
            m_externalStatusCode = statusCode;
        }
        public StatusCodes GetStatusCode()
        {
            return m_externalStatusCode;
        }

        public int GetHandle()
        {
            return m_handle;
        }

        // ===================================================================================

        public bool IsEstablished()
        {
            return (m_state == State.Established || m_state == State.TlsEstablished);
        }

        public bool IsTlsEstablished()
        {
            return (m_state == State.TlsEstablished);
        }

        public bool IsAccepting()
        {
            return (m_state == State.Accepting);
        }
        public bool IsListening()
        {
            return (m_state == State.Listening);
        }

        public bool IsConnecting()
        {
            return (m_state == State.Connecting);
        }

        // ===================================================================================

        public bool IsSending()
        {
            bool busy = false;

            if (m_sendBuffer != null)
            {
                if (m_sendBuffer.IsBusy())
                {
                    busy = true;
                }
            }

            return busy;
        }

        // ===================================================================================

        public UInt16 GetUsedPort()
        {
            return (UInt16)((IPEndPoint)(m_tlsSocket.LocalEndPoint)).Port;
        }

        // === BEG StartupSocketOptions ======================================================

        public void setSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, Boolean value)
        {
            // Before the socket exists, options are only recorded and later applied by
            // ApplySocketOptions when the socket is created. Afterwards the change is queued on
            // the thread pool, so it happens some time after this call returns.
            lock (s_netSocketSyncLock)
            {
                if (m_tlsSocket == null)
                {
                    if (!m_startupSocketOptions.hasSetOptions)
                    {
                        m_startupSocketOptions = new StartupSocketOptions();
                    }
                    m_startupSocketOptions.SetOption(optionName, value);
                    return;
                }
            }

            // The lambda checks for null again because the socket can be closed between queuing
            // the work item and running it.
            ThreadPool.QueueUserWorkItem((sender) =>
            {
                lock (s_netSocketSyncLock)
                {
                    if (m_tlsSocket != null)
                    {
                        m_tlsSocket.SetSocketOption(optionLevel, optionName, value);
                    }
                }
            });
        }

        /// <summary>
        ///   Sets the specified Socket option to the specified value.
        /// </summary>
        /// <param name="optionLevel">The level of socket option</param>
        /// <param name="optionName">The name of socket option</param>
        /// <param name="value">The value to set</param>
        public void setSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName, Int32 value)
        {
            lock (s_netSocketSyncLock)
            {
                if (m_tlsSocket == null)
                {
                    if (!m_startupSocketOptions.hasSetOptions)
                    {
                        m_startupSocketOptions = new StartupSocketOptions();
                    }
                    m_startupSocketOptions.SetOption(optionName, value);
                    return;
                }
            }
            ThreadPool.QueueUserWorkItem((sender) =>
            {
                lock (s_netSocketSyncLock)
                {
                    if (m_tlsSocket != null)
                    {
                        m_tlsSocket.SetSocketOption(optionLevel, optionName, value);
                    }
                }
            });
        }

        /// <summary>
        ///   Gets the specified Socket option.
        /// </summary>
        /// <param name="optionLevel">The level of socket option</param>
        /// <param name="optionName">The name of socket option</param>
        /// <returns>The value of the socket option</returns>
        public Object getSocketOption(System.Net.Sockets.SocketOptionLevel optionLevel, System.Net.Sockets.SocketOptionName optionName)
        {
            Object value = null;

            Log.Debug("****** TlsSocketBase.getSocketOption(), optionLevel={0}, optionName={1}", optionLevel, optionName);
            if (m_tlsSocket == null)
            {
                Log.Debug("TlsSocketBase.setSocketOption() - Internal Socket is null");
                return value; // null, so there'll be an exception
            }

            lock (s_netSocketSyncLock)
            {
                if (m_tlsSocket != null)
                {
                    value = m_tlsSocket.GetSocketOption(optionLevel, optionName);
                }
            }
            return value;
        }

        // === END StartupSocketOptions ======================================================

        // ===================================================================================

        public bool IsAsyncStartReady()
        {
            // Ready once no work item runs and either no delay was started or the random delay has
            // passed. Starting time 0 is taken to mean that no delay is set.
            bool isReady = false;

            if (!m_asyncBusy)
            {
                lock (m_timerLock)
                {
                    isReady = (m_asyncDelayStart == 0 || IsElapsed(m_asyncDelayStart, m_asyncDelay));
                    if (isReady)
                    {
                        // Clearing the start time makes the next check ready at once, until
                        // StartAsyncDelay sets a new one.
                        m_asyncDelayStart = 0;
                    }
                }
            }

            return isReady;
        }

        public void StartAsyncDelay()
        {
            int delay = 0;
            // A random wait of 90 to 249 ms between connect steps, so several clients do not retry
            // in step with each other.
            delay = m_random.Next(90, 250);
            lock (m_timerLock)
            {
                m_asyncDelayStart = global::System.Environment.TickCount;
                m_asyncDelay = delay;
            }
        }

        /// <summary>
        /// Called on each cycle; queues at most one connect step at a time, spaced by the random
        /// delay.
        /// </summary>
        public void ProcessConnectingAsync()
        {
            if (IsAsyncStartReady())
            {
                m_asyncBusy = true;
                ThreadPool.QueueUserWorkItem(ProcessConnecting);
            }
        }
        /// <summary>
        /// One connect step on a pool thread: retries a pending bind, then tries the connect and
        /// moves on to TLS or Established. It always ends by starting a new delay and clearing the
        /// busy flag.
        /// </summary>
        public void ProcessConnecting(object state)
        {
            if (m_state == State.Binding)
            {
                if (ProcessBinding(false))
                {
                    m_state = State.Connecting;
                    m_externalStatusCode = StatusCodes.NoError;
                    m_startProcessTime = global::System.Environment.TickCount;
                }
            }

            if (m_state == State.Connecting)
            {
                if (ProcessConnecting2())
                {

                    if (m_tlsInfo != null)
                    {
                        m_state = State.TlsAsyncBeg;
                        ThreadPool.QueueUserWorkItem(InitializeTls);
                    }
                    else
                    {
                        m_state = State.Established;
                        m_externalStatusCode = StatusCodes.NoError;
                    }
                }
                else if (IsConnectingElapsed())
                {
                    m_error = Error.ConnectTimeout;
                    // After a timeout the state goes to None rather than Error, so the next step
                    // does nothing further.
                    m_state = State.None;
                    m_externalStatusCode = StatusCodes.Timeout;
                    Log.Debug("ProcessConnecting Handle={0} - Error (0x{1:X}) = Connect timeout at {2}", m_handle, (ushort)m_externalStatusCode, System.Environment.TickCount);
                }
            }

            StartAsyncDelay();
            m_asyncBusy = false;
        }

        /// <summary>
        /// Binds to the local end point. An address-in-use failure leaves the state unchanged so
        /// the bind is tried again, until the binding timeout turns it into BindFailed. Any other
        /// failure sets Error at once.
        /// </summary>
        private bool ProcessBinding(bool start = false)
        {
            bool isBound = false;
            // Only used for logging; the timeout is checked through IsBindingElapsed.
            int elapsedTime = System.Environment.TickCount - m_startProcessTime;

            try
            {
                lock (s_netSocketSyncLock)
                {
                    m_tlsSocket.Bind(m_localEndPoint); // can fail if port is in use by another app, but reuseaddress is set
                }
                
                if (start == false)
                {
                    Log.Debug("Finish Binding Port {0} after {1} ms, Handle={2} ", m_localEndPoint.Port, elapsedTime, m_handle);
                }
                isBound = true;
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    m_externalStatusCode = StatusCodes.AddressAlreadyInUse;
                    if (start)
                    {
                        Log.Debug("Start Binding Port {0}, Handle={1} (AddressAlreadyInUse) ", m_localEndPoint.Port, m_handle);
                    }
                    if (IsBindingElapsed())
                    {
                        Log.Debug("ProcessBinding Handle={0} - timeout after {1} s", m_handle, elapsedTime / 1000);
                        m_externalStatusCode = StatusCodes.BindFailed;
                        m_state = State.Error;
                    }
                }
                else
                {
                    Log.Debug("ProcessBinding Handle={0} - .NET SocketException.ErrorCode={1}", m_handle, e.ErrorCode);
                    int sockError = (int)e.SocketErrorCode;
                    m_externalStatusCode = ConvertNetSocketError(sockError);
                    // An unmapped bind error is shown as BindFailed and not as the generic
                    // SocketError.
                    if (m_externalStatusCode == StatusCodes.SocketError)
                        m_externalStatusCode = StatusCodes.BindFailed;
                    m_state = State.Error;
                }
            }
            catch (Exception e)
            {
                Log.Debug("ProcessBinding Handle={0} - Bind failed Exception={1}", m_handle, e.GetType().Name);
                m_externalStatusCode = StatusCodes.BindFailed;
                m_state = State.Error;
            }

            return isBound;
        }

        /// <summary>
        /// Gives an accepted connection to a waiting server handle on the same listener. An exact
        /// remote IP and port match is tried first, then any server that accepts any address. A
        /// connection that no server is waiting for is closed.
        /// </summary>
        private static void ProcessAcceptedClient(TlsSocketBase listener, TlsSocket client)
        {
            if (client == null)
            {
                return;
            }

            IPEndPoint remoteEndPoint;
            TlsSocketBase acceptingSocket;

            lock (s_netSocketSyncLock)
            {
                remoteEndPoint = (IPEndPoint)client.RemoteEndPoint; // pending client end point
            }

            // The first lookup passes the client's IP and port; the second uses IPAddress.Any with
            // port 0.
            acceptingSocket = GetAcceptingSocket(remoteEndPoint.Address, listener.m_handle, remoteEndPoint.Port); // matching pending client FB

            if (acceptingSocket == null)
            {
                acceptingSocket = GetAcceptingSocket(System.Net.IPAddress.Any, listener.m_handle); 
            }

            if (acceptingSocket != null) // set pendingClient to the pending FB
            {
                lock (s_netSocketSyncLock)
                {
                    // The server handle takes over the accepted TlsSocket and from here on closes
                    // it itself.
                    acceptingSocket.m_tlsSocket = client;

                    // === BEG StartupSocketOptions ============================================
                    // Because the SERVER Socket Accepted here is not the real server socket,
                    // we need to manually apply StartupSocketOptions.  (This matters on Linux)
                    acceptingSocket.m_tlsSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, true);
                    // === END StartupSocketOptions ============================================
                }

                // The real peer end point replaces the filter the server was created with.
                acceptingSocket.m_remoteEndPoint = remoteEndPoint;

                // With TLS the listener stays in place until ProcessTls reaches TlsEstablished, so
                // the handshake runs before the listener can be closed.
                if (acceptingSocket.m_tlsInfo != null)
                {
                    acceptingSocket.m_state = State.TlsAsyncBeg;
                    ThreadPool.QueueUserWorkItem(acceptingSocket.InitializeTls);
                }
                else
                {
                    acceptingSocket.m_state = State.Established;
                    acceptingSocket.m_externalStatusCode = StatusCodes.NoError;
                    
                    // Now that the client is accepted, we remove the listener used to create this socket
                    acceptingSocket.RemoveListener();
                }
            }
            else
            {
                Log.Debug("ProcessAcceptedClient - Matching server not found, closing client");
                lock (s_netSocketSyncLock)
                {
                    client.Close();
                }
            }
        }

        public static bool IsAsyncListenerStartReady()
        {
            bool isReady = false;

            if (!m_isProcesing)
            {
                // s_listenerDelayStart is not checked for 0 here, so after it is cleared the next
                // pass waits until the tick count is more than 100 ms past zero.
                isReady = IsElapsed(s_listenerDelayStart, s_listenerDelay);
                if (isReady)
                {
                    s_listenerDelayStart = 0;
                }
            }

            return isReady;
        }

        public static void StartAsyncListenerDelay()
        {
            s_listenerDelayStart = global::System.Environment.TickCount;
        }
        
        /// <summary>
        /// Queues one pass over all listeners when no pass runs and 100 ms have passed since the
        /// last one.
        /// </summary>
        public static void ProcessListeningAsync()
        {
            lock (s_listenerSyncLock)
            {
                if (IsAsyncListenerStartReady())
                {
                    m_isProcesing = true;
                    ThreadPool.QueueUserWorkItem(ProcessListening);
                }
            }
        }

        /// <summary>
        ///   Called when thread used to process the listening sockets is executed
        /// </summary>
        /// <param name="state">The thread parameter</param>
        private static void ProcessListening(object state)
        {
            // The tables may not exist yet if this runs before any socket was added.
            CheckInitialize();

            lock (s_syncLock)
            {
                for (int i = 0; i < s_listenerSockets.Length; ++i)
                {
                    TlsSocketBase endPoint = s_listenerSockets[i];

                    if (endPoint != null)
                    {
                        if (!endPoint.m_asyncBusy)
                        {
                            if (endPoint.m_state == State.Binding)
                            {
                                if (endPoint.ProcessBinding(false))
                                {
                                    if (endPoint.StartListen2())
                                    {
                                        endPoint.m_state = State.Listening;
                                    }
                                }
                            }

                            if (endPoint.m_state == State.Listening)
                            {
                                TlsSocket acceptedClient = null;
                                bool pollState = false;

                                lock (s_netSocketSyncLock)
                                {
                                    // A listening socket is readable when a connection waits;
                                    // Accept is only tried then, so it does not block the pass.
                                    pollState = endPoint.m_tlsSocket.Poll(0, SelectMode.SelectRead); // indicates if connection to client arrived for Listening socket with given port
                                    if (pollState)
                                    {
                                        try
                                        {
                                            acceptedClient = endPoint.m_tlsSocket.Accept(); // pending accepted client
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Debug("Accept Failed - Exception={0}", e.GetType().Name);
                                        }
                                    }
                                }

                                // A failed Accept leaves acceptedClient null, which
                                // ProcessAcceptedClient ignores.
                                if (pollState)
                                {
                                    ProcessAcceptedClient(endPoint, acceptedClient);
                                }
                            }
                        }
                    }
                }

                // The flag is cleared under the same lock that ProcessListeningAsync uses to set
                // it, so a new pass can only start after this one has finished.
                lock (s_listenerSyncLock)
                {
                    StartAsyncListenerDelay();
                    m_isProcesing = false;
                }
            }
        }

        // ===================================================================================

        public void ProcessAccepting()
        {
            // The processing of the Listening sockets has to start / keep running in the background,
            //   to start up the listener and process accept requests for pending accepting sockets.
            // I.e., it has to run, even if this accepting server socket FB is not in phase with the listener FB.
            ProcessListeningAsync();

            // In phase with the LISTENER_AND_ONE: This part does inform the accepting server socket that the listening 
            //   FB is bound to a local port.
            //   However, the accepting is handled (and done) by the LISTENER_AND_ONE FB, and even if this accepting 
            //   socket FB is Established, e.g., handled/accepted by another parent listener FB, the LISTENER_AND_ONE 
            //   parent listener FB sets its status to Error, because it cannot serve itself.
            {
                // Until it is established, a server handle copies the listener's status, so bind
                // or listen failures show on the server block. Once its own status is Listen it is
                // no longer copied.
                if (m_state != State.Established && m_externalStatusCode != StatusCodes.Listen)
                {
                    TlsSocketBase listenerSocket;
                    if ((listenerSocket = GetListenerSocket(m_listenerHandle)) != null)
                        m_externalStatusCode = listenerSocket.m_externalStatusCode;
                }
            }
        }

        // ===================================================================================

        private static bool TryStartListenerSocket(TlsSocketBase listenerSocket)
        {
            bool hasAdded = false;
            if (AddListenerSocket(listenerSocket))
            {
                listenerSocket.StartAsync();
                hasAdded = true;
            }
            else
            {
                listenerSocket.m_state = State.Error;
            }
            return hasAdded;
        }

        /// <summary>
        /// Creates the server handle the caller gets back and puts it into Accepting on the
        /// listener. It returns in Error when the listener could not be added or failed to start.
        /// </summary>
        private static TlsSocketBase CreateServerBase(IPEndPoint local, IPEndPoint remote, TlsSocketBase listenerSocket, bool hasAddedListener)
        {
            TlsSocketBase pendingSocket = new TlsSocketBase(local, remote, true, false);
            // A listener being started still counts as usable here; only Error blocks the server
            // handle.
            if (listenerSocket.m_state != State.Error)
            {
                // An Error state on a newly created listener can only come from a full listener
                // table, because StartAsync has only just been queued.
                if (AddSocket(pendingSocket))
                {
                    pendingSocket.m_state = State.Accepting;
                    // The server starts with the listener's status at this moment, often still
                    // NoError while the listener is starting.
                    pendingSocket.m_externalStatusCode = listenerSocket.m_externalStatusCode;
                    pendingSocket.m_listenerHandle = listenerSocket.m_handle;
                }
                else
                {
                    pendingSocket.m_externalStatusCode = StatusCodes.TooManyOpenSockets;
                    pendingSocket.m_state = State.Error;
                    Log.Debug("StartListener Handle={0} - Error (0x{1:X}) = Couldn't add socket, there are too many open sockets.", pendingSocket.m_handle, (ushort)pendingSocket.m_externalStatusCode);
                }
            }
            else if (!hasAddedListener)
            {
                pendingSocket.m_externalStatusCode = StatusCodes.TooManyOpenSockets;
                pendingSocket.m_state = State.Error;
                Log.Debug("StartListener Handle={0} - Error (0x{1:X}) = Couldn't add listener socket, there are too many open listener sockets.", pendingSocket.m_handle, (ushort)pendingSocket.m_externalStatusCode);
            }
            else
            {
                pendingSocket.m_externalStatusCode = listenerSocket.m_externalStatusCode;
                pendingSocket.m_state = State.Error;
                Log.Debug("StartListener - Listener Socket failed to start to listen - Error (0x{0:X})", (ushort)pendingSocket.m_externalStatusCode);
            }

            return pendingSocket;
        }

        /// <summary>
        ///   Creates a new listener/server instance for the ip end point.
        ///   If the listener/server already exists, starts accepting a new connection.
        /// </summary>
        /// <param name="local">The IP end point</param>
        /// <returns>The socket used to create the connection (no point of use here)</returns>
        public static TlsSocketBase StartListener(IPEndPoint local, IPEndPoint remote)
        {
            bool hasAdded = false;
            // Listeners are shared by local IP and port, so a second server on the same end point
            // reuses the listener that is already running.
            TlsSocketBase listenerSocket = GetListener(local);

            if (listenerSocket == null) // Listener socket not created yet
            {
                // A new listener here also takes the handle of the first server block.
                listenerSocket = new TlsSocketBase(local, new IPEndPoint(IPAddress.Any, 0), true, true); // Create new listener socket (not FB Handle)
                hasAdded = TryStartListenerSocket(listenerSocket);
            }

            return CreateServerBase(local, remote, listenerSocket, hasAdded); // creates the new server socket (i.e. the server socket created by the user)
        }

        /// <summary>
        ///   Creates a new listener/server instance for the ip end point.
        ///   If the listener/server already exists, starts accepting a new connection.
        ///   In addition to StartListener(IPEndPoint local, IPEndPoint remote), allows
        ///   to setup a number of startup socket options per reference.
        /// </summary>
        /// <param name="local">The IP end point</param>
        /// <returns>The socket used to create the connection (no point of use here)</returns>
        public static TlsSocketBase StartListener(IPEndPoint local, IPEndPoint remote, ref StartupSocketOptions startupSocketOptions)
        {
            bool hasAdded = false;
            // Startup options only apply when this call creates the listener; an existing listener
            // keeps its own options.
            TlsSocketBase listenerSocket = GetListener(local);

            if (listenerSocket == null) // Listener socket not created yet
            {
                listenerSocket = new TlsSocketBase(local, new IPEndPoint(IPAddress.Any, 0), true, true); // Create new listener socket (not FB Handle)

                // === BEG StartupSocketOptions ==============================================
                listenerSocket.m_startupSocketOptions = new StartupSocketOptions(ref startupSocketOptions);
                // === END StartupSocketOptions ==============================================

                hasAdded = TryStartListenerSocket(listenerSocket);
            }

            return CreateServerBase(local, remote, listenerSocket, hasAdded); // creates the new server socket (i.e. the server socket created by the user)
        }

        /// <summary>
        /// The busy flag stops ProcessListening from touching this listener until StartListen has
        /// created and bound the socket.
        /// </summary>
        private void StartAsync()
        {
            m_asyncBusy = true;
            m_state = State.ListenerStarting;
            ThreadPool.QueueUserWorkItem(StartListen);
        }

        /// <summary>
        /// Adds a client handle and queues its socket set up and first connect step. An address of
        /// Any is refused because a client needs a real peer, and a full table gives
        /// TooManyOpenSockets. In both failure cases the handle is not in the table.
        /// </summary>
        public static bool TryStartClientBase(IPEndPoint remote, TlsSocketBase socket)
        {
            bool started = false;

            if (remote.Address.Equals(IPAddress.Any))
            {
                socket.m_externalStatusCode = StatusCodes.AddressNotAvailable;
                Log.Debug("StartConnect Handle={0} - Error (0x{1:X}) = Client needs to have a valid DEST_IP/remote end point IP address.", socket.m_handle, (ushort)socket.m_externalStatusCode);
            }
            else if (AddSocket(socket))
            {
                socket.m_asyncBusy = true;
                ThreadPool.QueueUserWorkItem(socket.StartConnectAsync);
                started = true;
            }
            else
            {
                socket.m_externalStatusCode = StatusCodes.TooManyOpenSockets;
                Log.Debug("StartConnect Handle={0} - Error (0x{1:X}) = Couldn't add socket, there are too many open sockets.", socket.m_handle, (ushort)socket.m_externalStatusCode);
            }

            return started;
        }

        /// <summary>
        ///   Creates a new Client instance for the ip end point and starts the opening of the connection.
        /// </summary>
        /// <param name="local">The IP end point</param>
        /// <returns>The TLS Client socket instance used to connect to local end point</returns>
        public static TlsSocketBase StartConnect(IPEndPoint local, IPEndPoint remote)
        {
            TlsSocketBase socket = new TlsSocketBase(local, remote, false, false);
            TryStartClientBase(remote, socket);

            return socket;
        }

        /// <summary>
        ///   Works just like StartConnect(IPEndPoint local, IPEndPoint remote),
        ///   only that it assigns/copies the startupSocketOptions reference to the
        ///   internal socket instance variable.
        /// </summary>
        public static TlsSocketBase StartConnect(IPEndPoint local, IPEndPoint remote, ref StartupSocketOptions startupSocketOptions)
        {
            TlsSocketBase socket = new TlsSocketBase(local, remote, false, false);

            // === BEG StartupSocketOptions ==============================================
            socket.m_startupSocketOptions = new StartupSocketOptions(ref startupSocketOptions);
            // === END StartupSocketOptions ==============================================

            TryStartClientBase(remote, socket);

            return socket;
        }

        // ===================================================================================
       
        /// <summary>
        ///     Checks if the accepting/established socket corrensponding to "handle" is indeed closed or not established yet. 
        ///   NOTE: For comm FBs, not using the input parameter "HANDLE", there is no external indication of the handle state, 
        ///   other than the fact that the corresponding socket FB can/does do comm.
        /// </summary>
        /// <param name="handle">file handle for the socket</param>
        /// <param name="statusCode">error if handle is not "Open"</param>
        /// <returns></returns>
        private static void CheckUnestablishedSocket(int handle, out StatusCodes statusCode)
        {
            TlsSocketBase socket = GetSocket(handle);

            if (socket != null) // Established
            {
                statusCode = StatusCodes.NotConnected;
                Log.Debug("Send/Receive Handle={0} - Error = Socket not yet established, State={1}", handle, socket.m_state);
            }
            else
            {
                statusCode = StatusCodes.SocketAlreadyClosed;
            }
        }

        /// <summary>
        /// Returns the handle only when it is established, with or without TLS. It is null with
        /// NotConnected when the handle exists but is not yet established, and null with
        /// SocketAlreadyClosed when it does not exist.
        /// </summary>
        public static TlsSocketBase GetCommunicationSocket(int handle, out StatusCodes statusCode)
        {
            statusCode = StatusCodes.NoError;
            TlsSocketBase socket = GetSocket(handle);

            if (socket != null)
            {
                if (!socket.IsEstablished())
                {
                    statusCode = StatusCodes.NotConnected;
                    Log.Debug("Send/Receive Handle={0} - Error = Socket not yet established, State={1}", handle, socket.m_state);
                    socket = null;
                }
            }
            else
            {
                statusCode = StatusCodes.SocketAlreadyClosed;
            }
            return socket;
        }

        // ===================================================================================

        public unsafe static bool StartSend(int handle, void* pBuffer, int length, bool sendSecure, out StatusCodes statusCode)
        {
            statusCode = StatusCodes.NoError;
            bool isInited = false;

            TlsSocketBase socket = TlsSocketBase.GetCommunicationSocket(handle, out statusCode);
            if (socket == null)
            {
                return isInited;
            }
            if (sendSecure == socket.IsTlsEstablished()) 
            {
                // The staging buffer is made on first use and reused for later sends on this
                // handle.
                if (socket.m_sendBuffer == null)
                {
                    socket.m_sendBuffer = new SendBufferStream();
                }
                socket.m_sendBuffer.SetupSendBuffer(pBuffer, length);
                
                isInited = true;
                
            }
            else
            {
                socket.m_error = Error.TlsInconsistentSend;
                socket.m_externalStatusCode = StatusCodes.TlsInconsistentSendRecv;
                statusCode = StatusCodes.TlsInconsistentSendRecv;
                Log.Debug("StartSend Handle={0} - Error (0x{1:X}) = Tls Inconsistent Send", handle, (ushort)socket.m_externalStatusCode);
            }

            return isInited;
        }
      
        /// <summary>
        ///   Handles the actual sending of data from the host socket
        ///   Can be called repeatedly until all data is send (or an error occurs)
        /// </summary>
        /// <param name="handle">The socket handle</param>
        /// <returns>The amount of data actually sent</returns>
        public static int ProcessSend(int handle, bool sendSecure, out StatusCodes statusCode, out bool hasPassiveClose)
        {
            statusCode = StatusCodes.NoError;
            hasPassiveClose = false;
            int sent = -1;

            TlsSocketBase socket = GetCommunicationSocket(handle, out statusCode); // good if FB (-sock) handle is a ESTABLISHED in this stack
            if (socket == null)
            {
                // Any null from GetCommunicationSocket is reported as closed, even when the handle
                // exists but is not established.
                statusCode = StatusCodes.SocketAlreadyClosed;
                return sent;
            }
            if (!socket.IsEstablished())
            {
                statusCode = StatusCodes.NotConnected;
                Log.Debug("Send/Receive Async - Handle={0} - Error = Socket not yet established, State={1}", handle, socket.m_state);
                return sent;
            }
            if (socket.m_sendBuffer == null)
            {
                statusCode = StatusCodes.NotConnected;
                Log.Debug("ProcessSend Handle={0} - Error (0x{1:X}) = The Send process has not been started yet, State={2}", handle, (ushort)statusCode, socket.m_state);
                return sent;
            }
            if (sendSecure == socket.IsTlsEstablished())
            {
                sent = 0;
                // When the last send has finished, 0 is returned and Send is not called.
                if (socket.m_sendBuffer.IsBusy())
                {
                    sent = socket.m_sendBuffer.Send(socket.m_tlsSocket, out hasPassiveClose);
                    if (sent < 0)
                    {
                        socket.m_state = State.Closed;
                        if (hasPassiveClose)
                        {
                            statusCode = StatusCodes.SocketAlreadyClosed;
                            Log.Debug("ProcessSend Handle={0} - Passive close (SocketAlreadyClosed)", handle);
                        }
                        else
                        {
                            statusCode = StatusCodes.SendFailed;
                            Log.Debug("ProcessSend Handle={0} - Error Send Failed", handle);
                        }
                    }
                }
            }
            else
            {
                socket.m_externalStatusCode = StatusCodes.TlsInconsistentSendRecv;
                statusCode = StatusCodes.TlsInconsistentSendRecv;
                Log.Debug("ProcessSend Handle={0} - Error (0x{1:X}) = Tls Inconsistent Send", handle, (ushort)statusCode);
            }

            return sent;
        }

        // ===================================================================================


        public unsafe static bool StartRecv(int handle, void* pBuffer, int length, bool readFullBuffer, bool recvSecure, out StatusCodes statusCode)
        {
            statusCode = StatusCodes.NoError;
            bool isInited = false;

            TlsSocketBase socket = TlsSocketBase.GetCommunicationSocket(handle, out statusCode);
            if (socket == null)
            {
                return isInited;
            }
            if (recvSecure == socket.IsTlsEstablished())
            {
                if (socket.m_recvBuffer == null)
                {
                    socket.m_recvBuffer = new RecvBufferStream();
                }
                socket.m_recvBuffer.SetupRecvBuffer(pBuffer, length);

                isInited = true;
            }
            else
            {
                socket.m_error = Error.TlsInconsistentRecv;
                socket.m_externalStatusCode = StatusCodes.TlsInconsistentSendRecv;
                statusCode = StatusCodes.TlsInconsistentSendRecv;
                Log.Debug("StartRecv Handle={0} - Error (0x{1:X}) = Tls Inconsistent Receive", handle, (ushort)statusCode);
            }

            return isInited;
        }

        /// <summary>
        ///   Handles the actual receiving of data from the host socket
        ///   Can be called repeatedly until all data is received (or an error occurs)
        /// </summary>
        /// <param name="handle">The socket handle</param>
        /// <returns>The amount of data actually received</returns>
        public static int ProcessRecv(int handle, bool recvSecure, out StatusCodes statusCode, out bool hasPassiveClose)
        {
            statusCode = StatusCodes.NoError;
            hasPassiveClose = false;
            int received = -1;


            TlsSocketBase socket = GetCommunicationSocket(handle, out statusCode);
            if (socket == null)
            {
                statusCode = StatusCodes.SocketAlreadyClosed;
                return received;
            }
            if (!socket.IsEstablished())
            {
                statusCode = StatusCodes.NotConnected;
                Log.Debug("Send/Receive Async - Handle={0} - Error = Socket not yet established, State={1}", handle, socket.m_state);
                return received;
            }
            if (socket.m_recvBuffer == null)
            {
                statusCode = StatusCodes.NotConnected;
                Log.Debug("ProcessRecv Handle={0} - Error (0x{1:X}) = The Receive process has not been started yet, State={2}", handle, (ushort)statusCode, socket.m_state);
                return received;
            }
            if (recvSecure == socket.IsTlsEstablished())
            {
                // Unlike ProcessSend, Recv is called even when no receive is pending; once the
                // target is full it returns -1, which marks the handle Closed.
                received = socket.m_recvBuffer.Recv(socket.m_tlsSocket, out hasPassiveClose);
                if (received < 0)
                {
                    socket.m_state = State.Closed;
                    if (hasPassiveClose)
                    {
                        statusCode = StatusCodes.SocketAlreadyClosed;
                        Log.Debug("ProcessRecv Handle={0} - Passive close (SocketAlreadyClosed)", handle);
                    }
                    else
                    {
                        statusCode = StatusCodes.ReceiveFailed;
                        Log.Debug("ProcessRecv Handle={0} - Error Receive Failed", handle);
                    }
                }
            }
            else
            {
                socket.m_externalStatusCode = StatusCodes.TlsInconsistentSendRecv;
                statusCode = StatusCodes.TlsInconsistentSendRecv;
                Log.Debug("ProcessRecv Handle={0} - Error (0x{1:X}) = Tls Inconsistent Receive", handle, (ushort)statusCode);
            }

            return received;
        }

        // ===================================================================================

        /// <summary>
        ///  If there is a (Established) parent (LISTENER_AND_ONE) FB accepting either 
        ///    ip and port or ip and ANY_PORT, it returns the parent listener FB.
        /// </summary>
        /// <param name="localEndPoint">ip and port for a client/server</param>
        /// <returns>listener/server with the given ip and port</returns>
        private static TlsSocketBase GetListener(IPEndPoint localEndPoint)
        {
            if (s_listenerSockets == null)
            {
                return null;
            }
            TlsSocketBase socket = null;

            IPAddress ipAddress = localEndPoint.Address;
            int localPort = localEndPoint.Port;

            lock (s_syncLock)
            {
                for (int i = 0; i < s_listenerSockets.Length; ++i)
                {
                    TlsSocketBase endPoint = s_listenerSockets[i];
                    if ((endPoint != null) &&
                      (endPoint.m_state == State.ListenerStarting || endPoint.m_state == State.Listening || endPoint.m_state == State.Binding))
                    {
                        IPEndPoint pendinIPEndPoint = endPoint.m_localEndPoint;

                        if (pendinIPEndPoint.Address.Equals(ipAddress) && (pendinIPEndPoint.Port == localPort))
                        {
                            socket = endPoint;
                            break;
                        }
                    }
                }
            }

            return socket;
        }

        /// <summary>
        /// Returns the accepting/Established socket belonging to the listener that is either using 
        ///   the IP "Any" or the same IP that sent/initiated the connection.
        /// </summary>
        /// <param name="ipAddress">IP of a server</param>
        /// <param name="listenerHandle">listener that server came from</param>
        /// <param name="port">port for a client/server</param>
        /// <returns></returns>
        private static TlsSocketBase GetAcceptingSocket(IPAddress ipAddress, int listenerHandle, int port = 0)
        {
            TlsSocketBase socket = null;

            lock (s_syncLock)
            {
                for (int i = 0; i < s_sockets.Length; ++i)
                {
                    TlsSocketBase endPoint = s_sockets[i];
                    if ((endPoint != null) && (endPoint.IsAccepting()) && (endPoint.m_listenerHandle == listenerHandle))
                    {
                        if (endPoint.m_remoteEndPoint.Address.Equals(ipAddress) && (endPoint.m_remoteEndPoint.Port == port))
                        {
                            socket = endPoint;
                            break;
                        }
                        else if ((endPoint.m_remoteEndPoint.Address.Equals(ipAddress)) && (endPoint.m_remoteEndPoint.Port == 0)) // Overload of StartListener( IPEndPoint local, IPEndPoint remote, ref StartupSocketOptions startupSocketOptions )
                        {
                            socket = endPoint;
                        }
                        else if ((endPoint.m_remoteEndPoint.Address.Equals(IPAddress.Any)) && (endPoint.m_remoteEndPoint.Port == port))  // Overload of StartListener(IPEndPoint local, IPEndPoint remote)
                        {
                            socket = endPoint;
                        }
                        else if (socket == null && (endPoint.m_remoteEndPoint.Address.Equals(IPAddress.Any)) && (endPoint.m_remoteEndPoint.Port == 0)) // Overload of StartListener(IPEndPoint local, IPEndPoint remote)
                        {
                            socket = endPoint;
                        }
                    }
                }
            }

            return socket;
        }

        // ===================================================================================
        public static TlsSocketBase GetEstablishedSocket(int handle)
        {
            TlsSocketBase socket = GetSocket(handle);
            if (socket != null)
            {
                if (!socket.IsEstablished())
                {
                    socket = null;
                }
            }
            return socket;
        }

        /// <returns>
        ///   Remote IP endpoint (if handle is for a client/server) or IPAddress.Any, 0 if handle is for a listener
        /// </returns>
        public static IPEndPoint GetIPEndPoint(int handle)
        {
            IPEndPoint endPoint = null;
            TlsSocketBase socket = GetEstablishedSocket(handle);

            if (socket != null)
            {
                endPoint = socket.m_remoteEndPoint;
            }

            if (endPoint == null)
            {
                endPoint = new IPEndPoint(IPAddress.Any, 0);
            }

            return endPoint;
        }


        
        /// <summary>
        ///   Gets the current local end point for the host end point specified by the handle.
        /// </summary>
        /// <returns>
        ///   The local end point. IPAddress.Any and Port 0 if handle does not exits / is not established.
        /// </returns>
        public static IPEndPoint GetLocalEndPoint(int handle)
        {
            IPEndPoint endPoint = null;
            TlsSocketBase socket = GetEstablishedSocket(handle);

            lock (s_netSocketSyncLock)
            {
                if ((socket != null) && (socket.m_tlsSocket != null))
                {
                    endPoint = socket.m_tlsSocket.LocalEndPoint as IPEndPoint;
                }
            }

            if (endPoint == null)
            {
                endPoint = new IPEndPoint(IPAddress.Any, 0);
            }

            return endPoint;
        }

        public static int GetNextHandle()
        {
            int nextHandle = 0;

            lock (s_syncLock)
            {
                // Once the counter passes 1073741824 + 10000 it starts again at 1073741825; the
                // loop in the constructor skips handles still in use.
                if (s_lastHandle == 0 || s_lastHandle > 1073741824 + 10000)
                {
                    s_lastHandle = 1073741825;
                }
                else
                {
                    s_lastHandle++;
                }
                nextHandle = s_lastHandle;
            }

            return nextHandle;
        }

        public static int GetNextListenerHandle()
        {
            int nextHandle = 0;

            lock (s_syncLock)
            {
                // Same wrap scheme as GetNextHandle, in the 1342177281 to 1342187281 range.
                if (s_lastListenerHandle == 0 || s_lastListenerHandle > 1342177280 + 10000)
                {
                    s_lastListenerHandle = 1342177281;
                }
                else
                {
                    s_lastListenerHandle++;
                }
                nextHandle = s_lastListenerHandle;
            }

            return nextHandle;
        }

        /// <summary>
        ///   Returns the file handle that corresponds to the IP_CLIENT_EIP Established/Accepting Connection
        /// </summary>
        public static TlsSocketBase GetSocket(int handle)
        {
            TlsSocketBase socket = null;

            if (s_sockets != null)
            {
                lock (s_syncLock)
                {
                    for (int i = 0; i < s_sockets.Length; ++i)
                    {
                        TlsSocketBase endPoint = s_sockets[i];
                        if (endPoint != null)
                        {
                            if (endPoint.m_handle == handle)
                            {
                                socket = endPoint;
                                break;
                            }
                        }
                    }
                }
            }

            return socket;
        }

        public static TlsSocketBase GetListenerSocket(int handle)
        {
            TlsSocketBase socket = null;

            if (s_listenerSockets != null)
            {
                lock (s_syncLock)
                {
                    for (int i = 0; i < s_listenerSockets.Length; ++i)
                    {
                        TlsSocketBase endPoint = s_listenerSockets[i];
                        if (endPoint != null)
                        {
                            if (endPoint.m_handle == handle)
                            {
                                socket = endPoint;
                                break;
                            }
                        }
                    }
                }
            }

            return socket;
        }

        // ===================================================================================

        /// <summary>
        ///   Add Accepting or Established sockets to the end of the list of open socket handles.
        /// </summary>
        private static bool AddSocket(TlsSocketBase socket)
        {
            CheckInitialize();

            bool added = false;

            lock (s_syncLock)
            {
                for (int i = 0; i < s_sockets.Length; ++i)
                {
                    if (s_sockets[i] == null)
                    {
                        s_sockets[i] = socket;
                        added = true;
                        break;
                    }
                }
            }

            return added;
        }

        private static bool AddListenerSocket(TlsSocketBase socket)
        {
            CheckInitialize();

            bool added = false;

            lock (s_syncLock)
            {
                for (int i = 0; i < s_listenerSockets.Length; ++i)
                {
                    if (s_listenerSockets[i] == null)
                    {
                        s_listenerSockets[i] = socket;
                        added = true;
                        break;
                    }
                }
            }

            return added;
        }

        /// <summary>
        /// Runs on a pool thread; m_tlsSocket must not be null here.
        /// </summary>
        public void CloseNetSocketAsync(object state)
        {
            lock (s_netSocketSyncLock)
            {
                m_tlsSocket.Close();
            }
        }

        /// <summary>
        ///   Removes the unused listener socket assocated with the accepting client
        /// </summary>  
        public void RemoveListener()
        {
            lock (s_syncLock)
            {
                for (int i = 0; i < s_listenerSockets.Length; ++i)
                {
                    TlsSocketBase endPoint = s_listenerSockets[i];
                    if (endPoint != null)
                    {
                        bool inUse = false;
                        for (int j = 0; j < s_sockets.Length; ++j)
                        {
                            TlsSocketBase subEndPoint = s_sockets[j];
                            if (subEndPoint != null)
                            {
                                if (!subEndPoint.IsEstablished())
                                {
                                    /////////////////////////////////////////////
                                    // Here something special for the server:
                                    // if the server is still accepting a socket, when there is another server to start accepting another
                                    // connection, that "another server" socket is "added" to the s_sockets with STATE_NONE also
                                    if (subEndPoint.m_handle != m_handle && 
                                        subEndPoint.m_listenerHandle == m_listenerHandle && 
                                        subEndPoint.m_listenerHandle == endPoint.m_handle)
                                    {
                                        Log.Debug("RemoveListener - Found another FB using listener = {0}", subEndPoint.m_handle);
                                        inUse = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (!inUse)
                        {
                            // Only this server's own listener is closed; other listeners without
                            // waiting servers are left alone.
                            if (endPoint.m_handle == this.m_listenerHandle)
                            {
                                Log.Debug("RemoveListener Handle={0} - Closing unused old listener socket, LocalEndPoint={1}", endPoint.m_handle, endPoint.m_tlsSocket.LocalEndPoint);
                                ThreadPool.QueueUserWorkItem(endPoint.CloseNetSocketAsync);
                                // The table slot is cleared at once while the close runs later, so
                                // a new StartListener on the same end point makes a new listener.
                                s_listenerSockets[i] = null;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the handle Closed, queues the socket close and frees its slot. isReset skips the
        /// listener cleanup. Returns false for null or when the handle was not in the table.
        /// </summary>
        public static bool RemoveSocket(TlsSocketBase socket, bool isReset = false)
        {
            if (socket == null)
            {
                return false;
            }

            socket.m_state = State.Closed;
            CheckInitialize();

            int listenerHandle = -1;
            if (socket.m_tlsSocket != null)
            {
                if (socket.m_isServer && (!isReset))
                {
                    // The listener this server came from is closed when no other server refers
                    // to it.
                    listenerHandle = socket.m_listenerHandle;
                }

                Log.Debug("RemoveSocket Handle={0} - Socket Close, LocalEndPoint={1}, RemoteEndPoint={2}", socket.m_handle, socket.m_tlsSocket.LocalEndPoint, socket.m_tlsSocket.RemoteEndPoint);
                ThreadPool.QueueUserWorkItem(socket.CloseNetSocketAsync);
            }

            bool removed = false;

            lock (s_syncLock)
            {
                for (int i = 0; i < s_sockets.Length; ++i)
                {
                    if (s_sockets[i] == socket)
                    {
                        s_sockets[i] = null;
                        removed = true;
                        break;
                    }
                }
            }

            if (listenerHandle > 0)
            {
                lock (s_syncLock)
                {
                    for (int i = 0; i < s_listenerSockets.Length; ++i)
                    {
                        TlsSocketBase listener = s_listenerSockets[i];
                        if (listener != null && listener.m_handle == listenerHandle)
                        {
                            bool inUse = false;

                            for (int j = 0; j < s_sockets.Length; ++j)
                            {
                                TlsSocketBase endPoint = s_sockets[j];
                                if (endPoint != null)
                                {
                                    // The listener is in use while a server refers to it by
                                    // listenerHandle.
                                    if (endPoint.m_listenerHandle == listenerHandle &&
                                    endPoint.m_listenerHandle == listener.m_handle)
                                    {
                                        inUse = true;
                                        break;
                                    }
                                }
                            }

                            if (!inUse)
                            {
                                Log.Debug("RemoveSocket Handle={0} - Closing unused listener socket, LocalEndPoint={1}", listener.m_handle, listener.m_tlsSocket.LocalEndPoint);
                                ThreadPool.QueueUserWorkItem(listener.CloseNetSocketAsync);
                                s_listenerSockets[i] = null;
                                break;
                            }

                        }
                    }
                }
            }


            return removed;
        }

        // ===================================================================================

        private static void PrintSockets()
        {
            Log.Debug("PrintSockets");
            lock (s_syncLock)
            {
                for (int i = 0; i < s_sockets.Length; ++i)
                {
                    if (s_sockets[i] != null)
                    {
                        Log.Debug("SocketList[{0}], handle = {1}", i, s_sockets[i].m_handle);
                    }
                }
            }
            
            lock (s_syncLock)
            {
                for (int i = 0; i < s_listenerSockets.Length; ++i)
                {
                    if (s_listenerSockets[i] != null)
                    {
                        Log.Debug("ListenerSocketList[{0}], handle = {1}", i, s_listenerSockets[i].m_handle);
                    }
                }
            }
        }

        /// <summary>
        /// Pool work item that creates a non-blocking listener socket, sets options, binds and
        /// listens. On an address-in-use failure it leaves Binding state for ProcessListening to
        /// retry.
        /// </summary>
        private void StartListen(object state)
        {
            try
            {
                lock (s_netSocketSyncLock)
                {
                    m_tlsSocket = new TlsSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    m_tlsSocket.Blocking = false;
                }
            }
            catch (Exception e)
            {
                if (e is SocketException)
                {
                    Log.Debug("StartListen Handle={0} - Create socket failed, SocketErrorCode={1}", m_handle, ((SocketException)e).ErrorCode);
                }
                else
                {
                    Log.Debug("StartListen Handle={0} - Create socket failed, Exception={1}", m_handle, e.GetType().Name);
                }
            }

            // If the socket could not be created, the listener goes to Error, so GetListener no
            // longer finds it.
            if (m_tlsSocket == null)
            {
                StartAsyncListenerDelay();
                m_asyncBusy = false;
                m_externalStatusCode = StatusCodes.Errors_Start;
                m_state = State.Error;
                return;
            }

            try
            {
                lock (s_netSocketSyncLock)
                {
                    // In #ifdef ENABLE_TCP_USER_TIMEOUT this call was made before any bind operations, which resulted in the behavior 
                    // that all non-Linux platforms fail here, when the call to SetUserTimeout was made. 
                    // Additionally, the #ifdef ENABLE_TCP_USER_TIMEOUT / #endif was at the __end__ of the connect operation,
                    // and therefore, did not really fulfil its purpose. 
                    // Moving the call below to here (with our new .NET socket wrap), fixes it and allows us to observe 
                    // ECONNRESET when a remote node was not able to ACK a segment in the time set here (35s).

                    // https://tools.ietf.org/html/rfc793#section-3.8.3
                    //       When the application needs to insure that all buffers that
                    //       have been sent have actually been received by TCPs, it can request
                    //       a push and wait for a reply.

                    // https://tools.ietf.org/html/rfc1122#page-88
                    //       In the simplest implementation, the
                    //       TCP data structures could be completely re-initialized after aborting
                    //       the previous connection

                    // https://tools.ietf.org/html/rfc793#page-33
                    m_tlsSocket.GetSocketOptionExtended(SocketOptionLevel.Tcp, SocketOptionNameExtended.KeepAliveIdleTime);
                    m_tlsSocket.GetSocketOptionExtended(SocketOptionLevel.Tcp, SocketOptionNameExtended.KeepAliveProbeInterval);
                    m_tlsSocket.GetSocketOptionExtended(SocketOptionLevel.Tcp, SocketOptionNameExtended.KeepAliveProbeCount);
                    // Data not acknowledged within 35 s makes the connection fail with a reset.
                    // Error 10022 is expected on platforms without these TCP options and is not
                    // logged.
                    m_tlsSocket.SetSocketOptionExtended(SocketOptionLevel.Tcp, SocketOptionNameExtended.UserTimeout, m_retransmissionTimeout);
                }
            }
            catch (Exception ex)
            {
                if (ex is SocketException)
                {
                    if (((SocketException)ex).SocketErrorCode != SocketError.InvalidArgument)
                    {
                        Log.Debug("StartListen Handle={0} - Failed to set UserTimeout, SocketErrorCode={1}", m_handle, ((SocketException)ex).ErrorCode);
                    }
                }
            }

            lock (s_netSocketSyncLock)
            {
                // ReuseAddress is set before Bind so a port still held by an old connection can be
                // bound again.
                m_tlsSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                // === BEG StartupSocketOptions ==============================================
                try
                {
                    m_startupSocketOptions.ApplySocketOptions(m_tlsSocket);
                }
                catch (Exception e)
                {
                    Log.Debug("TlsSocketBase.StartListen() - Failed to set socket option: {0}", e.ToString());
                }
                // === END StartupSocketOptions ==============================================
            }

            m_state = State.Binding;
            m_startProcessTime = System.Environment.TickCount;
            
            if(ProcessBinding(true)) 
            {
                if (StartListen2())
                {
                    m_state = State.Listening;
                }
            }

            StartAsyncListenerDelay();
            m_asyncBusy = false;
        }

        private bool StartListen2()
        {
            bool listenStarted = false;
            try
            {
                lock (s_netSocketSyncLock)
                {
                    // A backlog of 5 waiting connections; further connection attempts may be
                    // refused until accepted.
                    m_tlsSocket.Listen(5);
                }

                m_externalStatusCode = StatusCodes.Listen;
                listenStarted = true;
            }
            catch (Exception e)
            {
                m_externalStatusCode = StatusCodes.ListenFailed;
                m_state = State.Error;
                if (e is SocketException)
                {
                    Log.Debug("StartListen Handle={0} - Listen Failed, SocketErrorCode={1}", m_handle, ((SocketException)e).ErrorCode);
                }
                else
                {
                    Log.Debug("StartListen Handle={0} - Listen Failed, exception Type = {1}", m_handle, e.GetType().Name);
                }
            }
            return listenStarted;
        }

        /// <summary>
        /// Pool work item that creates a non-blocking client socket, sets options and binds, then
        /// runs the first connect step itself. Failure to create the socket sets Error.
        /// </summary>
        private void StartConnectAsync(object state)
        {
            try
            {
                lock (s_netSocketSyncLock)
                {
                    m_tlsSocket = new TlsSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    m_tlsSocket.Blocking = false;
                }
            }
            catch (Exception e)
            {
                Log.Debug("StartConnect Handle={0} - Error (0x{1:X}) = Failed to create socket, exception Type = {2}", m_handle, (ushort)m_externalStatusCode, e.GetType().Name);
            }

            // m_tlsSocket stays null when creation threw, so this also covers the exception.
            if (m_tlsSocket == null)
            {
                m_externalStatusCode = StatusCodes.Errors_Start;
                m_state = TlsSocketBase.State.Error;
                StartAsyncDelay();
                m_asyncBusy = false;
                return;
            }

            try
            {
                lock (s_netSocketSyncLock)
                {
                    // In #ifdef ENABLE_TCP_USER_TIMEOUT this call was made before any bind operations, which resulted in the behavior 
                    // that all non-Linux platforms fail here, when the call to SetUserTimeout was made. 
                    // Additionally, the #ifdef ENABLE_TCP_USER_TIMEOUT / #endif was at the __end__ of the connect operation,
                    // and therefore, did not really fulfil its purpose. 
                    // Moving the call below to here (with our new .NET socket wrap), fixes it and allows us to observe 
                    // ECONNRESET when a remote node was not able to ACK a segment in the time set here (35s).

                    // https://tools.ietf.org/html/rfc793#section-3.8.3
                    //       When the application needs to insure that all buffers that
                    //       have been sent have actually been received by TCPs, it can request
                    //       a push and wait for a reply.

                    // https://tools.ietf.org/html/rfc1122#page-88
                    //       In the simplest implementation, the
                    //       TCP data structures could be completely re-initialized after aborting
                    //       the previous connection

                    // https://tools.ietf.org/html/rfc793#page-33
                    m_tlsSocket.GetSocketOptionExtended(SocketOptionLevel.Tcp, SocketOptionNameExtended.KeepAliveIdleTime);
                    m_tlsSocket.GetSocketOptionExtended(SocketOptionLevel.Tcp, SocketOptionNameExtended.KeepAliveProbeInterval);
                    m_tlsSocket.GetSocketOptionExtended(SocketOptionLevel.Tcp, SocketOptionNameExtended.KeepAliveProbeCount);
                    m_tlsSocket.SetSocketOptionExtended(SocketOptionLevel.Tcp, SocketOptionNameExtended.UserTimeout, m_retransmissionTimeout);
                }
            }
            catch (Exception ex)
            {
                if (ex is SocketException)
                {
                    if (((SocketException)ex).SocketErrorCode != SocketError.InvalidArgument)
                    {
                        Log.Debug("StartConnect Handle={0} - Failed to set UserTimeout, SocketErrorCode={1}", m_handle, ((SocketException)ex).ErrorCode);
                    }
                }
            }

            lock (s_netSocketSyncLock)
            {
                m_tlsSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                // === BEG StartupSocketOptions ==============================================
                try
                {
                    m_startupSocketOptions.ApplySocketOptions(m_tlsSocket);
                }
                catch (Exception e)
                {
                    Log.Debug("TlsSocketBase.StartConnectAsync() - Failed to set socket option: {0}", e.ToString());
                }
                // === END StartupSocketOptions ==============================================
            }

            m_startProcessTime = global::System.Environment.TickCount;
            m_state = State.Binding;
            if(ProcessBinding(true))
            {
                m_externalStatusCode = StatusCodes.Connecting;
                m_state = State.Connecting;

                ProcessConnecting(state);                
            }

            StartAsyncDelay();
            m_asyncBusy = false;
        }

        /// <summary>
        /// One non-blocking connect try. Would-block, already-in-progress and connection refused
        /// mean keep trying, and is-connected means done. Other errors are reported once per
        /// distinct error code and also keep trying; only a non-socket exception sets Error.
        /// </summary>
        private bool ProcessConnecting2()
        {
            bool isConnected = false;
            try
            {
                lock (s_netSocketSyncLock)
                {
                    m_tlsSocket.Connect(m_remoteEndPoint);
                }
                isConnected = true;
                m_hadSocketExceptionOnConnect = false;

                // Moved down here, because we do not want to call SetKeepAlive on every single attempt to CONNECT below
                lock (s_netSocketSyncLock)
                {
                    // === BEG StartupSocketOptions ==============================================
                    m_tlsSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, true);
                    // === END StartupSocketOptions ==============================================
                }
            }
            catch (Exception e)
            {
                if (e is SocketException)
                {
                    int sockError = (int)((SocketException)e).SocketErrorCode;
                    if (sockError == 10056) //  10056, WSAEISCONN; is connected
                    {
                        isConnected = true;
                        m_hadSocketExceptionOnConnect = false;
                    }
                    else if (sockError == 10035 // 10035, WSAEWOULDBLOCK
                            || sockError == 10037 // 10037, WSAEALREADY
                            || sockError == 10061)// 10061, WSAECONNREFUSED
                    {
                        // Not connected yet or server not listening yet. Keep trying if not timeout yet
                    }
                    else
                    {
                        // Logs and reports a repeated error code only the first time, so the same
                        // failure on each retry is not logged again.
                        if (!m_hadSocketExceptionOnConnect || (m_hadSocketExceptionOnConnect && sockError != m_socketExceptionCodeOnConnect))
                        {
                            m_externalStatusCode = ConvertNetSocketError(sockError);
                            if (m_externalStatusCode == StatusCodes.SocketError)
                                m_externalStatusCode = StatusCodes.ConnectionFailed;
                            Log.Debug("ProcessNonBlockingConnect Handle={0} - Error (0x{1:X}) = Failed, .NET SocketException.ErrorCode={2}", m_handle, (ushort)m_externalStatusCode, ((SocketException)e).ErrorCode );
                            m_hadSocketExceptionOnConnect = true;
                            m_socketExceptionCodeOnConnect = sockError;
                        }
                    }
                }
                else
                {
                    m_error = Error.ConnectRefused;
                    m_externalStatusCode = StatusCodes.ConnectionFailed;
                    m_state = State.Error;
                    Log.Debug("ProcessNonBlockingConnect Handle={0} - Error (0x{1:X}) = Connection refused {2}", m_handle, (ushort)m_externalStatusCode, e.GetType().Name);
                }
            }
            return isConnected;
        }

        // ===================================================================================
        
        public void StartTls(ConnectInfo tlsInfo)
        {
            if (tlsInfo == null)
            {
                m_externalStatusCode = StatusCodes.InvalidTlsArgument;
                Log.Debug("StartTls Handle={0} - Error (0x{1:X}) = Invalid Tls Connect Info argument", m_handle, (ushort)m_externalStatusCode);
                return;
            }

            m_tlsInfo = tlsInfo;

            ProcessTls();
        }

        /// <summary>
        /// Moves a TLS handle one step on each call: from Established it queues the handshake, and
        /// from TlsAsyncEnd it marks TlsEstablished. Nothing happens while a send is still in
        /// progress, so the handshake never starts in the middle of a plain send.
        /// </summary>
        public void ProcessTls()
        {
            if ((m_tlsInfo != null) && (m_state != State.TlsEstablished))
            {
                if (!IsSending())
                {
                    if (m_state == State.Established)
                    {
                        m_state = State.TlsAsyncBeg;
                        ThreadPool.QueueUserWorkItem(InitializeTls);
                    }
                    else if (m_state == State.TlsAsyncEnd)
                    {
                        m_state = State.TlsEstablished;
                        Log.Debug("ProcessTls Handle={0} - IsServer = {1} - State = TLS initialized", m_handle, m_isServer);
                        // A failed handshake goes to Error in InitializeTls and does not get here.
                        if (m_error == Error.None)
                        {
                            m_externalStatusCode = StatusCodes.NoError;
                            RemoveListener();
                        }
                    }
                }
                else
                {
                    Log.Debug("ProcessTls Handle={0} - IsServer = {1} - State - Still sending, TLS start delayed", m_handle, m_isServer);
                }
            }
        }

        public void PrintHandles()
        {
            Log.Debug("Print Handles - Handle={0}, Listener Handle={1}", m_handle, m_listenerHandle);

            return;
        }

        /// <summary>
        ///   Called when thread used to start Async InitTls() process is executed
        /// </summary>
        /// <param name="state">The thread parameter</param>
        private void InitializeTls(object state)
        {
            Error initError = Error.None;
            while ((m_tlsSocket != null) && (initError == Error.None) && (m_state != State.Closed) && (m_state != State.TlsAsyncEnd))
            {
                try
                {
                    lock (s_netSocketSyncLock)
                    {
                        m_tlsSocket.SetCipherList(m_tlsInfo.CipherList);

                        if (m_isServer)
                        {
                            m_tlsSocket.InitServer(m_tlsInfo.IdentityStoreName, m_tlsInfo.TrustStoreName);
                        }
                        else
                        {
                            m_tlsSocket.InitClient(m_tlsInfo.TrustStoreName, m_tlsInfo.IdentityStoreName, m_tlsInfo.HostName);
                        }
                    }

                    // TlsAsyncEnd stops the loop; ProcessTls then changes it to TlsEstablished.
                    m_state = State.TlsAsyncEnd;
                }
                catch (Exception e)
                {
                    initError = Error.TlsInitError;
                    if (e is SocketException)
                    {
                        int sockError = (int)((SocketException)e).SocketErrorCode;
                        if (sockError == 10035 || sockError == 10037)	// 10035 == WSAEWOULDBLOCK, 10037 == WSAEALREADY
                        {
                            initError = Error.None;
                            Thread.Sleep(1);
                        }
                        else
                        {
                            m_externalStatusCode = ConvertNetSocketError(sockError);
                            Log.Debug("InitializeTls Handle={0} - IsServer = {1} - Error (0x{2:X}) = Failed, .NET SocketException.ErrorCode={3}", m_handle, m_isServer, (ushort)m_externalStatusCode, sockError);
                        }
                    }
                    else
                    {
                        m_externalStatusCode = StatusCodes.SocketError;
                        Log.Debug("InitializeTls Handle={0} - IsServer = {1} - Error (0x{2:X}) = Failed, Exception type = {3}", m_handle, m_isServer, (ushort)m_externalStatusCode, e.GetType().Name);
                    }
                }
            }
            // A handshake that failed for good leaves the handle in Error with the failure status.
            m_error = initError;
            if (initError != Error.None)
            {
                m_state = State.Error;
            }
        }

        private bool IsConnectingElapsed()
        {
            return IsElapsed(m_startProcessTime, s_connectTimeout);
        }

        public bool HadConnectionError()
        {
            return m_hadSocketExceptionOnConnect;
        }

        private bool IsBindingElapsed()
        {
            return IsElapsed(m_startProcessTime, s_bindingTimeout);
        }

        // ===================================================================================

        private static void CheckInitialize()
        {
            if (s_sockets == null)
            {
                Initialize();
            }
        }

        /// <summary>
        /// The arrays are built outside the lock and only installed when no other thread has done
        /// so first.
        /// </summary>
        private static void Initialize()
        {
            TlsSocketBase[] newSockets = new TlsSocketBase[MAX_HANDLE_COUNT];
            TlsSocketBase[] newListenerSockets = new TlsSocketBase[MAX_HANDLE_COUNT];

            lock (s_syncLock)
            {
                if (s_sockets == null)
                {
                    s_sockets = newSockets;
                }
                if (s_listenerSockets == null)
                {
                    s_listenerSockets = newListenerSockets;
                }
            }
        }

        /// <summary>
        ///   Checks if the value is true and that the _value is not true
        ///   If value is true and _value is false, _value is set to true
        /// </summary>
        /// <param name="value">The new input value</param>
        /// <param name="_value">The stored input value</param>
        /// <returns>If the value represents a rising edge</returns>
        public static bool IsRisingEdge(bool value, ref bool _value)
        {
            if (value && !_value)
            {
                _value = value;
                return true;
            }
            return false;
        }

        /// <summary>
        ///   Checks if the value is false and that the _value is not false
        ///   If value is false and _value is true, _value is set to false
        /// </summary>
        /// <param name="value">The new input value</param>
        /// <param name="_value">The stored input value</param>
        /// <returns>If the value represents a falling edge</returns>
        public static bool IsFallingEdge(bool value, ref bool _value)
        {
            if (!value && _value)
            {
                _value = value;
                return true;
            }

            return false;
        }

        /// <summary>
        ///   The timeout check for Connect
        /// </summary>
        /// <param name="t0">The start time</param>
        /// <param name="timeout">The timeout time</param>
        /// <returns>If the timeout has elapsed</returns>
        private static bool IsElapsed(int t0, int timeout)
        {
            bool elapsed = false;

            if (timeout > 0)
            {
                if (global::System.Environment.TickCount - t0 > timeout)
                {
                    elapsed = true;
                }
            }

            return elapsed;
        }

        public static void IncrementActiveSocketCount()
        {
            lock (s_syncLock)
            {
                TlsSysMem.sysVar.ActiveTlsSocketCount += 1;
            }
        }

        public static void DecrementActiveSocketCount()
        {
            lock (s_syncLock)
            {
                TlsSysMem.sysVar.ActiveTlsSocketCount -= 1;
            }
        }

        // ===================================================================================
        // ===================================================================================

        /// <summary>
        ///   A temporary buffer only used by the Send/Receive operations
        /// </summary>
        internal class SendBufferStream
        {
            // ---------------------------------------------------------------------------
            private byte[] m_buffer;                    // the temporary buffer which is used to send from
            private unsafe byte* m_pBufferBeg;          // the beginning of the source data that should be sent - together with m_pBufferEnd is static datum in the send operation and is set to point to either the NON-TLS or TLS in the Send Async
            private unsafe byte* m_pBuffer;             // the pointer to the buffer used to send from
            private unsafe byte* m_pBufferEnd;          // the ending of the buffer used to send from
            private unsafe byte* m_pSendBeg;            // the beginning of the source data that should be sent - (input: PD/PT in TS_SendDataStart Buffer/BufferSize)
            private unsafe byte* m_pSend;               // the pointer to the source data that should be sent
            private unsafe byte* m_pSendEnd;            // the ending of the source data that should be sent

            private bool m_isBusy;                      // true if the buffer is still sending more data

            // ---------------------------------------------------------------------------

            internal unsafe SendBufferStream()
            {
                m_buffer = GC.AllocateArray<byte>(s_sendBufferSize, true);

                // m_buffer is pinned, so the address taken inside this fixed block stays valid
                // after the block ends.
                fixed (byte* pBuffer = &m_buffer[0])
                {
                    m_pBufferBeg = pBuffer;
                }
                m_pBuffer = m_pBufferBeg;
                m_pBufferEnd = m_pBufferBeg + m_buffer.Length;
            }

            internal bool IsBusy()
            {
                return m_isBusy;
            }

            /// <summary>
            /// Prepares a new send of length bytes from pSend and sets the busy flag. Only the
            /// first min(length, buffer size) bytes are staged here; Send copies each chunk again
            /// from m_pSend, so this first copy is never what goes on the wire.
            /// </summary>
            internal unsafe void SetupSendBuffer(void* pSend, int length)
            {
                int usedBufferLen = m_buffer.Length;
                if (length < usedBufferLen)
                {
                    usedBufferLen = length;
                }

                // Example: a 5000 byte request with the 2000 byte buffer gives usedBufferLen 2000,
                // while m_pSendEnd still marks all 5000 bytes.
                m_pBufferEnd = m_pBufferBeg + usedBufferLen;

                m_pSendBeg = (byte*)pSend;
                m_pSend = m_pSendBeg;
                m_pSendEnd = m_pSend + length;

                // Copies exactly the length, either on 32 or 64 bit systems
                Helper.Copy(m_pBufferBeg, m_pSend, (uint)usedBufferLen);

                m_pBuffer = m_pBufferBeg;

                m_isBusy = true;
            }

            /// <summary>
            ///   Called repeatedly until complete buffer is sent
            ///   Uses m_buffer as a temporary buffer for sending the data.
            /// </summary>
            /// <returns>The amount of bytes sent</returns>
            internal unsafe int Send(TlsSocket socket, out bool hasPassiveClose)
            {
                hasPassiveClose = false;

                // A call after the last byte went out lands here and reports -1, so callers check
                // IsBusy before calling again.
                if (m_pSend >= m_pSendEnd)
                {
                    Log.Debug("Send: send buffer is empty");
                    return -1;
                }

                int sent = 0;
                // Example: 5000 bytes pending and a 2000 byte buffer give steps of 2000, 2000 and
                // 1000, less if the socket accepts only part of a chunk.
                int sendLength = (int)(m_pSendEnd - m_pSend);

                if (sendLength > m_buffer.Length)
                {
                    sendLength = m_buffer.Length;
                }

                // Copies exactly the length, either on 32 or 64 bit systems
                Helper.Copy(m_pBufferBeg, m_pSend, (uint)sendLength);

                try
                {
                    string endpointStr = "Unknown";
                    try { if (socket != null && socket.RemoteEndPoint != null) endpointStr = socket.RemoteEndPoint.ToString(); } catch { endpointStr = "SocketDisposed"; }
                    lock (s_netSocketSyncLock)
                    {
                        // -------------------------------
                        Log.Warning("  LOCK_ACQ SEND: Thread={0} acquired lock on {1}", Thread.CurrentThread.ManagedThreadId, endpointStr);
                        sent = socket.Send(m_buffer, 0, sendLength, SocketFlags.None);
                        Log.Warning("UNLOCK_ACQ SEND: Thread={0} acquired lock on {1}", Thread.CurrentThread.ManagedThreadId, endpointStr);
                        // -------------------------------
                    }

                    // A partial send only moves m_pSend by the accepted count; the rest is copied
                    // again on the next call.
                    if (sent > 0)
                    {
                        m_pSend += sent;

                        // The busy flag clears only on an exact match with the end pointer, which
                        // holds because sent never exceeds the chunk length.
                        if (m_pSend == m_pSendEnd)
                        {
                            m_isBusy = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    sent = -1;

                    if (e is SocketException)
                    {
                        int sockError = (int)((SocketException)e).SocketErrorCode;
                        // Would-block on a non-blocking socket means nothing was sent this step,
                        // so 0 is returned and the caller retries.
                        if (sockError == 10035)	// 10035 == WSAEWOULDBLOCK
                        {
                            sent = 0;
                        }
                        else if (sockError == 10054)	// 10054 == WSAECONNRESET
                        {
                            hasPassiveClose = true;
                            Log.Debug("Send - Passive Close - ConnectionReset");
                        }
                        else if (sockError == 10057)	// 10057 == WSAENOTCONN
                        {
                            hasPassiveClose = true;
                            Log.Debug("Send - Passive Close - NotConnected");
                        }
                        else
                        {
                            Log.Debug("Send - Error = Failed, .NET SocketException.ErrorCode={0}", sockError);
                        }
                    }
                    else if (e is System.InvalidOperationException)
                    {
                        // This is "-1" + hasPassiveClose;	// protocol error
                        // - note: when the server was asked to TERMINATE the session (on UNIX) this is where the .Net 2.0 socket got an Exception!
                        hasPassiveClose = true;
                        Log.Debug("Send - TLS Passive Close");
                    }
                    else
                    {
                        Log.Debug("Send - Error = Failed, Exception.Type={0}", e.GetType().Name);
                    }
                }

                return sent;
            }
        }

        internal class RecvBufferStream
        {
            // ---------------------------------------------------------------------------
            private byte[] m_buffer;                    // the temporary buffer which is used to receive into; bytes are then (when OK amount of bytes) copied to the m_pRecv 
            private unsafe byte* m_pBuffer;             // the pointer to the buffer used to receive with
            private unsafe byte* m_pBufferBeg;          // the beginning of the buffer used to receive with
            private unsafe byte* m_pBufferEnd;          // the ending of the buffer used to receive with
            private unsafe byte* m_pRecvBeg;            // the beginning of the destination data that should be received - (input: PD/PT in TS_RecvDataStart Buffer/BufferSize)
            private unsafe byte* m_pRecv;               // the pointer to the (destination) data that should be received
            private unsafe byte* m_pRecvEnd;            // the ending of the (destination) data that should be received

            // ---------------------------------------------------------------------------

            internal unsafe RecvBufferStream()
            {
                // m_pBufferBeg is taken from a fixed block and kept after it; m_buffer is pinned,
                // so it stays at the same address for the life of this stream.
                m_buffer = GC.AllocateArray<byte>(s_recvBufferSize, true);

                fixed (byte* pBuffer = &m_buffer[0])
                {
                    m_pBufferBeg = pBuffer;
                }
                m_pBufferEnd = m_pBufferBeg + m_buffer.Length;
            }

            /// <summary>
            /// Sets where received bytes go and how many are wanted. It does not clear any data
            /// already waiting on the socket.
            /// </summary>
            internal unsafe void SetupRecvBuffer(void* pRecv, int length)
            {
                m_pBuffer = m_pBufferBeg;
                m_pRecvBeg = (byte*)pRecv;
                m_pRecv = m_pRecvBeg;
                m_pRecvEnd = m_pRecv + length;
            }

            /// <summary>
            ///   Polls for data
            ///   Uses m_buffer as a temporary buffer for receiving the data.
            /// </summary>
            /// <returns>The amount of bytes received</returns>
            internal unsafe int Recv(TlsSocket socket, out bool hasPassiveClose)
            {
                hasPassiveClose = false;
                int received = 0;

                // Once length bytes have arrived, a further call returns -1 and not 0.
                if (m_pRecv >= m_pRecvEnd)
                {
                    Log.Debug("Recv: receive buffer is full");
                    return -1;
                }

                int receiveLength = (int)(m_pRecvEnd - m_pRecv);

                if (receiveLength > m_buffer.Length)
                {
                    receiveLength = m_buffer.Length;
                }

                try
                {
                    string endpointStr = "Unknown";
                    try { if (socket != null && socket.RemoteEndPoint != null) endpointStr = socket.RemoteEndPoint.ToString(); } catch { endpointStr = "SocketDisposed"; }

                    bool hasData = false;
                    lock (s_netSocketSyncLock)
                    {
                        // -------------------------------
                        Log.Warning("  LOCK_ACQ RECV: Thread={0} acquired lock on {1}", Thread.CurrentThread.ManagedThreadId, endpointStr);
                        // A zero timeout makes Poll return at once, so this check never blocks the
                        // caller while the shared lock is held.
                        hasData = socket.Poll(0, SelectMode.SelectRead);    // poll is microsecond and a non-block at least according to semantics; msec 0; s 0
                        if (hasData)
                        {
                            received = socket.Receive(m_buffer, 0, receiveLength, SocketFlags.None);
                        }
                        Log.Warning("UNLOCK_ACQ RECV: Thread={0} acquired lock on {1}", Thread.CurrentThread.ManagedThreadId, endpointStr);
                        // -------------------------------
                    }

                    if (hasData)
                    {
                        // Bytes are staged in m_buffer and then copied to the caller, moving
                        // m_pRecv on by the count received.
                        if (received > 0)
                        {

                            // Copies exactly the length, either on 32 or 64 bit systems
                            // ---------------------------
                            Helper.Copy(m_pRecv, m_pBufferBeg, (uint)received);
                            // ---------------------------

                            m_pRecv += received;
                        }
                        else if (received == 0)
                        {
                            received = -1;
                            hasPassiveClose = true;
                            Log.Debug("Recv - TCP Passive Close");
                        }
                    }
                }
                catch (Exception e)
                {
                    received = -1;
                    if (e is SocketException)
                    {
                        int sockError = (int)((SocketException)e).SocketErrorCode;
                        // Would-block means no data this step, so 0 is returned and the caller
                        // keeps polling.
                        if (sockError == 10035)	// 10035 == WSAEWOULDBLOCK
                        {
                            received = 0;
                        }
                        else if (sockError == 10054)	// 10054 == WSAECONNRESET
                        {
                            hasPassiveClose = true;
                            Log.Debug("Recv - Passive Close - ConnectionReset");
                        }
                        else if (sockError == 10057)	// 10057 == WSAENOTCONN
                        {
                            hasPassiveClose = true;
                            Log.Debug("Recv - Passive Close - NotConnected");
                        }
                        else
                        {
                            Log.Debug("Recv - Error = Failed, .NET SocketException.ErrorCode={0}", sockError);
                        }
                    }
                    else if (e is System.InvalidOperationException)
                    {
                        // This is "-1" + hasPassiveClose;	// protocol error
                        // - note: when the server was asked to TERMINATE the session (on UNIX) this is where the .Net 2.0 socket got an Exception!
                        hasPassiveClose = true;
                        Log.Debug("Recv - TLS Passive Close");
                    }
                    else
                    {
                        Log.Debug("Recv - Error = Failed, exception Type = {0}", e.GetType().Name);
                    }
                }

                return received;
            }
        }
    }
}
