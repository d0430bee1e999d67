/*
 * Runs the TLS socket, send and receive blocks, both first-generation and _2, against each other
 * and against a .NET SslStream peer on loopback. Certificate stores are written once, to a fresh
 * temp folder, when the class is first used. Host and the direct tests set DEVICE_STORE_ROOT to
 * that folder, and CONNECT_INFO names the stores inside it. The direct tests call __Process each
 * cycle so they can choose when the peer handshakes, reads or closes.
 */
using System;
using System.Iec61131Lib;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Evlarel.Iec.Sockets.TLS;
using Evlarel.Iec.Sockets.TLS_2;
using TLS_FBs.TlsSysVar;
using Xunit;

namespace Tests
{
    /// <summary>Evlarel.Iec.Sockets' TLS blocks on loopback over Eclr's TLS layer, with certificate stores made here.</summary>
    public class TlsTests
    {
        /// <summary>
        /// A static initializer, so all tests in this class share one set of stores.
        /// </summary>
        private static readonly string Root = Stores();

        /// <summary>Trust stores ca1 and ca2 (a CA each), identity store srv (a certificate of ca1 with its key).</summary>
        private static string Stores()
        {
            string root = Path.Combine(Path.GetTempPath(), "tls-stores-" + Guid.NewGuid().ToString("N"));
            X509Certificate2 ca1 = Ca(root, "ca1");
            Ca(root, "ca2");
            RSA key = RSA.Create(2048);
            // The CN and the DNS subject alternative name are both localhost, matching the
            // CONNECT_INFO.HostName that Host gives the client.
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            request.CertificateExtensions.Add(san.Build());
            // Signed by ca1, valid from an hour ago to an hour ahead, with serial number 1. A
            // client trusting ca1 should accept it, and one trusting ca2 should not.
            X509Certificate2 srv = request.Create(ca1, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1), new byte[] { 1 });
            Directory.CreateDirectory(Path.Combine(root, "srv"));
            // The certificate PEM is followed by the PKCS#8 private key PEM, which is the form
            // Handshake loads back with CreateFromPemFile.
            File.WriteAllText(Path.Combine(root, "srv", "id.pem"), srv.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem());
            return root;
        }

        private static X509Certificate2 Ca(string root, string name)
        {
            var request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path length limit, as a critical extension, so
            // it can sign srv.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            X509Certificate2 ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            Directory.CreateDirectory(Path.Combine(root, name));
            File.WriteAllText(Path.Combine(root, name, "ca.pem"), ca.ExportCertificatePem());
            return ca;
        }

        /// <summary>A TLS server (block 1) and a client trusting the given store (block 2), then the further blocks
        /// (an idle GET_MICROSECONDS last keeps a transfer running all cycles).</summary>
        private static string[] Host(string two, int port, string trust, params string[] more)
        {
            // Points DEVICE_STORE_ROOT at the generated folders, whose names (srv, ca1, ca2) are
            // the store names used in CONNECT_INFO.
            Environment.SetEnvironmentVariable("DEVICE_STORE_ROOT", Root);
            return Run.Host(new[] { "--cycles", "300",
                "TLS_SOCKET" + two, "ACTIVATE=TRUE", "IS_SRV=TRUE", "BIND_IP=127.0.0.1", "BIND_PORT=" + port, "CONNECT_INFO.IdentityStoreName=srv", "START_TLS=TRUE",
                "TLS_SOCKET" + two, "ACTIVATE=TRUE", "DEST_IP=127.0.0.1", "DEST_PORT=" + port, "CONNECT_INFO.TrustStoreName=" + trust, "CONNECT_INFO.HostName=localhost", "START_TLS=TRUE" }.Concat(more).ToArray());
        }

        /// <summary>Whether the output had the value in some cycle (DONE, NDR and DATA_CNT hold for one cycle).</summary>
        private static bool Ever(string[] lines, int block, string output, string value)
        {
            return Run.Values(Run.Of(lines, block), output).Contains(value);
        }

