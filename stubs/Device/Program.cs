// Stand-in for the FR947-EX device: listens on TCP 127.0.0.1:4712 and UDP 127.0.0.1:4713, the adapter's
// default heartbeat and settings connections, and prints each frame that it receives in hex. Nothing more.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ObleRia.Device
{
    /// <summary>
    /// Device stand-in.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Prints the heartbeat frames of each TCP connection and the settings frame of each UDP datagram.
        /// </summary>
        public static void Main()
        {
            TcpListener heartbeat = new TcpListener(IPAddress.Loopback, 4712);
            UdpClient settings = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4713));

            heartbeat.Start();
            Console.WriteLine("Device: listening on TCP 127.0.0.1:4712 (heartbeat) and UDP 127.0.0.1:4713 (settings)");

            Task.Run(() =>
            {
                IPEndPoint sender = null;

                while (true)
                    Console.WriteLine($"Device: settings  {BitConverter.ToString(settings.Receive(ref sender))}");
            });

            while (true)
            {
                Socket client = heartbeat.AcceptSocket();
                Task.Run(() => PrintHeartbeats(client));
            }
        }

        private static void PrintHeartbeats(Socket client)
        {
            using NetworkStream stream = new NetworkStream(client, true);
            byte[] frame = new byte[4];

            try
            {
                while (true)
                {
                    // A command frame's FRAMESIZE, bytes 2 and 3, tells where the next frame starts.
                    stream.ReadExactly(frame, 0, 4);
                    Array.Resize(ref frame, frame[2] << 8 | frame[3]);
                    stream.ReadExactly(frame, 4, frame.Length - 4);
                    Console.WriteLine($"Device: heartbeat {BitConverter.ToString(frame)}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Device: heartbeat connection closed ({ex.Message})");
            }
        }
    }
}
