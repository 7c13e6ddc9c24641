/*
 * A console chat client that loads a saved name from an ini file, asks for a server IP, connects
 * over TCP and then runs two loops at once. Main reads typed lines and sends them, while a
 * background task started by ConnectToServer receives server messages and acts on them. Both loops
 * share the static Client socket and ClientName. Messages travel as UTF-8 text, with fields
 * separated by commas and a two-letter type prefix in front. A bad IP, a failed connect, a
 * disconnect and a server kill order each save the name before exiting.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace Client
{
    public class Program
    {
        //Client details
        public static string VersionText = "Version 1.0.3";
        /// <summary>
        /// Server port; Main passes it to ConnectToServer.
        /// </summary>
        private static int PortNumber = 6969;
        /// <summary>
        /// The literal text "null" marks that no name is known yet, which makes Main prompt for
        /// one; it is also the default written to a new config file.
        /// </summary>
        private static string ClientName = "null";

        //Default Directories
        private static string SettingsDirBase = ("C:\\Users\\" + Environment.UserName + "\\Documents\\CyroNor\\");
        /// <summary>
        /// Nested inside SettingsDirBase, which is why LoadSettings creates the base directory
        /// first.
        /// </summary>
        private static string SettingsDir = ("C:\\Users\\" + Environment.UserName + "\\Documents\\CyroNor\\BelrerelNet\\");
        
        //Client Socket
        private static Socket Client;

        //Client EndPoint
        private static IPEndPoint endPoint;

        //Server IP Address
        private static IPAddress ServerIP;

        //An enum to hold some types of messages
        public enum MessageType
        {
            /// <summary>
            /// Each value selects a prefix in SendMessage: Normal sends NM, Instruction IN,
            /// ClientInfo CI, and Unknown falls through to UN; ReceiveMessage sets Unknown for any
            /// prefix other than IN or NM.
            /// </summary>
            Normal,
            Instruction,
            Unknown,
            ClientInfo
        }

        public static void LoadSettings()
        {
            if (!Directory.Exists(SettingsDirBase)) { Directory.CreateDirectory(SettingsDirBase); }
            if (!Directory.Exists(SettingsDir)) { Directory.CreateDirectory(SettingsDir); }
            // With no config file, a default one is written and ClientName stays "null", so the
            // first run always asks for a name.
            if (!File.Exists(SettingsDir + "ClientConfig.ini")) { SaveSettings(true); return; }

            string[] Settings = File.ReadAllLines(SettingsDir + "ClientConfig.ini");
            // Only the first line is read, and the name is the text after the first '=' up to any
            // next '='; for "ClientName=Sam" this gives "Sam". An empty file, or a first line
            // without '=', makes this indexing throw.
            string[] NameSplit = Settings[0].Split('=');

            ClientName = NameSplit[1];
        }

        public static void SaveSettings(bool DoDefaults)
        {
            // Defaults write the "null" placeholder; otherwise the current name is stored, so the
            // next start greets it instead of prompting.
            if (DoDefaults) { File.WriteAllText(SettingsDir + "ClientConfig.ini", "ClientName=null"); return; }

            File.WriteAllText(SettingsDir + "ClientConfig.ini", "ClientName=" + ClientName);
        }

        //Main
        public static void Main()
        {
            // Settings must load before the name check below, since ClientName is only filled from
            // the file here.
            LoadSettings();
            Console.Title = ("BelrerelNet Client, " + VersionText);

            // Prompt Client Name
            if (ClientName == "null")
            {
                Console.Write("Enter Your Name: ");
                ClientName = Console.ReadLine();
            }
            else { Console.WriteLine("Welcome Back, " + ClientName + "."); }

            Console.Write("Enter Server IP: ");
            string IP = Console.ReadLine();
            Console.WriteLine("Warning! File Transfers Are Not Currently Implemented.");

            // Create Socket
            Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // Only a literal IP address is accepted; a host name fails to parse and ends the
                // program.
                ServerIP = IPAddress.Parse(IP);
            }

            catch (Exception)
            {
                Console.WriteLine("Invalid Server IP, Press Any Key To Exit...");
                Console.ReadKey();
                // The name typed above is saved even though no connection is made.
                SaveSettings(false);
                Environment.Exit(0);
            }

            //Create Server Endpoint
            endPoint = new IPEndPoint(ServerIP, PortNumber);

            //Connect To Server
            ConnectToServer(ServerIP, PortNumber);

            //Chat
            while (Client.Connected == true)
            {
                string ToBeSent = Console.ReadLine();
                // The end of input ends the chat.
                if (ToBeSent == null) { break; }
                if (ToBeSent.Length >= 1)
                {
                    // A leading slash marks a command; SendMessage splits an instruction into
                    // words but sends a normal line whole.
                    if (ToBeSent[0] == '/') { SendMessage(ToBeSent, MessageType.Instruction, ""); }
                    else { SendMessage(ToBeSent, MessageType.Normal, ""); }
                }
                else { Console.WriteLine("Blank Strings Are Not Permitted."); }
            }
        }

        //Connect To Server
        public static void ConnectToServer(IPAddress IP, int PortNumber)
        {
            IPEndPoint endPoint = new IPEndPoint(IP, PortNumber);
            Console.WriteLine("Connecting To Server: " + IP + " At Port " + PortNumber + "...");
            try
            {
                Client.Connect(endPoint);
                Console.WriteLine("Server Connection Succeeded, Type /help For Help.");
                // The name is sent straight after connecting, before the receive task starts and
                // before any typed line.
                SendMessage("", MessageType.ClientInfo, "");

                //Create new task waiting for messages
                Task WaitingForMessages = new Task(WaitForMessages);

                // The receive loop runs on a separate task so Main's thread stays free to read
                // console input; both use the same socket.
                WaitingForMessages.Start();
            }
            catch
            {
                Console.WriteLine("Server Connection Failed, Press Any Key To Exit...");
                Console.ReadKey();
                SaveSettings(false);
                Environment.Exit(0);
            }
        }

        //Communication Methods
        public static void SendMessage(string Message, MessageType Type, string FileName)
        {
            // The trailing comma closes the last field; the prefix is added per type below.
            string Output = (Message + ",");

            // Words is used only for instructions, and the trailing comma stays attached to the
            // last word.
            string[] Words = Output.Split(' ');

            byte[] Buffer;

            switch (Type)
            {
                case MessageType.Normal:

                    Output = ("NM," + Output);

                    Buffer = Encoding.UTF8.GetBytes(Output);
                    break;

                case MessageType.ClientInfo:

                    // The message text is ignored here; only the name is sent.
                    Output = ("CI," + ClientName + ",");

                    Buffer = Encoding.UTF8.GetBytes(Output);
                    break;

                case MessageType.Instruction:

                    int WordCount = Words.Length;

                    switch (WordCount)
                    {
                        //No Args
                        case 1:
                            // For "/help" the split gives one word, "/help,", so the result is
                            // "IN,/help," and, after the comma added below, "IN,/help,,".
                            Output = ("IN," + Words[0]);
                            break;

                        //1 Arg
                        case 2:
                            Output = ("IN," + Words[0] + "," + Words[1]);
                            break;

                        //2 Args
                        case 3:
                            Output = ("IN," + Words[0] + "," + Words[1] + "," + Words[2]);
                            break;

                        //More Args (Ban Reason)
                        default:

                            // Example: "/ban bob spamming a lot" splits into five words and gives
                            // "IN,/ban,bob,spamming" here. The loop then adds " a" and " lot,", so
                            // the frame ends "IN,/ban,bob,spamming a lot,,". Because the tail is
                            // joined with spaces, it stays one comma-separated field.
                            Output = ("IN," + Words[0] + "," + Words[1] + "," + Words[2]);

                            //Run the Argument Assign Loop
                            for (int Index = 3; Index < Words.Length; Index++)
                            {
                                // Words after the first three are appended to the last argument.
                                if (Words[Index].Contains(" ")) { break; }
                                Output = (Output + " " + Words[Index]);
                            }

                            break;
                    }

                    Output = (Output + ",");

                    Buffer = Encoding.UTF8.GetBytes(Output);
                    break;

                default:

                    Output = ("UN," + Output);

                    Buffer = Encoding.UTF8.GetBytes(Output);
                    break;
            }

            Client.Send(Buffer);
        }

        //Receive Message
        public static ClientInfo ReceiveMessage(ClientInfo Info)
        {
            // One Receive call is treated as one whole message.
            byte[] Buffer = new byte[Client.ReceiveBufferSize];
            // A receive of nothing means the server closed the connection.
            if (Client.Receive(Buffer, 0, Buffer.Length, SocketFlags.None) == 0) { throw new SocketException(); }

            // Fields are split on commas, with the first being the type prefix; for "NM,hello,"
            // this yields "NM", "hello" and the remainder.
            string[] Preliminary = Encoding.UTF8.GetString(Buffer, 0, Buffer.Length).Split(',');

            switch (Preliminary[0])
            {
                case "IN":

                    Console.WriteLine("Received Instruction, Processing...");

                    Info.Type = MessageType.Instruction;

                    // Missing fields throw out of range and are ignored. Because WaitForMessages
                    // reuses one Info object, any field not reached keeps its value from an
                    // earlier message.
                    try
                    {
                        Info.Message = Preliminary[1];
                        Info.Argument = Preliminary[2];
                        Info.FileName = Preliminary[3];
                    }
                    catch (Exception) { }

                    break;

                case "NM":
                    Info.Type = MessageType.Normal;
                    Info.Message = Preliminary[1];
                    break;

                default:
                    Info.Type = MessageType.Unknown;
                    break;
            }

            return Info;
        }

        //Wait For Messages
        public static void WaitForMessages()
        {
            // A single object is filled in place by every ReceiveMessage call.
            ClientInfo Info = new ClientInfo();
            try
            {
                while (true)
                {
                    ReceiveMessage(Info);

                    switch (Info.Type)
                    {
                        case MessageType.Normal:
                            Console.WriteLine("[Server] " + Info.Message);
                            break;

                        case MessageType.Instruction:
                            switch (Info.Message)
                            {
                                // Exiting here skips the catch below, so this branch saves the
                                // name itself first.
                                case "KillClient":
                                    SaveSettings(false);
                                    Environment.Exit(0);
                                    break;

                                case "ClearClientLocal":
                                    Console.Clear(); Console.WriteLine("[Server] Cleared The Screen.");
                                    break;

                                case "ClearClientGlobal":
                                    // Argument carries the name of whoever issued the clear.
                                    Console.Clear(); Console.WriteLine("[" + Info.Argument + "] Cleared All Screens.");
                                    break;

                                case "SendFile":
                                    Console.WriteLine("[" + Info.Argument + "] Would Like To Send You A File. Accept It By Typing /receivefile accept.");
                                    Console.WriteLine("Or Dismiss It By Typing /receivefile dismiss.");
                                    break;

                                case "FilePickup":

                                    break;

                                default:
                                    Console.WriteLine("Server Issued Invalid Instruction: " + Info.Message + ".");
                                    break;
                            }
                            break;

                        default:
                            Console.WriteLine("Server Issued Invalid Message Type.");
                            break;
                    }
                }
            }
            catch
            {
                // Any exception in the loop, including the SocketException thrown when Receive
                // returns zero, ends the process here after saving the name.
                Console.WriteLine("Disconnected.");
                SaveSettings(false);
                Environment.Exit(0);
            }
        }
    }
}