        [Fact]
        public void TlsSocket_ServerAndClientGetActive_AndCount_AClientTrustingAnotherCaGetsTheHandshakeError()
        {
            // TLS sockets are counted in TlsSysMem, apart from the plain sockets' count.
            int before = TlsSysMem.sysVar.ActiveTlsSocketCount;
            string[] lines = Host("", 21201, "ca1");
            Assert.Equal(("TRUE", "OK", "TRUE", "OK"), (Run.Last(lines, 1, "ACTIVE"), Run.Last(lines, 1, "STATUS"), Run.Last(lines, 2, "ACTIVE"), Run.Last(lines, 2, "STATUS")));
            Assert.Equal(before + 2, TlsSysMem.sysVar.ActiveTlsSocketCount);

            // A client trusting ca2 cannot verify srv, which ca1 signed. The failure is expected
            // as ERROR with E_ConnectionAborted and an inactive client.
            lines = Host("", 21202, "ca2");
            Assert.Equal(("FALSE", "TRUE", "E_ConnectionAborted"), (Run.Last(lines, 2, "ACTIVE"), Run.Last(lines, 2, "ERROR"), Run.Last(lines, 2, "STATUS")));
        }

        [Fact]
        public void TlsSendReceive_TenBytesArriveSecure_AndSendSecureFalseOnATlsLinkIsInconsistent()
        {
            string[] lines = Host("", 21211, "ca1", "TLS_SEND", "REQ=@2.ACTIVE", "HANDLE=@2.HANDLE", "DATA_CNT=10", "SEND_SECURE=TRUE", "DATA=BYTE[10]:1,2,3,4,5,6,7,8,9,10",
                "TLS_RECEIVE", "EN_R=@1.ACTIVE", "HANDLE=@1.HANDLE", "EXP_DATA_CNT=10", "RECEIVE_SECURE=TRUE", "DATA=BYTE[10]", "GET_MICROSECONDS");
            Assert.True(Ever(lines, 3, "DONE", "TRUE") && Ever(lines, 4, "NDR", "TRUE") && Ever(lines, 4, "DATA_CNT", "10"));
            Assert.Equal("[01 02 03 04 05 06 07 08 09 0A]", Run.Last(lines, 4, "DATA"));

            // SEND_SECURE=FALSE on a link where TLS was started is refused with E_TlsInconsistent
            // rather than sent as plain data.
            lines = Host("", 21212, "ca1", "TLS_SEND", "REQ=@2.ACTIVE", "HANDLE=@2.HANDLE", "DATA_CNT=10", "SEND_SECURE=FALSE", "DATA=BYTE[10]");
            Assert.Equal(("TRUE", "E_TlsInconsistent"), (Run.Last(lines, 3, "ERROR"), Run.Last(lines, 3, "STATUS")));
        }

        [Fact]
        public void Tls2_LinkAndTenBytes_ReceiveEnabledBeforeTheLinkIsUp_AndSendSecureFalseIsInconsistent()
        {
            // The receive block is enabled from the first cycle, before block 1's link exists, and
            // must still pick up the data once the handshake is done.
            string[] lines = Host("_2", 21221, "ca1", "TLS_SEND_2", "REQ=@2.ACTIVE", "HANDLE=@2.HANDLE", "DATA_CNT=10", "SEND_SECURE=TRUE", "DATA=BYTE[10]:1,2,3,4,5,6,7,8,9,10",
                "TLS_RECEIVE_2", "EN_R=TRUE", "HANDLE=@1.HANDLE", "EXP_DATA_CNT=10", "RECEIVE_SECURE=TRUE", "DATA=BYTE[10]", "GET_MICROSECONDS");
            // The _2 blocks report STATUS as a number, with 0 where the first generation reports
            // OK.
            Assert.Equal(("TRUE", "TRUE", "0", "0"), (Run.Last(lines, 1, "ACTIVE"), Run.Last(lines, 2, "ACTIVE"), Run.Last(lines, 1, "STATUS"), Run.Last(lines, 2, "STATUS")));
            Assert.True(Ever(lines, 3, "DONE", "TRUE") && Ever(lines, 4, "NDR", "TRUE") && Ever(lines, 4, "DATA_CNT", "10"));
            Assert.Equal("[01 02 03 04 05 06 07 08 09 0A]", Run.Last(lines, 4, "DATA"));

            lines = Host("_2", 21222, "ca1", "TLS_SEND_2", "REQ=@2.ACTIVE", "HANDLE=@2.HANDLE", "DATA_CNT=10", "SEND_SECURE=FALSE", "DATA=BYTE[10]");
            // The same inconsistent send as in the previous test, reported by the _2 block as a
            // numeric code.
            Assert.Equal(("TRUE", "49488"), (Run.Last(lines, 3, "ERROR"), Run.Last(lines, 3, "STATUS")));
        }

