using System;
using System.Net.Sockets;
using System.Linq;
using System.Net;
using System.Threading;

namespace Eclr.Net.Security
{
    /// <summary>
    /// This class provides a TCP and TCP/TLS socket.
    /// </summary>
    [Managed]
    public class TlsSocket: IDisposable
    {
        #region constructor
        /// <summary>
        /// Creates a new instance of type 'TlsSocket'.
        /// </summary>
        /// <param name="addressFamily">Address family.</param>
        /// <param name="socketType">Socket type.</param>
        /// <param name="protocolType">Protocol type.</param>
        public unsafe TlsSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            // Only IPv4 TCP stream sockets can be created. The private accept constructor copies
            // these three values, so every socket of this type is InterNetwork, Stream and Tcp.
            if (addressFamily != AddressFamily.InterNetwork ||
                socketType != SocketType.Stream ||
                protocolType != ProtocolType.Tcp)
            {
                // only TCP/IP v4 and TCP/TLS is currently supported
                throw new NotSupportedException();
            }

            this.addressFamily = addressFamily;
            this.socketType = socketType;
            this.protocolType = protocolType;

            // Create reports failure by leaving SocketHandle null. In that case ErrorCode must not
            // be Success.
            TlsSocketInternal.Create(ref this.socketInfo, (int)socketType, (int)protocolType);

            if (this.socketInfo.SocketHandle == null)
            {
                CheckIsNotErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Create()");
                throw new SocketException(this.socketInfo.ErrorCode);
            }
            else
            {
                // A handle was returned, so a non-Success error code here means the native layer
                // broke its own contract. That case throws InvalidOperationException rather than
                // SocketException.
                this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Create()");
            }
        }

        /// <summary>
        /// Wraps a handle returned by the native Accept. It inherits the listener's blocking flag
        /// and local end point and starts out connected. ErrorCode stays at its default and
        /// timeouts start at zero, because nothing is copied from the listener except the listed
        /// fields.
        /// </summary>
        private unsafe TlsSocket(TlsSocket acceptSocket, IPEndPoint remoteEP, void* socketHandle)
        {
            this.addressFamily = acceptSocket.addressFamily;
            this.socketType = acceptSocket.socketType;
            this.protocolType = acceptSocket.protocolType;

            this.socketInfo = new SocketInfoInternal();
            this.socketInfo.SocketHandle = socketHandle;
            this.isBlocking = acceptSocket.isBlocking;
            this.localEndPoint = acceptSocket.localEndPoint;
            this.remoteEndPoint = remoteEP;
            this.isConnected = true;
        }

        #endregion
        #region destructor
        /// <summary>
        /// Destroys an instance of type 'TlsSocket'.
        /// </summary>
        ~TlsSocket()
        {
            Dispose(false);
        }

        /// <summary>
        /// Destroys an instance of type 'TlsSocket'.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destroys an instance of type 'TlsSocket'.
        /// </summary>
        /// <param name="disposing">Is disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The native handle is closed at most once, so Close, Dispose and the finalizer may
            // all run. The end points and the connected flag are cleared on every call. The
            // disposing flag does not change what is released.
            if (!this.isDisposed)
            {
                TlsSocketInternal.Close(ref this.socketInfo);
                this.isDisposed = true;
            }

