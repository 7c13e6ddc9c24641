/*
 * Holds the fields of one received message, which ReceiveMessage fills in.
 */
using System;

namespace Client
{
    public class ClientInfo
    {
        public Program.MessageType Type;
        public string Message;
        public string Argument;
        public string FileName;
    }
}
