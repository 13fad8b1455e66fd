// Stand-in for the MediaMVP box, a network media device that can't be had here. It finds the
// server as the device does, by a 52-byte discovery packet (ids 0xBABE, 0xFAFE) whose answer
// names the GUI and media servers, connects to the GUI server and sends its remote codes, each
// as a 4-byte big-endian int.
using System;
using System.Net;
using System.Net.Sockets;

namespace MediaMVP
{
    public class MediaMVP
    {
        /// <summary>
        /// MediaMVP.exe DISCOVERYPORT CODE...: asks the server on this machine's DISCOVERYPORT,
        /// prints the servers its answer names, then presses the remote's CODEs.
        /// </summary>
        public static int Main(string[] args)
        {
            byte[] request = new byte[52];
            request[4] = 0xBA;
            request[5] = 0xBE;
            request[6] = 0xFA;
            request[7] = 0xFE;
            byte[] answer;
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 10000;
                udp.Send(request, request.Length, "localhost", int.Parse(args[0]));
                IPEndPoint server = null;
                answer = udp.Receive(ref server);
            }
            if (answer.Length != 52 || answer[4] != 0xFA || answer[6] != 0xBA)
            {
                Console.WriteLine("No MediaMVP server answered");
                return 1;
            }
            IPEndPoint gui = Server(answer, 24);
            Console.WriteLine("GUI " + gui);
            Console.WriteLine("Media " + Server(answer, 32));
            using (TcpClient client = new TcpClient())
            {
                client.Connect(gui);
                for (int i = 1; i < args.Length; i++)
                    client.GetStream().Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(int.Parse(args[i]))), 0, 4);
            }
            return 0;
        }

        /// <summary>
        /// The address and port at offset, in network byte order.
        /// </summary>
        private static IPEndPoint Server(byte[] packet, int offset)
        {
            byte[] address = new byte[4];
            Array.Copy(packet, offset, address, 0, 4);
            return new IPEndPoint(new IPAddress(address), packet[offset + 4] << 8 | packet[offset + 5]);
        }
    }
}
