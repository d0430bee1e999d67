using System;
using System.IO;
using System.Iec61131Lib;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Drives blocks through the example's host, as the start command does.</summary>
    public static class Run
    {
        public static string[] Host(params string[] args)
        {
            var output = new StringWriter();
            new Example.Host(output).Run(args);
            return output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        }

        /// <summary>The printed values of one output, in the order they changed.</summary>
        public static string[] Values(string[] lines, string output)
        {
            return lines.Where(l => l.Contains("." + output + " = ")).Select(l => l.Substring(l.IndexOf(" = ") + 3)).ToArray();
        }

        /// <summary>The last printed value of one output.</summary>
        public static string Last(string[] lines, string output)
        {
            return Values(lines, output).LastOrDefault();
        }

        /// <summary>The lines of block n (1-based) of a run.</summary>
        public static string[] Of(string[] lines, int n)
        {
            return lines.Where(l => l.Contains(": #" + n + " ")).ToArray();
        }

        /// <summary>The last printed value of one output of block n.</summary>
        public static string Last(string[] lines, int block, string output)
        {
            return Last(Of(lines, block), output);
        }

        /// <summary>Blocks driven here without the host: the cycle every ~10 ms until done holds, at most 300 times.</summary>
        public static void Cycles(Action cycle, Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++) { cycle(); Thread.Sleep(10); }
        }

        /// <summary>Cycles until a client socket block (its inputs set here) is ACTIVE on a plain listener, and gives the
        /// listener's end; accepted runs on it first (a TLS handshake, say).</summary>
        public static Socket Connect(dynamic client, TcpListener listener, Action cycle, Action<Socket> accepted = null)
        {
            client.ACTIVATE = true;
            client.DEST_IP = new IecString80("127.0.0.1");
            client.DEST_PORT = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            Task<Socket> peer = listener.AcceptSocketAsync().ContinueWith(t => { accepted?.Invoke(t.Result); return t.Result; });
            Cycles(cycle, () => client.ACTIVE);
            return peer.Result;
        }

        /// <summary>A receive block (EXP_DATA_CNT 8, DATA BYTE[8]) on a client socket block without TLS: 4 bytes come,
        /// EN_R drops for a cycle, 4 more come; gives DATA.</summary>
        public static string Reenabled(dynamic client, dynamic receive, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            receive.EXP_DATA_CNT = 8;
            receive.DATA = Example.Values.NewAny("BYTE[8]");
            receive.__Init();
            Action cycle = () => { client.__Process(); receive.HANDLE = client.HANDLE; receive.__Process(); };
            using Socket peer = Connect(client, listener, cycle);
            receive.EN_R = true;
            peer.Send(new byte[] { 1, 2, 3, 4 });
            Cycles(cycle, () => receive.DATA_CNT == 4);
            receive.EN_R = false;
            cycle();
            receive.EN_R = true;
            peer.Send(new byte[] { 5, 6, 7, 8 });
            Cycles(cycle, () => Example.Values.Format(receive.DATA) != "[01 02 03 04 00 00 00 00]");
            return Example.Values.Format(receive.DATA);
        }
    }
}
