// Stand-in for the terminal program's server, which is not in this repository.
// It listens on 127.0.0.1 (port 8217, or the first argument) and sends every client
// back each message it sends; echoing the bytes as they come keeps the framing
// (a 4-byte little-endian length, then the payload). It runs until stopped.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace EchoServer
{
    class Program
    {
        static async Task Main(string[] args)
        {
            Int32 port = args.Length > 0 ? Int32.Parse(args[0]) : 8217;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("EchoServer listening on " + listener.LocalEndpoint);

            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Echo(client));
            }
        }

        static async Task Echo(TcpClient client)
        {
            EndPoint remote = client.Client.RemoteEndPoint;
            Console.WriteLine("Client connected: " + remote);

            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    await stream.CopyToAsync(stream);
                }
                catch (IOException)
                {
                }
            }

            Console.WriteLine("Client disconnected: " + remote);
        }
    }
}
