/*
 * Connects a TCPClient to an optional host and port given as arguments, prints its connect, data,
 * disconnect and error events, and sends each standard input line, waiting up to three seconds for
 * a reply before reading the next. Two events link the handler threads to the main loop: replied
 * paces the sends, and disconnected lets Main wait for the close before exiting.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using NetworkClientComunication;

namespace ClientExample
{
    /// <summary>
    /// Sends each line of standard input to the server and prints what comes back.
    /// Arguments: [host] [port]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            TCPClient client = new TCPClient();
            if (args.Length > 0)
                client.HostServerIP = args[0];
            if (args.Length > 1)
                client.ComunicationPort = Int32.Parse(args[1]);

            // Auto-reset, so each wait consumes exactly one reply signal; the disconnect event is
            // manual-reset because it is set only once.
            AutoResetEvent replied = new AutoResetEvent(false);
            ManualResetEvent disconnected = new ManualResetEvent(false);

            client.OnConnect += Sender => Console.WriteLine("Connected to " + client.HostServerIP + ":" + client.ComunicationPort);
            client.OnDataReceived += (Sender, Data) =>
            {
                Console.WriteLine("Received: " + Encoding.UTF8.GetString(Data));
                replied.Set();
            };
            client.OnDisconnect += (Sender, EndPoint) =>
            {
                // Unmaps an IPv4-mapped IPv6 address so the printed endpoint shows a plain IPv4
                // address.
                IPAddress address = EndPoint.Address.IsIPv4MappedToIPv6 ? EndPoint.Address.MapToIPv4() : EndPoint.Address;
                Console.WriteLine("Disconnected from " + new IPEndPoint(address, EndPoint.Port));
                disconnected.Set();
            };
            client.OnError += (Sender, Exception) => Console.WriteLine("Error: " + Exception.Message);

            client.Connect();
            if (!client.Connected)
                return;

            String line;
            while ((line = Console.ReadLine()) != null)
            {
                client.Send(line);
                replied.WaitOne(TimeSpan.FromSeconds(3));
            }

            client.Disconnect();
            disconnected.WaitOne(TimeSpan.FromSeconds(3));
        }
    }
}
