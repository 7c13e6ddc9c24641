// A stand-in for the chat server that the client connects to, which can't be had: it listens on
// port 6969, reads each client's frames and answers only what the client sends and handles.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server
{
    public class Program
    {
        //Connected Clients And Their Names
        private static Dictionary<Socket, string> Clients = new Dictionary<Socket, string>();

        //Main
        public static void Main()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 6969);
            Listener.Start();
            Console.WriteLine("Server Listening On 127.0.0.1 At Port 6969, Press Ctrl+C To Stop.");

            while (true)
            {
                Socket Client = Listener.AcceptSocket();
                lock (Clients) { Clients[Client] = "null"; }
                Task.Run(() => ReadClient(Client));
            }
        }

        //Read One Client's Frames, One Receive Per Frame
        public static void ReadClient(Socket Client)
        {
            byte[] Buffer = new byte[Client.ReceiveBufferSize];
            try
            {
                int Count;
                while ((Count = Client.Receive(Buffer)) > 0)
                {
                    string Frame = Encoding.UTF8.GetString(Buffer, 0, Count);
                    Console.WriteLine(Frame);
                    lock (Clients) { HandleFrame(Client, Frame.Split(',')); }
                }
            }
            catch { }

            //Drop The Client
            lock (Clients) { Clients.Remove(Client); }
            Client.Close();
            Console.WriteLine("A Client Disconnected.");
        }

        //Answer One Frame
        public static void HandleFrame(Socket Sender, string[] Fields)
        {
            string Name = Clients[Sender];

            switch (Fields[0])
            {
                case "CI":
                    Clients[Sender] = Fields[1];
                    break;

                case "NM":
                    foreach (Socket Client in Clients.Keys) { if (Client != Sender) { Send(Client, ("NM," + Name + ": " + Fields[1] + ",")); } }
                    break;

                case "IN":
                    switch (Fields[1])
                    {
                        case "/help":
                            Send(Sender, "NM,Commands: /help /kick <name> /clear /clearall /sendfile <name>,");
                            break;

                        case "/kick":
                            foreach (Socket Client in Clients.Keys) { if (Clients[Client] == Fields[2]) { Send(Client, "IN,KillClient,,"); } }
                            break;

                        case "/clear":
                            Send(Sender, "IN,ClearClientLocal,,");
                            break;

                        case "/clearall":
                            foreach (Socket Client in Clients.Keys) { Send(Client, ("IN,ClearClientGlobal," + Name + ",")); }
                            break;

                        case "/sendfile":
                            foreach (Socket Client in Clients.Keys) { if (Clients[Client] == Fields[2]) { Send(Client, ("IN,SendFile," + Name + ",")); } }
                            break;

                        default:
                            Send(Sender, ("NM,Unknown Command: " + Fields[1] + ","));
                            break;
                    }
                    break;
            }
        }

        //Send One Frame
        public static void Send(Socket Client, string Frame)
        {
            try { Client.Send(Encoding.UTF8.GetBytes(Frame)); }
            catch { }
        }
    }
}