            this.localEndPoint = null;
            this.remoteEndPoint = null;
            this.isConnected = false;
        }

        #endregion
        #region properties
        /// <summary>
        /// Access Type: ReadOnly
        /// Address Family.
        /// </summary>
        public System.Net.Sockets.AddressFamily AddressFamily
        {
            get { return this.addressFamily; }
        }

        /// <summary>
        /// Access Type: Read/Write
        /// Blocking socket handling.
        /// </summary>
        public bool Blocking
        {
            get { return this.isBlocking; }
            set
            {
                this.CheckDisposed();
                // Only the managed flag changes and no native call is made. Blocking behaviour
                // comes from the sleep-and-retry loops in Accept, Connect, Receive, Send and the
                // TLS init methods.
                this.isBlocking = value;
            }
        }

        /// <summary>
        /// Access Type: ReadOnly
        /// Connected.
        /// </summary>
        public bool Connected
        {
            get
            {
                // A non-blocking Connect leaves the socket connecting. Reading this property does
                // a zero-wait poll, and that poll can finish the connect and set isConnected.
                if (this.IsConnecting && this.PollInternal(0, SelectModeInternal.SelectConnect))
                {
                    this.isConnected = true;
                }

                return this.isConnected;
            }
        }

        /// <summary>
        /// Access Type: ReadOnly
        /// IsConnecting.
        /// </summary>
        private bool IsConnecting
        {
            get
            {
                // Connecting means a remote end point was recorded but the connect has not been
                // confirmed. Disconnect clears the end point to leave this state.
                return !this.isConnected && this.remoteEndPoint != null;
            }
        }

        /// <summary>
        /// Access Type: Read/Write
        /// TCP delay.
        /// </summary>
        public bool NoDelay
        {
            get
            {
                // GetSocketOption returns a boxed int. The option is read and written through the
                // Tcp-level NoDelay name, and that name is accepted only at Tcp level.
                int value = (int)this.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay);

                if (value != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set { this.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, value); }
        }

        /// <summary>
        /// Access Type: ReadOnly
        /// ProtocolType.
        /// </summary>
        public System.Net.Sockets.ProtocolType ProtocolType
        {
            get { return this.protocolType; }
        }

        /// <summary>
        /// Access Type: ReadOnly
        /// SocketType.
        /// </summary>
        public System.Net.Sockets.SocketType SocketType
        {
            get { return this.socketType; }
        }

        /// <summary>
        /// Access Type: ReadOnly
        /// LocalEndPoint.
        /// </summary>
        public EndPoint LocalEndPoint
        {
            get
            {
                this.CheckDisposed();
                return this.localEndPoint;
            }
        }

        /// <summary>
        /// Access Type: ReadOnly
        /// RemoteEndPoint.
        /// </summary>
        public EndPoint RemoteEndPoint
        {
            get
            {
                this.CheckDisposed();
                return this.remoteEndPoint;
            }
        }

        /// <summary>
        /// Access Type: Read/Write
        /// Sendtimeout.
        /// </summary>
        public int SendTimeout
        {
            get { return this.sendTimeout; }
            set { this.sendTimeout = value; }
        }

        /// <summary>
        /// Access Type: Read/Write
        /// Receivetimeout.
        /// </summary>
        public int ReceiveTimeout
        {
            get { return this.receiveTimeout; }
            set { this.receiveTimeout = value; }
        }

        /// <summary>
        /// Access Type: ReadOnly
        /// IsBound.
        /// </summary>
        public bool IsBound
        {
            // Bound is tracked only through localEndPoint. Bind sets it, and so does the implicit
            // bind in Connect. Accepted sockets copy it from the listener.
            get { return this.localEndPoint != null; }
        }

        #endregion
        #region methods
        /// <summary>
        /// Closes the socket.
        /// </summary>
        public void Close()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Binds a socket to an address.
        /// </summary>
        /// <param name="endPoint">Specifies the address to bind to.</param>
        public void Bind(EndPoint endPoint)
        {
            this.CheckDisposed();

            if (endPoint == null)
            {
                throw new ArgumentNullException();
            }

            IPEndPoint ipEndPoint = endPoint as IPEndPoint;

            if (ipEndPoint == null)
            {
                throw new ArgumentException();
            }

            EndPointInternal endPointInternal = new EndPointInternal();
            byte[] ipAddress = ipEndPoint.Address.GetAddressBytes();
            endPointInternal.IPAddress = (uint)ipAddress[3] << 24 | (uint)ipAddress[2] << 16 | (uint)ipAddress[1] << 8 | (uint)ipAddress[0];
            endPointInternal.Port = ipEndPoint.Port;

            // The native call returns true on success. On false the error code must be non-Success
            // and is thrown unchanged.
            bool succeeded = TlsSocketInternal.Bind(ref this.socketInfo, ref endPointInternal);

            if (!succeeded)
            {
                CheckIsNotErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Bind()");
                throw new SocketException(this.socketInfo.ErrorCode);
            }
            else
            {
                this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Bind()");
            }

            // Records the requested address with the port written back into endPointInternal, the
            // bound one (the system's choice for 0).
            this.localEndPoint = new IPEndPoint(ipEndPoint.Address, endPointInternal.Port);
        }

        /// <summary>
        /// Accepts incoming connection attempt and creates a new socket for handling remote hosy communication.
        /// </summary>
        /// <returns>A socket for handling remote host communication.</returns>
        public unsafe TlsSocket Accept()
        {
            this.CheckDisposed();

            if (this.protocolType != ProtocolType.Tcp)
            {
                throw new SocketException((int)SocketError.ProtocolNotSupported);
            }

            // A listening socket must be bound, listening and not connected. The order of these
            // checks decides which exception a caller sees when several conditions fail.
            if (this.isConnected)
            {
                throw new SocketException((int)SocketError.IsConnected);
            }

            if (!this.IsBound)
            {
                throw new InvalidOperationException();
            }

            if (!this.isListening)
            {
                throw new InvalidOperationException();
            }

            EndPointInternal endPointInternal = new EndPointInternal();
            void* socketHandle;

            // A null handle with a transient error code is retried every acceptSleepTime ms
            // without limit in blocking mode. Non-blocking mode throws WouldBlock at once, and
            // critical codes throw immediately.
            while (true)
            {
                socketHandle = TlsSocketInternal.Accept(ref this.socketInfo, ref endPointInternal);

                if (socketHandle != null)
                {
                    break;
                }
                else
                {
                    CheckIsNotErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Accept()");

                    if (this.IsCriticalError(this.socketInfo.ErrorCode))
                    {
                        throw new SocketException(this.socketInfo.ErrorCode);
                    }
                    else if (!this.isBlocking)
                    {
                        throw new SocketException((int)SocketError.WouldBlock);
                    }
                    else
                    {
                        // accept() would block
                        Thread.Sleep(TlsSocket.acceptSleepTime);
                    }
                }
            }

            this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Accept()");

            // Unpacks the address using the same lowest-byte-first layout that Bind and Connect
            // write.
            IPAddress address = new IPAddress(endPointInternal.IPAddress);
            IPEndPoint remoteEP = new IPEndPoint(address, endPointInternal.Port);
            return new TlsSocket(this, remoteEP, socketHandle);
        }

        /// <summary>
        /// Only Success, WouldBlock, InProgress, NoBufferSpaceAvailable and IOPending count as
        /// transient. The retry loops keep polling on these codes, and every other code ends the
        /// operation with a SocketException.
        /// </summary>
        private bool IsCriticalError(int errorCode)
        {
            switch (errorCode)
            {
                case (int)SocketError.Success: break; // transmission was successful
                case (int)SocketError.WouldBlock: break; // would have failed because socket is blocking
                case (int)SocketError.InProgress: break; // a blocking operation is in progress
                case (int)SocketError.NoBufferSpaceAvailable: break; // no buffer space available
                case (int)SocketError.IOPending: break; // operation is still running

                default:
                    return true; // critical error occurred
            }

            return false; // NO critical error occurred
        }

        /// <summary>
        /// Connect to remote host.
        /// </summary>
        /// <param name="host">Host name or host ip address.</param>
        /// <param name="port">Remote port.</param>
        public void Connect(string host, int port)
        {
            IPAddress ipAddress;

            // Host names are not resolved. Only text that IPAddress.TryParse accepts gets through,
            // and anything else raises ArgumentException.
            if (!IPAddress.TryParse(host, out ipAddress))
            {
                throw new ArgumentException();
            }
            else
            {
                this.Connect(new IPEndPoint(ipAddress, port));
            }
        }

        /// <summary>
        /// Connect to remote host.
        /// </summary>
        /// <param name="address">Ip address.</param>
        /// <param name="port">Remote port.</param>
        public void Connect(IPAddress address, int port)
        {
            this.Connect(new IPEndPoint(address, port));
        }

        /// <summary>
        /// Connect to remote host.
        /// </summary>
        /// <param name="endPoint">Remote endpoint.</param>
        public void Connect(EndPoint endPoint)
        {
            // Unlike Bind, Listen and Accept, the protocol check runs before the disposed check.
            if (this.protocolType != ProtocolType.Tcp)
            {
                throw new SocketException((int)SocketError.ProtocolNotSupported);
            }

            this.CheckDisposed();

            if (endPoint == null)
            {
                throw new ArgumentNullException();
            }

            if (this.isConnected)
            {
                throw new SocketException((int)SocketError.IsConnected);
            }

            if (this.isListening)
            {
                throw new InvalidOperationException();
            }

            IPEndPoint ipEndPoint = endPoint as IPEndPoint;

            if (ipEndPoint == null)
            {
                throw new ArgumentException();
            }

            EndPointInternal endPointInternal = new EndPointInternal();
            byte[] ipAddress = ipEndPoint.Address.GetAddressBytes();
            endPointInternal.IPAddress = (uint)ipAddress[3] << 24 | (uint)ipAddress[2] << 16 | (uint)ipAddress[1] << 8 | (uint)ipAddress[0];
            endPointInternal.Port = ipEndPoint.Port;

            if (endPointInternal.IPAddress == 0)
            {
                throw new SocketException((int)SocketError.AddressNotAvailable);
            }

            // An unbound socket is first bound to any address with port 0, so IsBound is true
            // after the first Connect attempt even if it fails.
            if (this.localEndPoint == null)
            {
                this.Bind(new IPEndPoint(IPAddress.Any, 0));
            }

            // Connect time is measured with System.Environment.TickCount. The unchecked int subtraction
            // stays correct when the tick counter wraps.
            int connectStarted = System.Environment.TickCount;

            // Recorded before the native connect so that IsConnecting is true while a non-blocking
            // connect is pending. A repeated call keeps the first end point, not the new one.
            if (this.remoteEndPoint == null)
            {
                this.remoteEndPoint = new IPEndPoint(ipEndPoint.Address, endPointInternal.Port);
            }

            if (this.socketType != SocketType.Dgram)
            {
                bool succeeded = TlsSocketInternal.Connect(ref this.socketInfo, ref endPointInternal);

                if (!succeeded)
                {
                    CheckIsNotErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Connect()");

                    // A repeated non-blocking Connect may get IsConnected back once the earlier
                    // attempt has completed. That code is turned into success so the method ends
                    // connected.
                    if (!this.isBlocking && this.socketInfo.ErrorCode == (int)SocketError.IsConnected)
                    {
                        // in non-blocking mode a subsequent call of Connect() occurs when before Connect() in non-blocking mode was called and now the operation succedded
                        this.socketInfo.ErrorCode = (int)SocketError.Success;
                    }
                    else if (this.IsCriticalError(this.socketInfo.ErrorCode))
                    {
                        // Clears the recorded remote end point so a later Connect attempt starts
                        // fresh.
                        this.Disconnect();
                        throw new SocketException(this.socketInfo.ErrorCode);
                    }
                    else
                    {
                        // non-blocking mode: connect() would block
                        if (!this.isBlocking)
                        {
                            // In non-blocking mode the caller finishes the connect through
                            // Poll(SelectWrite) or Connected. The remote end point stays set for
                            // that purpose.
                            throw new SocketException((int)SocketError.WouldBlock);
                        }

                        // The native poll always runs with a zero wait. Waiting comes from
                        // sleeping connectSleepTime ms between polls, for up to connectTimeout ms.
                        // With a 10000 ms limit and a 1 ms sleep, that is roughly 10000 polls at
                        // most.
                        while (!TlsSocketInternal.Poll(ref this.socketInfo, (int)SelectModeInternal.SelectConnect, 0))
                        {
                            if (this.IsCriticalError(this.socketInfo.ErrorCode))
                            {
                                this.Disconnect();
                                throw new SocketException(this.socketInfo.ErrorCode);
                            }

                            int connectTime = System.Environment.TickCount - connectStarted;

                            if (connectTime > this.connectTimeout)
                            {
                                this.Disconnect();
                                throw new SocketException((int)SocketError.TimedOut);
                            }

                            Thread.Sleep(TlsSocket.connectSleepTime);
                        }
                    }
                }
                else
                {
                    this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Connect()");
                }
            }

            this.isConnected = true;
        }

        /// <summary>
        /// Listens for incoming connectiions.
        /// </summary>
        /// <param name="backlog">Maximum length of the pending connections queue.</param>
        public void Listen(int backlog)
        {
            this.CheckDisposed();

            if (this.protocolType != ProtocolType.Tcp)
            {
                throw new SocketException((int)SocketError.ProtocolNotSupported);
            }

            if (this.isConnected)
            {
                throw new SocketException((int)SocketError.IsConnected);
            }

            // The socket must be bound before Listen. Unlike Connect, there is no implicit bind
            // here.
            if (this.localEndPoint == null)
            {
                throw new SocketException((int)SocketError.InvalidArgument);
            }

            // True means success, following the same return convention as Bind.
            bool succeeded = TlsSocketInternal.Listen(ref this.socketInfo, backlog);

            if (!succeeded)
            {
                CheckIsNotErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Listen()");
                throw new SocketException(this.socketInfo.ErrorCode);
            }
            else
            {
                this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Listen()");
            }

            this.isListening = true;
        }

        /// <summary>
        /// Polls the Socket for status information.<br />This can be used to determine the status of the socket.
        /// </summary>
        /// <param name="microSeconds">Time to wait for response or -1 to block indefinitely until response.</param>
        /// <param name="mode">Mode.</param>
        /// <returns>True when conditions are satisfied for specified mode.</returns>
        public bool Poll(int microSeconds, SelectMode mode)
        {
            this.CheckDisposed();

            // Error polling is not offered. Read and Write map straight onto SelectModeInternal
            // because values 0 and 1 match.
            if (mode == SelectMode.SelectError)
            {
                throw new NotSupportedException();
            }

            // While connecting, only SelectWrite can report true, meaning the connect completed.
            // While listening, only SelectRead can, meaning a connection is ready to accept. Other
            // modes return false without polling.
            if (this.IsConnecting)
            {
                return mode == SelectMode.SelectWrite && this.PollInternal(microSeconds, SelectModeInternal.SelectConnect);
            }
            else if (this.isListening)
            {
                return mode == SelectMode.SelectRead && this.PollInternal(microSeconds, SelectModeInternal.SelectAccept);
            }
            else
            {
                return this.PollInternal(microSeconds, (SelectModeInternal)mode);
            }
        }

        /// <summary>
        /// Returns true when the native poll reports the condition. A true result for SelectConnect
        /// also marks the socket connected, which is how a pending non-blocking connect completes.
        /// </summary>
        internal bool PollInternal(int microSeconds, SelectModeInternal mode)
        {
            bool conditionMet = false;

            // Zero means a single poll with no wait and no sleep.
            if (microSeconds == 0)
            {
                conditionMet = TlsSocketInternal.Poll(ref this.socketInfo, (int)mode, 0);

                if (conditionMet == false)
                {
                    if (this.IsCriticalError(this.socketInfo.ErrorCode))
                    {
                        throw new SocketException(this.socketInfo.ErrorCode);
                    }
                }
                else
                {
                    this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Poll()");
                }
            }
            else
            {
                int pollStarted = System.Environment.TickCount;
                // Converts microseconds to milliseconds to compare with TickCount. For example,
                // 2500000 becomes 2500 ms. Negative values, and values from 1 to 999 that divide
                // to 0, leave no limit, so the loop runs until the condition or a critical error.
                int timeoutMilliseconds = microSeconds / 1000;

                while (true)
                {
                    // Each attempt is a zero-wait native poll followed by a pollSleepTime ms
                    // sleep. The effective resolution is therefore about a millisecond.
                    if (TlsSocketInternal.Poll(ref this.socketInfo, (int)mode, 0))
                    {
                        this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Poll()");
                        conditionMet = true;
                        break;
                    }
                    else
                    {
                        if (this.IsCriticalError(this.socketInfo.ErrorCode))
                        {
                            throw new SocketException(this.socketInfo.ErrorCode);
                        }
                        else if (timeoutMilliseconds > 0)
                        {
                            // time-out wait for response
                            int pollTime = System.Environment.TickCount - pollStarted;

                            if (pollTime >= timeoutMilliseconds)
                            {
                                // time-out
                                break;
                            }
                        }
                    }

                    Thread.Sleep(TlsSocket.pollSleepTime);
                }
            }

            if (conditionMet && mode == SelectModeInternal.SelectConnect)
            {
                this.isConnected = true;
            }

            return conditionMet;
        }

        /// <summary>
        /// Receives data from a bound socket.
        /// </summary>
        /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
        /// <returns>Number of bytes of data that were received by the socket.</returns>
        public int Receive(byte[] buffer)
        {
            return this.Receive(buffer, 0, buffer.Length, SocketFlags.None);
        }

        /// <summary>
        /// Receives data from a bound socket.
        /// </summary>
        /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
        /// <param name="size">The number of bytes to receive.</param>
        /// <param name="sFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>Number of bytes of data that were received by the socket.</returns>
        public int Receive(byte[] buffer, int size, SocketFlags sFlags)
        {
            return this.Receive(buffer, 0, size, sFlags);
        }

        /// <summary>
        /// Receives data from a bound socket.
        /// </summary>
        /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
        /// <param name="sFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>Number of bytes of data that were received by the socket.</returns>
        public int Receive(byte[] buffer, SocketFlags sFlags)
        {
            return this.Receive(buffer, 0, buffer.Length, sFlags);
        }

        /// <summary>
        /// Receives data from a bound socket.
        /// </summary>
        /// <param name="buffer">An array of type Byte that is the storage location for the received data.</param>
        /// <param name="offset">The zero-based position in the buffer parameter at which to begin storing the data.</param>
        /// <param name="size">The number of bytes to receive.</param>
        /// <param name="socketFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>Number of bytes of data that were received by the socket.</returns>
        public unsafe int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            if (this.protocolType != ProtocolType.Tcp)
            {
                throw new SocketException((int)SocketError.ProtocolNotSupported);
            }

            this.CheckDisposed();

            if (!this.isConnected)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }

            if (buffer == null)
            {
                throw new ArgumentNullException();
            }

            // Offset may equal the buffer length and size may be zero. Offset plus size must stay
            // within the buffer.
            if (offset < 0 || offset > buffer.LongLength)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (size < 0 || offset + size > buffer.LongLength)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (socketFlags != SocketFlags.None)
            {
                throw new NotSupportedException();
            }

            // receiveTimeout is in milliseconds and zero or negative means no limit. The timer
            // covers the whole call, not each retry.
            int receiveStarted = System.Environment.TickCount;
            int localSize = 0;

            fixed (byte* localBuffer = buffer.AsSpan(offset))
            {
                while (true)
                {
                    // A negative result means no data yet. Zero or more is the byte count returned
                    // to the caller, and it may be less than size.
                    localSize = TlsSocketInternal.Receive(ref this.socketInfo, localBuffer, size);

                    if (localSize >= 0)
                    {
                        break;
                    }
                    else
                    {
                        // operation would block
                        if (this.IsCriticalError(this.socketInfo.ErrorCode))
                        {
                            throw new SocketException(this.socketInfo.ErrorCode);
                        }
                        else if (!this.isBlocking)
                        {
                            throw new SocketException((int)SocketError.WouldBlock);
                        }
                        else if (this.receiveTimeout > 0)
                        {
                            // time-out while receiving
                            int receiveTime = System.Environment.TickCount - receiveStarted;

                            // The timeout is only checked after a failed attempt, so data that
                            // arrives in time is always returned.
                            if (receiveTime >= this.receiveTimeout)
                            {
                                throw new SocketException((int)SocketError.TimedOut);
                            }
                        }
                    }

                    // The buffer stays pinned across the sleep because the retry loop sits inside
                    // the fixed block.
                    Thread.Sleep(TlsSocket.receiveSleepTime);
                }

                this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Receive(..)");
            }

            return localSize;
        }

        /// <summary>
        /// Sends data to a connected socket.
        /// </summary>
        /// <param name="buf">An array of type Byte that contains the data to be sent.</param>
        /// <returns>Number of bytes sent to the socket.</returns>
        public int Send(byte[] buf)
        {
            return this.Send(buf, 0, buf.Length, SocketFlags.None);
        }

        /// <summary>
        /// Sends data to a connected socket.
        /// </summary>
        /// <param name="buf">An array of type Byte that contains the data to be sent.</param>
        /// <param name="size">The number of bytes to send.</param>
        /// <param name="sFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>Number of bytes sent to the socket.</returns>
        public int Send(byte[] buf, int size, SocketFlags sFlags)
        {
            return this.Send(buf, 0, size, sFlags);
        }

        /// <summary>
        /// Sends data to a connected socket.
        /// </summary>
        /// <param name="buf">An array of type Byte that contains the data to be sent.</param>
        /// <param name="sFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>Number of bytes sent to the socket.</returns>
        public int Send(byte[] buf, SocketFlags sFlags)
        {
            return this.Send(buf, 0, buf.Length, sFlags);
        }

        /// <summary>
        /// Sends data to a connected socket.
        /// </summary>
        /// <param name="buffer">An array of type Byte that contains the data to be sent.</param>
        /// <param name="offset">The zero-based position in the buffer parameter at which to begin sending data.</param>
        /// <param name="size">The number of bytes to send.</param>
        /// <param name="socketFlags">A bitwise combination of the SocketFlags values.</param>
        /// <returns>Number of bytes sent to the socket.</returns>
        public unsafe int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            if (this.protocolType != ProtocolType.Tcp)
            {
                throw new SocketException((int)SocketError.ProtocolNotSupported);
            }

            this.CheckDisposed();

            if (!this.isConnected)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }

            if (buffer == null)
            {
                throw new ArgumentNullException();
            }

            if (offset < 0 || offset > buffer.LongLength)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (size < 0 || offset + size > buffer.LongLength)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (socketFlags != SocketFlags.None)
            {
                throw new NotSupportedException();
            }

            // sendedBytes counts progress across retries. Each native call gets the remaining
            // tail, starting at offset plus sendedBytes.
            int sendedBytes = 0;
            int sendStarted = System.Environment.TickCount;

            while (true)
            {
                int sendSize = 0;

                // The buffer is pinned only for the single native call, so it is not pinned during
                // the sleep between attempts.
                fixed (byte* localBuffer = buffer.AsSpan(offset))
                {
                    sendSize = TlsSocketInternal.Send(ref this.socketInfo, localBuffer + sendedBytes, size - sendedBytes);
                }

                if (sendSize < 0)
                {
                    CheckIsNotErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Send()");

                    if (this.IsCriticalError(this.socketInfo.ErrorCode))
                    {
                        throw new SocketException(this.socketInfo.ErrorCode);
                    }
                    else if (!this.isBlocking)
                    {
                        throw new SocketException((int)SocketError.WouldBlock);
                    }
                }
                else
                {
                    this.CheckIsErrorCodeSuccess(this.socketInfo.ErrorCode, "TlsSocketInternal.Send()");
                    sendedBytes += sendSize;

                    // Non-blocking mode returns after the first call that sends anything, possibly
                    // a partial count. Blocking mode keeps going until all size bytes are sent.
                    if (!this.isBlocking || sendedBytes == size)
                    {
                        break;
                    }
                }

                // sendTimeout is in milliseconds and zero or negative means no limit. It covers
                // the whole call, and a timeout throws without reporting the bytes already sent.
                if (this.sendTimeout > 0)
                {
                    // time-out while sending
                    int sendTime = System.Environment.TickCount - sendStarted;

                    if (sendTime >= this.sendTimeout)
                    {
                        throw new SocketException((int)SocketError.TimedOut);
                    }
                }

                Thread.Sleep(TlsSocket.sendSleepTime);
            }

            return sendedBytes;
        }

        /// <summary>
        /// Sets the specified option to the specified value.
        /// </summary>
        /// <param name="optionLevel">One of the SocketOptionLevel values.</param>
        /// <param name="optionName">One of the SocketOptionName values.</param>
        /// <param name="optionValue">A value of the option.</param>
        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue)
        {
            this.CheckSocketOptionArguments(optionLevel, optionName);

            this.CheckDisposed();
            int setValue = optionValue ? 1 : 0;
            // The native call receives only the option name, never the level, so the name alone
            // selects the option. Booleans are passed as 1 or 0.
            TlsSocketInternal.SetSocketOption(ref this.socketInfo, (int)optionName, setValue);

            if (this.socketInfo.ErrorCode != (int)SocketError.Success)
            {
                throw new SocketException(this.socketInfo.ErrorCode);
            }
        }

        /// <summary>
        /// Sets the specified option to the specified value.
        /// </summary>
        /// <param name="optionLevel">One of the SocketOptionLevel values.</param>
        /// <param name="optionName">One of the SocketOptionName values.</param>
        /// <param name="optionValue">A value of the option.</param>
        public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
        {
            this.CheckSocketOptionArguments(optionLevel, optionName);

            this.CheckDisposed();
            TlsSocketInternal.SetSocketOption(ref this.socketInfo, (int)optionName, optionValue);

            if (this.socketInfo.ErrorCode != (int)SocketError.Success)
            {
                throw new SocketException(this.socketInfo.ErrorCode);
            }
        }

        /// <summary>
        /// Sets the specified option to the specified value.
        /// </summary>
        /// <param name="optionLevel">One of the SocketOptionLevel values.</param>
        /// <param name="optionName">One of the SocketOptionNameExtended members.</param>
        /// <param name="optionValue">A value of the option.</param>
        public void SetSocketOptionExtended(SocketOptionLevel optionLevel, SocketOptionNameExtended optionName, bool optionValue)
        {
            this.CheckSocketOptionExtendedArguments(optionLevel, optionName);

            this.CheckDisposed();
            int setValue = optionValue ? 1 : 0;
            TlsSocketInternal.SetSocketOption(ref this.socketInfo, (int)optionName, setValue);

            if (this.socketInfo.ErrorCode != (int)SocketError.Success)
            {
                throw new SocketException(this.socketInfo.ErrorCode);
            }
        }

        /// <summary>
        /// Sets the specified option to the specified value.
        /// </summary>
        /// <param name="optionLevel">One of the SocketOptionLevel values.</param>
        /// <param name="optionName">One of the SocketOptionNameExtended members.</param>
        /// <param name="optionValue">A value of the option.</param>
        public void SetSocketOptionExtended(SocketOptionLevel optionLevel, SocketOptionNameExtended optionName, int optionValue)
        {
            this.CheckSocketOptionExtendedArguments(optionLevel, optionName);

            this.CheckDisposed();
            TlsSocketInternal.SetSocketOption(ref this.socketInfo, (int)optionName, optionValue);

            if (this.socketInfo.ErrorCode != (int)SocketError.Success)
            {
                throw new SocketException(this.socketInfo.ErrorCode);
            }
        }

        /// <summary>
        /// Gets a System.Net.Sockets.Socket option.
        /// </summary>
        /// <param name="optionLevel">One of the System.Net.Sockets.SocketOptionLevel values.</param>
        /// <param name="optionName">One of the System.Net.Sockets.SocketOptionName values.</param>
        /// <returns>Value of the specified socket option.</returns>
        public object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
        {
            this.CheckSocketOptionArguments(optionLevel, optionName);

            this.CheckDisposed();
            int optionValue = TlsSocketInternal.GetSocketOption(ref this.socketInfo, (int)optionName);

            if (this.socketInfo.ErrorCode != (int)SocketError.Success)
            {
                throw new SocketException(this.socketInfo.ErrorCode);
            }

            // The value comes back as a boxed int whatever the option, and callers cast it to int.
            return optionValue;
        }

        /// <summary>
        /// Gets a System.Net.Sockets.Socket option.
        /// </summary>
        /// <param name="optionLevel">One of the System.Net.Sockets.SocketOptionLevel values.</param>
        /// <param name="optionName">One of the SocketOptionNameExtended members.</param>
        /// <returns>Value of the specified socket option.</returns>
        public object GetSocketOptionExtended(SocketOptionLevel optionLevel, SocketOptionNameExtended optionName)
        {
            this.CheckSocketOptionExtendedArguments(optionLevel, optionName);

            this.CheckDisposed();
            int optionValue = TlsSocketInternal.GetSocketOption(ref this.socketInfo, (int)optionName);

            if (this.socketInfo.ErrorCode != (int)SocketError.Success)
            {
                throw new SocketException(this.socketInfo.ErrorCode);
            }

            return optionValue;
        }

        /// <summary>
        /// Initializes the socket as TLS client.
        /// </summary>
        /// <param name="trustStoreName">Name of the trust store.</param>
        /// <param name="identityStoreName">Name of the identity store.</param>
        /// <param name="hostName">Name of the remote host.</param>
        public void InitClient(string trustStoreName, string identityStoreName, string hostName)
        {
            // Repeated every initTlsSleepTime ms while the error code is transient, with no time
            // limit in blocking mode. Note the parameter order is trust store, identity store,
            // host, which differs from InitServer.
            while (true)
            {
                TlsSocketInternal.InitClient(ref this.socketInfo, trustStoreName, identityStoreName, hostName);

                if (this.socketInfo.ErrorCode == (int)SocketError.Success)
                {
                    break;
                }
                else if (this.IsCriticalError(this.socketInfo.ErrorCode))
                {
                    throw new SocketException(this.socketInfo.ErrorCode);
                }
                else if (!this.isBlocking)
                {
                    throw new SocketException((int)SocketError.WouldBlock);
                }

                Thread.Sleep(TlsSocket.initTlsSleepTime);
            }
        }

        /// <summary>
        /// Initializes the socket as TLS server.
        /// </summary>
        /// <param name="identityStoreName">Name of the identity store.</param>
        /// <param name="trustStoreName">Name of the trust store.</param>
        public void InitServer(string identityStoreName, string trustStoreName)
        {
            while (true)
            {
                TlsSocketInternal.InitServer(ref this.socketInfo, identityStoreName, trustStoreName);

                if (this.socketInfo.ErrorCode == (int)SocketError.Success)
                {
                    break;
                }
                else if (this.IsCriticalError(this.socketInfo.ErrorCode))
                {
                    throw new SocketException(this.socketInfo.ErrorCode);
                }
                else if (!this.isBlocking)
                {
                    throw new SocketException((int)SocketError.WouldBlock);
                }

                Thread.Sleep(TlsSocket.initTlsSleepTime);
            }
        }

        /// <summary>
        /// Sets the list of TLS ciphers.
        /// </summary>
        /// <param name="cipherList">Cipher list.</param>
        public void SetCipherList(string cipherList)
        {
            TlsSocketInternal.SetCipherList(ref this.socketInfo, cipherList);

            if (this.socketInfo.ErrorCode != (int)SocketError.Success)
            {
                throw new SocketException(this.socketInfo.ErrorCode);
            }
        }

        #endregion
        #region fields
        // sleep times [milliseconds]
        private const int pollSleepTime = 1;
        /// <summary>
        /// All sleep times are in milliseconds and set the polling interval of each retry loop.
        /// </summary>
        private const int receiveSleepTime = 1;
        private const int sendSleepTime = 1;
        private const int acceptSleepTime = 1;
        private const int connectSleepTime = 1;
        private const int initTlsSleepTime = 1;

        private ProtocolType protocolType;
        private AddressFamily addressFamily = AddressFamily.Unknown;
        private SocketType socketType = SocketType.Unknown;
        private IPEndPoint remoteEndPoint;
        private IPEndPoint localEndPoint;
        private bool isListening;

        private bool isDisposed;
        // setable properties
        private bool isBlocking = true;
        private bool isConnected;
        private int sendTimeout;
        private int receiveTimeout;
        /// <summary>
        /// The connect timeout is in milliseconds. It has no setter, so blocking Connect always
        /// gives up after about 10 s.
        /// </summary>
        private int connectTimeout = 10000;

        // internal variables
        private SocketInfoInternal socketInfo;

        #endregion
        #region private methods
        private void CheckDisposed()
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(this.ToString());
            }
        }

        /// <summary>
        /// Resets only the managed connect state. The native handle stays open for another Connect
        /// attempt or for Close.
        /// </summary>
        private void Disconnect()
        {
            this.remoteEndPoint = null;
            this.isConnected = false;
        }

        /// <summary>
        /// Applied after a native call reported success. A non-Success code then means the native
        /// result and the error code disagree.
        /// </summary>
        private void CheckIsErrorCodeSuccess(int errorCode, string internalOperation)
        {
            if (errorCode != (int)SocketError.Success)
            {
                throw new InvalidOperationException(internalOperation + " operation was successful but errorCode is not 'Success' but " + (SocketError)errorCode);
            }
        }

        private void CheckIsErrorCodeWouldBlock(int errorCode, string internalOperation)
        {
            if (errorCode != (int)SocketError.WouldBlock)
            {
                throw new InvalidOperationException(internalOperation + " operation was NOT successful but errorCode is not 'WouldBlock' but " + (SocketError)errorCode);
            }
        }

        /// <summary>
        /// Applied after a native call reported failure. Success would leave nothing meaningful to
        /// throw.
        /// </summary>
        private static void CheckIsNotErrorCodeSuccess(int errorCode, string internalOperation)
        {
            if (errorCode == (int)SocketError.Success)
            {
                throw new InvalidOperationException(internalOperation + " operation was NOT successful but has invalid errorCode 'Success'");
            }
        }

        /// <summary>
        /// Accepts only ReuseAddress and KeepAlive at Socket level and NoDelay at Tcp level. Every
        /// other level or name throws before any native call.
        /// </summary>
        private void CheckSocketOptionArguments(SocketOptionLevel optionLevel, SocketOptionName optionName)
        {
            switch (optionLevel)
            {
                case SocketOptionLevel.Tcp:
                case SocketOptionLevel.Socket:
                    switch (optionName)
                    {
                        case SocketOptionName.Broadcast:
                            throw new SocketException((int)SocketError.InvalidArgument);

                        case SocketOptionName.ReuseAddress:
                        case SocketOptionName.KeepAlive:
                            if (optionLevel != SocketOptionLevel.Socket)
                            {
                                throw new SocketException((int)SocketError.InvalidArgument);
                            }

                            break;
                        case SocketOptionName.NoDelay:
                            if (optionLevel != SocketOptionLevel.Tcp)
                            {
                                throw new SocketException((int)SocketError.InvalidArgument);
                            }

                            break;
                        default:
                            throw new NotSupportedException(optionLevel.ToString());
                    }
                    break;
                default:
                    throw new NotSupportedException(optionLevel.ToString());
            }
        }

        /// <summary>
        /// All four extended options are valid only at Tcp level. Socket level with these names
        /// throws InvalidArgument.
        /// </summary>
        private void CheckSocketOptionExtendedArguments(SocketOptionLevel optionLevel, SocketOptionNameExtended optionName)
        {
            switch (optionLevel)
            {
                case SocketOptionLevel.Tcp:
                case SocketOptionLevel.Socket:
                    switch (optionName)
                    {
                        case SocketOptionNameExtended.UserTimeout:
                            if (optionLevel != SocketOptionLevel.Tcp)
                            {
                                throw new SocketException((int)SocketError.InvalidArgument);
                            }

                            break;
                        case SocketOptionNameExtended.KeepAliveIdleTime:
                            if (optionLevel != SocketOptionLevel.Tcp)
                            {
                                throw new SocketException((int)SocketError.InvalidArgument);
                            }

                            break;
                        case SocketOptionNameExtended.KeepAliveProbeInterval:
                            if (optionLevel != SocketOptionLevel.Tcp)
                            {
                                throw new SocketException((int)SocketError.InvalidArgument);
                            }

                            break;
                        case SocketOptionNameExtended.KeepAliveProbeCount:
                            if (optionLevel != SocketOptionLevel.Tcp)
                            {
                                throw new SocketException((int)SocketError.InvalidArgument);
                            }

                            break;
                        default:
                            throw new NotSupportedException(optionLevel.ToString());
                    }
                    break;
                default:
                    throw new NotSupportedException(optionLevel.ToString());
            }
        }

        #endregion
    }
}
