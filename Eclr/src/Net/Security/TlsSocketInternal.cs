/*
 * Each entry point turns its SocketHandle back into a State through Get, which first resets
 * ErrorCode to Success, so a call reports an error only by overwriting that code, mostly through
 * Fail. The State's In list switches modes: while it is null, Send, Receive and Poll act on the
 * raw socket. Once Handshake sees the authentication task succeed, it creates In and starts Read,
 * and from then on those calls take the TLS paths. Read appends decrypted bytes to In under a lock
 * on the State, and Receive and Poll drain or inspect In under the same lock. SetCipherList must
 * come before the first InitClient or InitServer, because the cipher list is read only when the
 * handshake task is built.
 */
using System.Net.Sockets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Eclr.Net.Security
{
    /// <summary>
    /// The runtime's native TLS layer, here on System.Net.Sockets and SslStream; a SocketHandle is
    /// a GCHandle of the socket's state. Sockets are non-blocking: a call that cannot finish at
    /// once sets WouldBlock, a pending Connect then reports IsConnected. InitClient/InitServer
    /// start the handshake and report WouldBlock until it ends, then Success, ConnectionAborted
    /// (handshake failed) or InvalidArgument (store or cipher list not usable). Send over TLS hands
    /// the data to a background write and answers WouldBlock while that write is not done; Close
    /// sends close_notify in the background. The handshake, reads and writes run on the layer's own
    /// threads, not the thread pool's (the blocks' loops hold pool threads). A store name is a
    /// folder under DEVICE_STORE_ROOT (default: "stores" beside the program): a trust store holds
    /// CA certificates (.pem/.crt), an identity store a certificate with its key (.pfx or .pem).
    /// The cipher list names TlsCipherSuite members, split by ':' or ','. SendTo and ReceiveFrom
    /// (datagrams) are not offered and return -1.
    /// </summary>
    internal static class TlsSocketInternal
    {
        /// <summary>
        /// Per-socket state reached through the GCHandle. It lives from Create or Accept until
        /// Close frees the handle, and the background teardown may keep it a little longer.
        /// </summary>
        private class State
        {
            internal Socket S;
            internal SslStream Ssl;
            /// <summary>
            /// Null until the first InitClient or InitServer builds the handshake; later calls only
            /// poll this task.
            /// </summary>
            internal Task Auth;
            internal Task Write;        // the TLS write in flight
            /// <summary>
            /// Kept as given by SetCipherList and parsed only when a handshake is built.
            /// </summary>
            internal string Ciphers;
            internal List<byte> In;     // decrypted bytes not yet received; set once TLS is up
            /// <summary>
            /// Set by Read when the TLS stream ends or fails. It lets Receive return 0 and Poll
            /// report readable instead of WouldBlock.
            /// </summary>
            internal bool Closed;
        }

        private static unsafe void* New(Socket s)
        {
            // The handle is a normal, unpinned one that keeps the State reachable while the caller
            // holds only the pointer; Close must Free it.
            return (void*)GCHandle.ToIntPtr(GCHandle.Alloc(new State { S = s }));
        }

        private static unsafe State Get(ref SocketInfoInternal socketInfo)
        {
            // Success is set before any work, so an entry point that never overwrites it reports
            // success.
            socketInfo.ErrorCode = (int)SocketError.Success;
            return (State)GCHandle.FromIntPtr((IntPtr)socketInfo.SocketHandle).Target;
        }

        private static int Fail(ref SocketInfoInternal socketInfo, Exception e)
        {
            // SslStream reports socket failures as an IOException wrapping the SocketException, so
            // the inner exception is checked too. Anything else maps to the generic SocketError,
            // and -1 serves callers that return a count.
            SocketException se = e as SocketException ?? e.InnerException as SocketException;
            socketInfo.ErrorCode = (int)(se != null ? se.SocketErrorCode : SocketError.SocketError);
            return -1;
        }

        internal static unsafe void Create(ref SocketInfoInternal socketInfo, int sockType, int protType)
        {
            try
            {
                // The socket is made non-blocking at once, so calls that cannot finish throw
                // WouldBlock, which Fail turns into the error code.
                socketInfo.SocketHandle = New(new Socket(AddressFamily.InterNetwork, (SocketType)sockType, (ProtocolType)protType) { Blocking = false });
                socketInfo.ErrorCode = (int)SocketError.Success;
            }
            catch (Exception e) { Fail(ref socketInfo, e); }
        }

        internal static unsafe bool Close(ref SocketInfoInternal socketInfo)
        {
            // The result is not read by TlsSocket.Dispose.
            if (socketInfo.SocketHandle == null) return false;
            GCHandle g = GCHandle.FromIntPtr((IntPtr)socketInfo.SocketHandle);
            State h = (State)g.Target;
            // Without TLS the socket is disposed on the calling thread. With TLS the teardown runs
            // on its own thread, since each of its steps may wait up to a second.
            if (h.Ssl == null) h.S.Dispose();
            else Run(() =>
            {
                try
                {
                    // close_notify after the write in flight, then FIN; a write stuck for a second goes with the link
                    if (h.Auth.IsCompletedSuccessfully && (h.Write == null || h.Write.Wait(1000)) && h.Ssl.ShutdownAsync().Wait(1000)) h.S.Shutdown(SocketShutdown.Both);
                }
                catch (Exception) { }
                // Disposal happens whether or not the orderly shutdown went through; a failed or
                // unfinished handshake skips close_notify and comes straight here.
                h.Ssl.Dispose();
                h.S.Dispose();
            });
            // The handle is freed at once while the teardown closure still references the State.
            // Clearing SocketHandle makes a second Close return false.
            g.Free();
            socketInfo.SocketHandle = null;
            return true;
        }

        internal static unsafe int SendTo(ref SocketInfoInternal socketInfo, ref EndPointInternal address, byte* buffer, int length)
        {
            return -1;
        }

        internal static unsafe int ReceiveFrom(ref SocketInfoInternal socketInfo, ref EndPointInternal address, byte* buffer, int length)
        {
            return -1;
        }

        internal static unsafe int Send(ref SocketInfoInternal socketInfo, byte* buffer, int length)
        {
            State h = Get(ref socketInfo);
            try
            {
                // Before TLS is up, the plain socket sends directly, and its count, which may be
                // short, is returned as is.
                if (h.In == null) return h.S.Send(new ReadOnlySpan<byte>(buffer, length));
                // Only one TLS write may be in flight; a Send during it gets WouldBlock and must
                // be retried.
                if (h.Write != null && !h.Write.IsCompleted) throw new SocketException((int)SocketError.WouldBlock);
                // A finished write that threw rethrows here, and the new data is not queued. Write
                // keeps that task, so each later Send reports the same error.
                h.Write?.GetAwaiter().GetResult(); // an earlier write's failure
                // The bytes are copied because the caller may reuse its buffer after this returns,
                // while the write runs later on another thread.
                byte[] data = new ReadOnlySpan<byte>(buffer, length).ToArray();
                h.Write = Run(() => h.Ssl.Write(data));
                // The full length is reported even though the write is only queued; its outcome
                // shows on the next Send.
                return length;
            }
            catch (Exception e) { return Fail(ref socketInfo, e); }
        }

        internal static unsafe int Receive(ref SocketInfoInternal socketInfo, byte* buffer, int length)
        {
            State h = Get(ref socketInfo);
            try
            {
                if (h.In == null) return h.S.Receive(new Span<byte>(buffer, length));
                lock (h)
                {
                    // An empty buffer with the stream still open gives WouldBlock. Once Closed and
                    // drained, n is 0, which signals end of stream. For example, 10 bytes held and
                    // length 4 copy 4 bytes and leave 6.
                    if (h.In.Count == 0 && !h.Closed) throw new SocketException((int)SocketError.WouldBlock);
                    int n = Math.Min(length, h.In.Count);
                    // Only n bytes are copied, so the span sized to length is never overrun.
                    CollectionsMarshal.AsSpan(h.In).Slice(0, n).CopyTo(new Span<byte>(buffer, length));
                    h.In.RemoveRange(0, n);
                    return n;
                }
            }
            catch (Exception e) { return Fail(ref socketInfo, e); }
        }

        internal static unsafe void* Accept(ref SocketInfoInternal socketInfo, ref EndPointInternal address)
        {
            State h = Get(ref socketInfo);
            try
            {
                // On this non-blocking listener, no pending connection makes Accept throw
                // WouldBlock, so null is returned with that code.
                Socket c = h.S.Accept();
                c.Blocking = false;
                IPEndPoint ep = (IPEndPoint)c.RemoteEndPoint;
                // MapToIPv4 yields 4 address bytes, and BitConverter packs them in machine order,
                // the layout the IPAddress constructor in Bind and Connect reads back.
                address.IPAddress = BitConverter.ToUInt32(ep.Address.MapToIPv4().GetAddressBytes(), 0);
                address.Port = ep.Port;
                return New(c);
            }
            catch (Exception e) { Fail(ref socketInfo, e); return null; }
        }

        internal static bool Bind(ref SocketInfoInternal socketInfo, ref EndPointInternal address)
        {
            State h = Get(ref socketInfo);
            try
            {
                h.S.Bind(new IPEndPoint(new IPAddress(address.IPAddress), address.Port));
                // Reading LocalEndPoint back returns the port the system chose when port 0 was
                // asked for.
                address.Port = ((IPEndPoint)h.S.LocalEndPoint).Port;
                return true;
            }
            catch (Exception e) { Fail(ref socketInfo, e); return false; }
        }

        internal static bool Connect(ref SocketInfoInternal socketInfo, ref EndPointInternal address)
        {
            State h = Get(ref socketInfo);
            try
            {
                IPEndPoint ep = new IPEndPoint(new IPAddress(address.IPAddress), address.Port);
                // A non-blocking connect normally throws WouldBlock here, reported through Fail;
                // completion is then checked by Poll with SelectConnect.
                try { h.S.Connect(ep); }
                catch (PlatformNotSupportedException)
                {
                    // A native socket connects again after a failed attempt; .NET's cannot, so a fresh one does.
                    h.S.Dispose();
                    // The replacement is always a non-blocking IPv4 TCP stream socket, whatever
                    // type Create was given.
                    h.S = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false };
                    h.S.Connect(ep);
                }
                return true;
            }
            catch (Exception e) { Fail(ref socketInfo, e); return false; }
        }

        internal static bool Listen(ref SocketInfoInternal socketInfo, int backlog)
        {
            State h = Get(ref socketInfo);
            try
            {
                h.S.Listen(backlog);
                return true;
            }
            catch (Exception e) { Fail(ref socketInfo, e); return false; }
        }

        internal static bool Poll(ref SocketInfoInternal socketInfo, int mode, uint microsecs)
        {
            // Returning false with ErrorCode Success makes callers treat the condition as not
            // yet met.
            State h = Get(ref socketInfo);
            try
            {
                // After the handshake, readable means buffered decrypted bytes or end of stream,
                // not raw socket data, which may hold only TLS records.
                if (mode == (int)SelectModeInternal.SelectRead && h.In != null)
                {
                    lock (h) { return h.In.Count > 0 || h.Closed; }
                }
                if (mode == (int)SelectModeInternal.SelectConnect)
                {
                    bool done = h.S.Poll(0, SelectMode.SelectWrite);
                    // The socket's pending error is stored as the error code, so a failed connect
                    // returns false with that code rather than Success.
                    socketInfo.ErrorCode = (int)h.S.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
                    return done && socketInfo.ErrorCode == (int)SocketError.Success;
                }
                // Any other mode, including SelectRead before the handshake, polls the raw socket
                // for up to microsecs.
                return h.S.Poll((int)microsecs, mode == (int)SelectModeInternal.SelectWrite ? SelectMode.SelectWrite : SelectMode.SelectRead);
            }
            catch (Exception e) { Fail(ref socketInfo, e); return false; }
        }

        /// <summary>
        /// Names 1 (no-delay), 4 (reuse address), 8 (keep-alive) and the extended 100-103
        /// (SocketOptionNameExtended); 100 is Linux's TCP_USER_TIMEOUT (18) in milliseconds.
        /// </summary>
        private static (SocketOptionLevel, SocketOptionName) Option(int name)
        {
            switch (name)
            {
                case (int)SocketOptionName.NoDelay: return (SocketOptionLevel.Tcp, SocketOptionName.NoDelay);
                case (int)SocketOptionNameExtended.KeepAliveIdleTime: return (SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime);
                case (int)SocketOptionNameExtended.KeepAliveProbeInterval: return (SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval);
                case (int)SocketOptionNameExtended.KeepAliveProbeCount: return (SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount);
                // Other names pass through unchanged at socket level, so the caller's numbers must
                // equal .NET's SocketOptionName values, for example 4 for ReuseAddress.
                default: return (SocketOptionLevel.Socket, (SocketOptionName)name);
            }
        }

        internal static void SetSocketOption(ref SocketInfoInternal socketInfo, int socketOptionName, int optionValue)
        {
            State h = Get(ref socketInfo);
            try
            {
                // UserTimeout has no SocketOptionName, so it is set raw at TCP level as 4
                // machine-order bytes.
                if (socketOptionName == (int)SocketOptionNameExtended.UserTimeout) h.S.SetRawSocketOption((int)SocketOptionLevel.Tcp, 18, BitConverter.GetBytes(optionValue));
                else h.S.SetSocketOption(Option(socketOptionName).Item1, Option(socketOptionName).Item2, optionValue);
            }
            catch (Exception e) { Fail(ref socketInfo, e); }
        }

        internal static int GetSocketOption(ref SocketInfoInternal socketInfo, int socketOptionName)
        {
            State h = Get(ref socketInfo);
            // On failure 0 is returned with the error code set, so only the code tells it from a
            // real 0.
            try
            {
                if (socketOptionName != (int)SocketOptionNameExtended.UserTimeout) return (int)h.S.GetSocketOption(Option(socketOptionName).Item1, Option(socketOptionName).Item2);
                byte[] value = new byte[4];
                h.S.GetRawSocketOption((int)SocketOptionLevel.Tcp, 18, value);
                return BitConverter.ToInt32(value, 0);
            }
            catch (Exception e) { Fail(ref socketInfo, e); return 0; }
        }

        private static string Store(string name)
        {
            string root = System.Environment.GetEnvironmentVariable("DEVICE_STORE_ROOT");
            // With DEVICE_STORE_ROOT unset or empty and name "ca", the path is the program's base
            // directory, then stores, then ca.
            return Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(AppContext.BaseDirectory, "stores") : root, name);
        }

        private static X509Certificate2 Identity(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A .pfx wins; only without one is the first .pem loaded, which must hold both
            // certificate and key. A missing folder or empty store throws, which the Init calls
            // report as InvalidArgument.
            string[] pfx = Directory.GetFiles(Store(name), "*.pfx");
            return pfx.Length > 0 ? X509CertificateLoader.LoadPkcs12FromFile(pfx[0], null) : X509Certificate2.CreateFromPemFile(Directory.GetFiles(Store(name), "*.pem")[0]);
        }

        /// <summary>
        /// No trust store: the system's trust; else only the store's CA certificates.
        /// </summary>
        private static X509ChainPolicy Trust(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            X509ChainPolicy policy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck };
            // The extension test is case-sensitive, and every certificate in each matching file is
            // added as a root.
            foreach (string file in Directory.GetFiles(Store(name)).Where(f => f.EndsWith(".pem") || f.EndsWith(".crt")))
                policy.CustomTrustStore.ImportFromPemFile(file);
            return policy;
        }

        private static SslStream Start(State h)
        {
            h.S.Blocking = true; // NetworkStream's rule; the handshake, reads and writes run on their own threads
            // The NetworkStream is told not to own the socket, so Close disposes the stream and
            // the socket separately.
            return h.Ssl = new SslStream(new NetworkStream(h.S, false));
        }

        private static Task Run(Action work)
        {
            // LongRunning gives each piece of work a dedicated thread instead of a pool thread.
            return Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private static CipherSuitesPolicy Ciphers(State h)
        {
            // For example, "TLS_AES_128_GCM_SHA256, TLS_AES_256_GCM_SHA384" splits at the comma,
            // and each name is trimmed and parsed. An unknown name throws, which the Init calls
            // turn into InvalidArgument.
            return string.IsNullOrEmpty(h.Ciphers) ? null : new CipherSuitesPolicy(h.Ciphers.Split(':', ',').Select(c => Enum.Parse<System.Net.Security.TlsCipherSuite>(c.Trim())));
        }

        private static void Handshake(ref SocketInfoInternal socketInfo, State h)
        {
            // Runs on every Init call. A pending handshake gives WouldBlock, a failed or cancelled
            // one ConnectionAborted, and success leaves Success.
            if (!h.Auth.IsCompleted) socketInfo.ErrorCode = (int)SocketError.WouldBlock;
            else if (!h.Auth.IsCompletedSuccessfully) socketInfo.ErrorCode = (int)SocketError.ConnectionAborted;
            else if (h.In == null)
            {
                // In is created only on the first successful check, so Read starts once and later
                // Init calls change nothing.
                h.In = new List<byte>();
                Run(() => Read(h));
            }
        }

        private static void Read(State h)
        {
            byte[] buffer = new byte[16384];
            try
            {
                // Read returns 0 at end of stream; an exception leaves the loop too, so any
                // failure just marks Closed.
                for (int n; (n = h.Ssl.Read(buffer, 0, buffer.Length)) > 0;)
                    lock (h) { h.In.AddRange(new ArraySegment<byte>(buffer, 0, n)); }
            }
            catch (Exception) { }
            // Closed is set under the lock, so Receive and Poll see it after the last bytes added.
            lock (h) { h.Closed = true; }
        }

        internal static void InitClient(ref SocketInfoInternal socketInfo, string trustStoreName, string identityStoreName, string hostName)
        {
            State h = Get(ref socketInfo);
            // Options are built and the handshake started only on the first call. If building
            // throws, Auth stays null, so a later call builds them again.
            if (h.Auth == null)
            {
                try
                {
                    X509Certificate2 identity = Identity(identityStoreName);
                    SslClientAuthenticationOptions options = new SslClientAuthenticationOptions
                    {
                        TargetHost = hostName,
                        ClientCertificates = identity == null ? null : new X509CertificateCollection { identity },
                        CertificateChainPolicy = Trust(trustStoreName),
                        CipherSuitesPolicy = Ciphers(h),
                        // No host name: the name is not checked.
                        RemoteCertificateValidationCallback = (s, c, ch, errors) => (errors & ~(string.IsNullOrEmpty(hostName) ? SslPolicyErrors.RemoteCertificateNameMismatch : 0)) == 0,
                    };
                    SslStream ssl = Start(h);
                    // The blocking handshake runs on its own thread, and Handshake reads its
                    // outcome through Auth.
                    h.Auth = Run(() => ssl.AuthenticateAsClient(options));
                }
                catch (Exception) { socketInfo.ErrorCode = (int)SocketError.InvalidArgument; return; }
            }
            Handshake(ref socketInfo, h);
        }

        /// <summary>
        /// A trust store asks the client for its certificate and checks it against the store.
        /// </summary>
        internal static void InitServer(ref SocketInfoInternal socketInfo, string identityStoreName, string trustStoreName)
        {
            State h = Get(ref socketInfo);
            if (h.Auth == null)
            {
                try
                {
                    SslServerAuthenticationOptions options = new SslServerAuthenticationOptions
                    {
                        ServerCertificate = Identity(identityStoreName),
                        ClientCertificateRequired = !string.IsNullOrEmpty(trustStoreName),
                        CertificateChainPolicy = Trust(trustStoreName),
                        CipherSuitesPolicy = Ciphers(h),
                    };
                    SslStream ssl = Start(h);
                    // As on the client side, the blocking server handshake runs on its own thread
                    // and is polled through Auth.
                    h.Auth = Run(() => ssl.AuthenticateAsServer(options));
                }
                catch (Exception) { socketInfo.ErrorCode = (int)SocketError.InvalidArgument; return; }
            }
            Handshake(ref socketInfo, h);
        }

        internal static void SetCipherList(ref SocketInfoInternal socketInfo, string cipherList)
        {
            // The string is stored unchecked; errors in it show only when a handshake is built.
            Get(ref socketInfo).Ciphers = cipherList;
        }
    }
}
