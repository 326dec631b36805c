// Stand-in for the remote server that AtouchProxy relays to, which is not on this machine.
// It binds a UDP socket on 127.0.0.1 at the port given as its argument and answers every
// datagram with the same bytes to its sender.
using System;
using System.Net;
using System.Net.Sockets;

namespace EchoServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            ushort port;
            if (args.Length != 1 || !UInt16.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: EchoServer.exe PORT");
                return 2;
            }
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                Console.WriteLine("Echoing UDP on 127.0.0.1:{0}", port);
                while (true)
                {
                    IPEndPoint peer = new IPEndPoint(IPAddress.Any, 0);
                    byte[] frame = udp.Receive(ref peer);
                    udp.Send(frame, frame.Length, peer);
                }
            }
        }
    }
}