        /// <summary>A TLS server's handshake with the srv identity on an accepted socket (reads wait 3 s at most).</summary>
        private static SslStream Handshake(Socket s)
        {
            // Bounds each socket read, and so the handshake and later reads, to 3 seconds instead
            // of an unbounded wait.
            s.ReceiveTimeout = 3000;
            var ssl = new SslStream(new NetworkStream(s));
            ssl.AuthenticateAsServer(X509Certificate2.CreateFromPemFile(Path.Combine(Root, "srv", "id.pem")));
            return ssl;
        }

        [Fact]
        public unsafe void TlsSend_ASendWhileTheLayerStillWritesAnotherWaits_ThenIsDone()
        {
            Environment.SetEnvironmentVariable("DEVICE_STORE_ROOT", Root);
            var listener = new TcpListener(IPAddress.Loopback, 21213);
            listener.Start();
            var client = new TLS_SOCKET { START_TLS = true };
            client.CONNECT_INFO.TrustStoreName = new IecString80("ca1");
            SslStream ssl = null;
            using Socket peer = Run.Connect(client, listener, client.__Process, s => ssl = Handshake(s));
            // The 8,000,000-byte send is processed before the 4-byte send on the same handle in
            // every cycle, so small has to wait while the layer is still writing big.
            var big = new TLS_SEND { REQ = true, HANDLE = client.HANDLE, SEND_SECURE = true, DATA = new Any { pValue = System.Runtime.InteropServices.NativeMemory.AllocZeroed(8000000), nLength = 8000000 } };
            var small = new TLS_SEND { REQ = true, HANDLE = client.HANDLE, SEND_SECURE = true, DATA = Example.Values.NewAny("BYTE[4]") };
            int cycle = 0;
            // Nothing reads the server side until cycle 5, when a task copies the decrypted stream
            // to Stream.Null. The loop ends on small.DONE, and small is then expected not to be
            // BUSY.
            Run.Cycles(() => { big.__Process(); small.__Process(); if (++cycle == 5) System.Threading.Tasks.Task.Run(() => ssl.CopyTo(Stream.Null)); }, () => small.DONE);
            Assert.Equal((true, false), (small.DONE, small.BUSY));
        }

        [Fact]
        public void TlsReceive_EnRDroppedMidMessage_TheNextEnableStartsAtOffsetZero()
        {
            Assert.Equal("[05 06 07 08 00 00 00 00]", Run.Reenabled(new TLS_SOCKET(), new TLS_RECEIVE(), 21214));
        }

        [Fact]
        public void Tls2Client_ReconnectsWithTlsAfterThePeerCloses_AndThenAWrongDestIpIsAnError()
        {
            Environment.SetEnvironmentVariable("DEVICE_STORE_ROOT", Root);
            var listener = new TcpListener(IPAddress.Loopback, 21223);
            listener.Start();
            var client = new TLS_SOCKET_2 { START_TLS = true };
            client.CONNECT_INFO.TrustStoreName = new IecString80("ca1");
            var receive = new TLS_RECEIVE_2 { EN_R = true, RECEIVE_SECURE = true, DATA = Example.Values.NewAny("BYTE[4]") };
            // The client's handle is copied into the receive block every cycle, so the receive
            // always follows whatever handle the client currently holds.
            Action cycle = () => { client.__Process(); receive.HANDLE = client.HANDLE; receive.__Process(); };
            // There are two links. After the first, the peer closes with DEST_IP unchanged, so the
            // next pass expects a new TLS connection. After the second, DEST_IP is x and the
            // reconnect must fail.
            for (int link = 0; link < 2; link++)
            {
                using (Run.Connect(client, listener, cycle, s => Handshake(s)))
                {
                    Assert.True(client.ACTIVE && client.HANDLE != 0);
                    client.DEST_IP = new IecString80(link == 0 ? "127.0.0.1" : "x");
                }
                // Cycles until the client notices the closed link and drops ACTIVE.
                Run.Cycles(cycle, () => !client.ACTIVE);
            }
            // STATUS is a ushort, so the enum value is cast before comparing.
            Assert.Equal((false, (ushort)StatusCodes.WrongIpFormat), (client.ACTIVE, client.STATUS));
        }
    }
}
