// A plain stand-in for the bridge that drives the NXT robot: it only shows what it receives.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Bridge
{
    static class Program
    {
        const string Start = "xbox360;";

        /// <summary>
        /// Listens on localhost:3000 and prints each message of one connection after another.
        /// </summary>
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 3000);
            listener.Start();
            Console.WriteLine("listening on localhost:3000");
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("connected");
                    NetworkStream stream = client.GetStream();
                    byte[] ba = new byte[1024];
                    string received = "";
                    int count;
                    while ((count = stream.Read(ba, 0, ba.Length)) > 0)
                    {
                        received += Encoding.ASCII.GetString(ba, 0, count);
                        // The messages have no delimiter: one is complete when the next one begins.
                        int next;
                        while ((next = received.IndexOf(Start, 1)) > 0)
                        {
                            show(received.Substring(0, next));
                            received = received.Substring(next);
                        }
                    }
                    if (received.Length > 0)
                        show(received);
                    Console.WriteLine("disconnected");
                }
            }
        }

        static void show(string message)
        {
            string[] parts = message.Split(';');
            Console.WriteLine("speed " + parts[1] + " steer " + parts[2]);
        }
    }
}
