/*
 * Exercises TCPClient against a loopback TcpListener on a free port: connecting and refused
 * connects, length-prefixed sending, messages joined or split across reads, and closing from
 * either side. Handlers push event names and payloads into blocking collections, so assertions can
 * wait up to five seconds for events raised on other threads. xUnit builds a fresh instance per
 * test, so each test gets its own listener and client, and Dispose tears them down.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NetworkClientComunication;
using Xunit;

namespace Terminal_4_1.Tests
{
    public class TCPClientTests : IDisposable
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor copies into the client.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly TCPClient _client = new TCPClient();
        readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();
        IPEndPoint _disconnectedFrom;

        public TCPClientTests()
        {
            _listener.Start();
            _client.ComunicationPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _client.OnConnect += s => _events.Add("connect");
            _client.OnError += (s, e) => _events.Add("error");
            _client.OnDisconnect += (s, ep) => { _disconnectedFrom = ep; _events.Add("disconnect"); };
            _client.OnDataReceived += (s, data) => _received.Add(data);
        }

        public void Dispose()
        {
            _client.Disconnect();
            _listener.Stop();
        }

        Socket ConnectAndAccept()
        {
            _client.Connect();
            Assert.Equal("connect", NextEvent());
            // The connection already sits in the listener's backlog, so this returns the server
            // end at once.
            return _listener.AcceptSocket();
        }

        string NextEvent()
        {
            Assert.True(_events.TryTake(out string e, Timeout), "no event raised");
            return e;
        }

        static byte[] Frame(string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            byte[] frame = new byte[payload.Length + 4];
            // Only the low length byte is written and the other three stay zero, so this helper
            // holds for payloads up to 255 bytes.
            frame[0] = (byte)payload.Length;
            payload.CopyTo(frame, 4);
            return frame;
        }

        static byte[] ReadExactly(Socket server, int count)
        {
            byte[] data = new byte[count];
            server.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
            // Receive may return fewer bytes than asked, hence the loop; the timeout turns missing
            // bytes into an exception instead of a hang.
            for (int read = 0; read < count;)
                read += server.Receive(data, read, count - read, SocketFlags.None);
            return data;
        }

        [Fact]
        public void Connect_RaisesOnConnect_AndRefusedConnectionRaisesOnError()
        {
            ConnectAndAccept();
            Assert.True(_client.Connected);

            // With the listener stopped, the second client's connect is refused.
            _listener.Stop();
            TCPClient refused = new TCPClient { ComunicationPort = _client.ComunicationPort };
            refused.OnError += (s, e) => _events.Add("error");
            refused.Connect();
            Assert.Equal("error", NextEvent());
            Assert.False(refused.Connected);
        }

        [Fact]
        public void Send_FramesStringAsUtf8AndBytes_WithLittleEndianLength()
        {
            Socket server = ConnectAndAccept();
            _client.Send("héllo");
            _client.Send(new byte[300]);

            // "héllo" is six UTF-8 bytes because é takes two, giving a 10-byte frame; 300 is 44 +
            // 1 × 256, hence the prefix 44, 1, 0, 0.
            Assert.Equal(Frame("héllo"), ReadExactly(server, 10));
            Assert.Equal(new byte[] { 44, 1, 0, 0 }, ReadExactly(server, 4));
            Assert.Equal(new byte[300], ReadExactly(server, 300));
        }

        [Fact]
        public void Receive_RaisesOncePerMessage_WhetherJoinedOrSplitOverReads()
        {
            Socket server = ConnectAndAccept();
            byte[] three = Frame("three");
            server.Send([.. Frame("one"), .. Frame("two")]);
            server.Send(three, 0, 2, SocketFlags.None);
            // The pause makes it likely that the client reads the first two bytes of the third
            // frame on their own, so reassembly across reads is tested.
            Thread.Sleep(200);
            server.Send(three, 2, three.Length - 2, SocketFlags.None);
            // An empty frame must still yield one event with an empty payload.
            server.Send(Frame(""));

            foreach (string expected in new[] { "one", "two", "three", "" })
            {
                Assert.True(_received.TryTake(out byte[] data, Timeout), "no message for \"" + expected + "\"");
                Assert.Equal(expected, Encoding.UTF8.GetString(data));
            }
            Assert.False(_received.TryTake(out _, 200));
        }

        [Fact]
        public void Disconnect_RaisesOnDisconnect_AndServerCloseNamesServerEndPoint()
        {
            ConnectAndAccept();
            _client.Disconnect();
            Assert.Equal("disconnect", NextEvent());
            Assert.False(_client.Connected);

            Socket server = ConnectAndAccept();
            server.Close();
            Assert.Equal("disconnect", NextEvent());
            // MapToIPv4 lets the check pass whether the endpoint is reported as IPv4 or as
            // IPv4-mapped IPv6.
            Assert.Equal(IPAddress.Loopback, _disconnectedFrom.Address.MapToIPv4());
            Assert.Equal(_client.ComunicationPort, _disconnectedFrom.Port);
        }
    }
}
