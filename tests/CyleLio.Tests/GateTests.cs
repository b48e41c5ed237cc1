using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyleLio.Classes;
using Xunit;

namespace CyleLio.Tests
{
    /// <summary>
    /// The gate device: socat joins the pty COM8, which COMServer opens in the working folder, to
    /// the pty gate, into which the tests write card frames and from which they read the commands.
    /// </summary>
    public sealed class GatePty : IDisposable
    {
        readonly Process Socat;
        public SerialPort Gate { get; }

        public GatePty()
        {
            File.Delete("COM8");
            File.Delete("gate");
            Socat = Process.Start("socat", "pty,raw,echo=0,link=COM8 pty,raw,echo=0,link=gate");
            var until = DateTime.Now.AddSeconds(10);
            while (!File.Exists("COM8") || !File.Exists("gate"))
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("socat made no ptys");
                Thread.Sleep(20);
            }
            Gate = new SerialPort("gate", 19200) { ReadTimeout = 5000 };
            Gate.Open();
        }

        public void Dispose()
        {
            Gate.Close();
            Socat.Kill();
            Socat.WaitForExit();
            Socat.Dispose();
            File.Delete("COM8");
            File.Delete("gate");
        }
    }

    public class GateTests : IClassFixture<GatePty>
    {
        // Long enough for one write to reach COMServer as its own read.
        const int Quiet = 200;

        readonly SerialPort Gate;
        readonly BlockingCollection<(int, string)> Seen = new BlockingCollection<(int, string)>();

        public GateTests(GatePty pty)
        {
            Gate = pty.Gate;
        }

        /// <summary>
        /// STX, CMD, LEN, LEN data bytes with the tag at data bytes 1..10, CRC (byte sum of CMD, LEN
        /// and data), ETX.
        /// </summary>
        internal static byte[] Frame(byte nCmd, string strTag, int nLen = 14)
        {
            var f = new byte[nLen + 5];
            f[0] = 0x02;
            f[1] = nCmd;
            f[2] = (byte)nLen;
            Encoding.ASCII.GetBytes(strTag).CopyTo(f, 4);
            for (int i = 1; i < nLen + 3; i++)
                f[nLen + 3] += f[i];
            f[nLen + 4] = 0x03;
            return f;
        }

        void Send(params byte[][] arrFrames)
        {
            var all = arrFrames.SelectMany(f => f).ToArray();
            Gate.Write(all, 0, all.Length);
        }

        void AssertNext(int nGate, string strTag)
        {
            Assert.True(Seen.TryTake(out var hit, 5000), "no callback");
            Assert.Equal((nGate, strTag), hit);
        }

        void AssertNone()
        {
            Assert.False(Seen.TryTake(out var hit, Quiet), "unexpected callback " + hit);
        }

        [Fact]
        public void CardAtSerialGateOpensAndClosesIt()
        {
            var server = new COMServer();
            // As MainWindow.OnTagCallbackMethod opens the gate once the card is accepted.
            server.OnTagCallback = (nGate, strTag, objContext) =>
            {
                Seen.Add((nGate, strTag));
                var pDataObject = objContext as COMDataObject;
                pDataObject.COMServer.GateOpen(1 == nGate, pDataObject);
                return true;
            };
            Assert.True(server.Start(8, 19200, 200));
            try
            {
                Send(Frame(0x01, "0012345678"));
                AssertNext(1, "0012345678");
                var open = new byte[6];
                var close = new byte[6];
                Gate.BaseStream.ReadExactly(open);
                var held = Stopwatch.StartNew();
                Gate.BaseStream.ReadExactly(close);
                Assert.Equal(new byte[] { 0x02, 0x41, 0x01, 0x01, 0x43, 0x03 }, open);
                Assert.Equal(new byte[] { 0x02, 0x41, 0x01, 0x00, 0x42, 0x03 }, close);
                // Held open for the interval given to Start, not the 500 ms default.
                Assert.InRange(held.ElapsedMilliseconds, 100, 400);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SerialParseKeepsPartsDropsBadFrames()
        {
            var server = new COMServer();
            server.OnTagCallback = (nGate, strTag, objContext) => { Seen.Add((nGate, strTag)); return true; };
            Assert.True(server.Start(8, 19200, 0));
            try
            {
                // A frame split over two writes is parsed once, when whole.
                var f = Frame(0x01, "1000000001");
                Send(f.Take(9).ToArray());
                AssertNone();
                Send(f.Skip(9).ToArray());
                AssertNext(1, "1000000001");

                // Two frames in one write give two callbacks; card-leave is gate 2.
                Send(Frame(0x01, "1000000002"), Frame(0x02, "1000000003"));
                AssertNext(1, "1000000002");
                AssertNext(2, "1000000003");

                // Card data under 14 bytes gives no callback; the next frame still parses.
                Send(Frame(0x01, "1000000004", 13), Frame(0x02, "1000000005"));
                AssertNext(2, "1000000005");

                // A CRC mismatch and a bad start byte each give no callback and clear the buffer,
                // so a good frame after them parses.
                var crc = Frame(0x01, "1000000006");
                crc[17]++;
                // Six bytes, the least Parse reads: all of them are in the buffer when it is dropped,
                // however the port splits them.
                var stx = Frame(0x01, "1000000007").Take(6).ToArray();
                stx[0] = 0x55;
                foreach (var bad in new[] { crc, stx })
                {
                    Send(bad);
                    AssertNone();
                    Send(Frame(0x01, "1000000008"));
                    AssertNext(1, "1000000008");
                }

                // A non-card frame (one more header byte) missing its ETX waits for it; the card
                // frame after it still parses.
                var cmd = new byte[] { 0x02, 0x05, 0x00, 0x01, 0x07, 0x0D, 0x03 };
                Send(cmd.Take(6).ToArray());
                AssertNone();
                Send(cmd.Skip(6).ToArray(), Frame(0x01, "1000000009"));
                AssertNext(1, "1000000009");

                // A card read with no callback set is passed over, not parsed again on the next read.
                var callback = server.OnTagCallback;
                server.OnTagCallback = null;
                Send(Frame(0x01, "1000000010"));
                Thread.Sleep(Quiet);
                server.OnTagCallback = callback;
                Send(Frame(0x01, "1000000011"));
                AssertNext(1, "1000000011");
                AssertNone();
            }
            finally
            {
                server.Stop();
            }
        }
    }

    public class TcpGateTests
    {
        [Fact]
        public async Task CardOverTcpOpensGateForThatClient()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var seen = new BlockingCollection<(int, string)>();
            var server = new TCPServer();
            Assert.True(server.Start(nPort));

            Task<bool> stop;
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, nPort);
                    client.ReceiveTimeout = 5000;
                    // CMD is card-enter, but the gate number comes from data byte 0.
                    var f = GateTests.Frame(0x01, "0012345678");
                    f[3] = 2;
                    // With no callback set the card is passed over and the client stays connected.
                    client.GetStream().Write(f, 0, f.Length);
                    Thread.Sleep(200);
                    server.OnTagCallback = (nGate, strTag, objContext) =>
                    {
                        seen.Add((nGate, strTag));
                        server.GateOpen(1 == nGate, objContext);
                        return true;
                    };
                    client.GetStream().Write(f, 0, f.Length);

                    Assert.True(seen.TryTake(out var hit, 5000), "no callback");
                    Assert.Equal((2, "0012345678"), hit);
                    var read = new byte[12];
                    client.GetStream().ReadExactly(read);
                    Assert.Equal(new byte[] { 0x02, 0x42, 0x01, 0x01, 0x44, 0x03, 0x02, 0x42, 0x01, 0x00, 0x43, 0x03 }, read);
                }
            }
            finally
            {
                stop = Task.Run(() => server.Stop());
            }
            Assert.True(stop == await Task.WhenAny(stop, Task.Delay(5000)), "Stop did not end the worker");
            Assert.True(await stop);
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, nPort));
        }
    }
}
