/*
 * Drives the IP socket, send and receive blocks on loopback, mostly through Run.Host. There, an
 * input can name another block's output as @n.OUTPUT, with blocks counted from 1 in the order
 * given. Each test uses its own fixed ports so runs don't collide. The 8 MB test instead calls
 * __Process directly each cycle against a .NET TcpListener, which lets it choose the cycle in
 * which the peer starts reading.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Evlarel.Iec.Sockets.IP;
using IP_FBs.SysVar;
using Xunit;

namespace Tests
{
    /// <summary>Evlarel.Iec.Sockets' IP blocks on loopback, a server and a client (or sender) block in one task.</summary>
    public class SocketTests
    {
        [Fact]
        public void TcpSocket_ServerAndClientGetActive_AndCount_ClientToClosedPortRetries()
        {
            int before = SysMem.sysVar.ActiveSocketCount;
            // The client is block 1 and the server block 2. Within 20 cycles both are expected to
            // be active with distinct handles, and the active count is expected to rise by exactly
            // two.
            string[] lines = Run.Host("--cycles", "20", "TCP_SOCKET", "ACTIVATE=TRUE", "DEST_IP=127.0.0.1", "DEST_PORT=20101",
                "TCP_SOCKET", "ACTIVATE=TRUE", "IS_SRV=TRUE", "BIND_IP=127.0.0.1", "BIND_PORT=20101");
            Assert.Equal(("TRUE", "TRUE", "OK"), (Run.Last(lines, 1, "ACTIVE"), Run.Last(lines, 2, "ACTIVE"), Run.Last(lines, 1, "STATUS")));
            Assert.NotEqual(Run.Last(lines, 1, "HANDLE"), Run.Last(lines, 2, "HANDLE"));
            Assert.Equal(before + 2, SysMem.sysVar.ActiveSocketCount);

            // Nothing listens on 20102, because the server binds 20103. After 10 cycles the client
            // is expected to be still trying: BUSY with S_TryConnect and no ERROR.
            lines = Run.Host("--cycles", "10", "TCP_SOCKET", "ACTIVATE=TRUE", "DEST_IP=127.0.0.1", "DEST_PORT=20102",
                "TCP_SOCKET", "ACTIVATE=TRUE", "IS_SRV=TRUE", "BIND_PORT=20103");
            Assert.Equal(("FALSE", "TRUE", "S_TryConnect", "FALSE"), (Run.Last(lines, 1, "ACTIVE"), Run.Last(lines, 1, "BUSY"), Run.Last(lines, 1, "STATUS"), Run.Last(lines, 1, "ERROR")));
        }

        [Fact]
        public void TcpSendReceive_TenBytesArriveAtServer_AndAHandleNotOpenGivesError()
        {
            // The send uses the client's handle once it is active, and the receive uses the
            // server's. The 16-byte buffer leaves six trailing zero bytes after the 10 received,
            // and SOURCE_PORT must equal the client's USED_PORT.
            string[] lines = Run.Host("--cycles", "50", "TCP_SOCKET", "ACTIVATE=TRUE", "IS_SRV=TRUE", "BIND_IP=127.0.0.1", "BIND_PORT=20111",
                "TCP_SOCKET", "ACTIVATE=TRUE", "DEST_IP=127.0.0.1", "DEST_PORT=20111",
                "TCP_SEND", "REQ=@2.ACTIVE", "HANDLE=@2.HANDLE", "DATA=BYTE[10]:1,2,3,4,5,6,7,8,9,10", "DATA_CNT=10",
                "TCP_RECEIVE", "EN_R=@1.ACTIVE", "HANDLE=@1.HANDLE", "DATA=BYTE[16]");
            Assert.Equal("TRUE", Run.Last(lines, 3, "DONE"));
            Assert.Equal(("TRUE", "10", "'127.0.0.1'", Run.Last(lines, 2, "USED_PORT")), (Run.Last(lines, 4, "NDR"), Run.Last(lines, 4, "DATA_CNT"), Run.Last(lines, 4, "SOURCE_IP"), Run.Last(lines, 4, "SOURCE_PORT")));
            Assert.Equal("[01 02 03 04 05 06 07 08 09 0A 00 00 00 00 00 00]", Run.Last(lines, 4, "DATA"));

            lines = Run.Host("--cycles", "5", "TCP_SEND", "REQ=TRUE", "HANDLE=99", "DATA=BYTE[4]", "TCP_RECEIVE", "EN_R=TRUE", "HANDLE=99", "DATA=BYTE[4]");
            Assert.Equal(("TRUE", "E_NotConnected", "TRUE", "E_NotConnected"), (Run.Last(lines, 1, "ERROR"), Run.Last(lines, 1, "STATUS"), Run.Last(lines, 2, "ERROR"), Run.Last(lines, 2, "STATUS")));
        }

        [Fact]
        public void UdpAndUdp2_DatagramArrivesWithTheSendersPort()
        {
            foreach (string two in new[] { "", "_2" })
            {
                int port = two == "" ? 20121 : 20122;
                // The sender is block 2. In the first-generation run it is bound to port 0; in the
                // _2 run it has no bind port but has BROADCAST set. Either way its USED_PORT must
                // show up as the receiver's SOURCE_PORT.
                string[] lines = Run.Host("--cycles", "20", "UDP_SOCKET" + two, "ACTIVATE=TRUE", "BIND_IP=127.0.0.1", "BIND_PORT=" + port,
                    "UDP_SOCKET" + two, "ACTIVATE=TRUE", "BIND_IP=127.0.0.1", two == "" ? "BIND_PORT=0" : "BROADCAST=TRUE",
                    "UDP_SEND" + two, "REQ=@2.ACTIVE", "HANDLE=@2.HANDLE", "DEST_IP=127.0.0.1", "DEST_PORT=" + port, "DATA=BYTE[10]:1,2,3,4,5,6,7,8,9,10",
                    "UDP_RECEIVE" + two, "EN_R=@1.ACTIVE", "HANDLE=@1.HANDLE", "DATA=BYTE[10]");
                Assert.Equal(("TRUE", "10", Run.Last(lines, 2, "USED_PORT")), (Run.Last(lines, 4, "NDR"), Run.Last(lines, 4, "DATA_CNT"), Run.Last(lines, 4, "SOURCE_PORT")));
                Assert.Equal("[01 02 03 04 05 06 07 08 09 0A]", Run.Last(lines, 4, "DATA"));
                // Handles from _2 blocks are expected above 0x20000000 and first-generation
                // handles not, which the next test depends on.
                Assert.Equal(two != "", int.Parse(Run.Last(lines, 1, "HANDLE")) > 0x20000000);
            }
        }

        [Fact]
        public void Udp_PortInUse_TooBigDatagram_AndAFirstGenerationHandleInA2Block_AreErrors()
        {
            // Block 2 binds the port block 1 already holds, and block 3 gives a first-generation
            // handle to a _2 send. Block 4 sends 10 bytes to block 1, whose receive (block 5) has
            // room for only 4.
            string[] lines = Run.Host("--cycles", "20", "UDP_SOCKET", "ACTIVATE=TRUE", "BIND_IP=127.0.0.1", "BIND_PORT=20131",
                "UDP_SOCKET", "ACTIVATE=TRUE", "BIND_IP=127.0.0.1", "BIND_PORT=20131",
                "UDP_SEND_2", "REQ=TRUE", "HANDLE=@1.HANDLE", "DEST_IP=127.0.0.1", "DEST_PORT=20131", "DATA=BYTE[4]",
                "UDP_SEND", "REQ=TRUE", "HANDLE=@1.HANDLE", "DEST_IP=127.0.0.1", "DEST_PORT=20131", "DATA=BYTE[10]",
                "UDP_RECEIVE", "EN_R=TRUE", "HANDLE=@1.HANDLE", "DATA=BYTE[4]");
            Assert.Equal("E_AddressAlreadyInUse", Run.Last(lines, 2, "STATUS"));
            Assert.Equal(("TRUE", "E_NotConnected"), (Run.Last(lines, 3, "ERROR"), Run.Last(lines, 3, "STATUS")));
            // An oversized datagram is an error, not a truncated read, so NDR stays FALSE.
            Assert.Equal(("TRUE", "E_MessageSize", "FALSE"), (Run.Last(lines, 5, "ERROR"), Run.Last(lines, 5, "STATUS"), Run.Last(lines, 5, "NDR")));
        }

        [Fact]
        public void TcpReceive_EnRDroppedMidMessage_TheNextEnableStartsAtOffsetZero()
        {
            Assert.Equal("[05 06 07 08 00 00 00 00]", Run.Reenabled(new TCP_SOCKET(), new TCP_RECEIVE(), 20141));
        }

        [Fact]
        public unsafe void TcpSend_AFullSendBufferWaits_Then8MBAreDone()
        {
            var listener = new TcpListener(IPAddress.Loopback, 20142);
            // Sets a 262,144-byte (1 << 18) receive buffer on the listening socket, which is small
            // next to the 8,000,000 bytes to send.
            listener.Server.ReceiveBufferSize = 1 << 18;
            listener.Start();
            var client = new TCP_SOCKET();
            using Socket peer = Run.Connect(client, listener, client.__Process);
            var send = new TCP_SEND { REQ = true, HANDLE = client.HANDLE, DATA = new System.Iec61131Lib.Any { pValue = System.Runtime.InteropServices.NativeMemory.AllocZeroed(8000000), nLength = 8000000 } };
            Task<int> read = null;
            int cycle = 0;
            // The peer starts reading only in cycle 5, so the send first runs with nothing
            // drained. The reader then counts bytes until all 8,000,000 have arrived, and the loop
            // ends once the send is DONE or in ERROR.
            Run.Cycles(() => { send.__Process(); if (++cycle == 5) read = Task.Run(() => { int n = 0; for (var b = new byte[65536]; n < 8000000;) n += peer.Receive(b); return n; }); },
                () => send.DONE || send.ERROR);
            Assert.Equal((true, false), (send.DONE, send.ERROR));
            Assert.Equal(8000000, read.Result);
        }
    }
}
