/*
 * Runs the built client as a separate dotnet process in a fresh temporary folder and plays its
 * server by listening on loopback port 6969 and talking over the accepted socket. A background
 * task copies the client's standard output into a StringBuilder, and Expect polls that text from
 * the offset Seen, so each check only matches output that came after the previous match. Connect
 * must run before Sends, Shows or Receive, because they use the Server socket it sets. Dispose
 * kills the client if it is still running, closes the socket, stops the listener and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// Drives the built client as its user does, in a new empty folder, and plays the server's side
    /// on 127.0.0.1 port 6969. The tests share the port, so they stay in this one class and run one
    /// at a time.
    /// </summary>
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty working
        /// folder, and whatever the client saves there lasts only for that test.
        /// </summary>
        private string Folder = Directory.CreateTempSubdirectory().FullName;
        private TcpListener Listener;
        private Socket Server;
        private Process Client;
        private StringBuilder Output;
        /// <summary>
        /// Offset in Output just past the last match found by Expect; Start resets it to zero.
        /// </summary>
        private int Seen;

        //Start The Client And Answer Its Prompts
        private void Start(params string[] Answers)
        {
            ProcessStartInfo Info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Client.dll"));
            Info.WorkingDirectory = Folder;
            Info.RedirectStandardInput = true;
            Info.RedirectStandardOutput = true;
            Info.RedirectStandardError = true;
            Client = Process.Start(Info);
            // The local Text is captured by the reader task, so the reader of an earlier process
            // keeps filling its own builder and never writes into the new one.
            StringBuilder Text = Output = new StringBuilder();
            Seen = 0;
            StreamReader Reader = Client.StandardOutput;
            // Reads one character at a time rather than by line, because prompts such as "Enter
            // Your Name: " end without a newline.
            Task.Run(() => { int Char; while ((Char = Reader.Read()) != -1) { lock (Text) { Text.Append((char)Char); } } });
            // All answers are written at once and wait in the pipe until the client reads them:
            // first the name, then the server IP.
            foreach (string Answer in Answers) { Client.StandardInput.WriteLine(Answer); }
        }

        //Wait For Text After What Was Already Seen
        private void Expect(string Expected)
        {
            Stopwatch Timer = Stopwatch.StartNew();
            while (true)
            {
                lock (Output)
                {
                    // For example, with Output "abcXabcX" and Seen 0, Expect("X") finds index 3
                    // and sets Seen to 4, so the next Expect("X") has to find the second X at 7.
                    int Index = Output.ToString().IndexOf(Expected, Seen, StringComparison.Ordinal);
                    if (Index >= 0) { Seen = (Index + Expected.Length); return; }
                    if (Timer.ElapsedMilliseconds > 10000) { Assert.Fail("Expected \"" + Expected + "\" in:\n" + Output); }
                }
                // Sleeps outside the lock so the reader task can append in the meantime.
                Thread.Sleep(20);
            }
        }

        //Start A Named Client And Accept It, Checking Its Name Frame
        private void Connect()
        {
            // The listener starts before the client is launched, so its connection attempt is
            // queued in the backlog and not refused.
            Listener = new TcpListener(IPAddress.Loopback, 6969);
            Listener.Start();
            Start("alice", "127.0.0.1");
            Task<Socket> Accepting = Listener.AcceptSocketAsync();
            Assert.True(Accepting.Wait(10000), "The client did not connect.");
            Server = Accepting.Result;
            // Makes Receive throw after 10 seconds instead of hanging when no frame comes.
            Server.ReceiveTimeout = 10000;
            Assert.Equal("CI,alice,", Receive());
        }

        private string Receive()
        {
            byte[] Buffer = new byte[4096];
            // Takes one Receive as one whole frame, just as the server does, and gives an empty
            // string once the client has closed its side.
            return Encoding.UTF8.GetString(Buffer, 0, Server.Receive(Buffer));
        }

        //Type A Line And Check The Frame That Reaches The Server
        private void Sends(string Line, string Frame)
        {
            Client.StandardInput.WriteLine(Line);
            Assert.Equal(Frame, Receive());
        }

        //Send A Frame And Wait For What The Client Shows
        private void Shows(string Frame, string Text)
        {
            Server.Send(Encoding.UTF8.GetBytes(Frame));
            Expect(Text);
        }

        private void ExitsWithZero()
        {
            Assert.True(Client.WaitForExit(10000), "The client did not exit.");
            Assert.Equal(0, Client.ExitCode);
        }

        [Fact]
        public void FirstRunSendsNameChatAndCommands()
        {
            Connect();
            Expect("Enter Your Name: ");
            Sends("hello", "NM,hello,");
            // A blank line must send no frame: the next Receive has to return exactly the /help
            // frame.
            Client.StandardInput.WriteLine("");
            Expect("Blank Strings Are Not Permitted.");
            Sends("/help", "IN,/help,,");
            Sends("/kick bob", "IN,/kick,bob,,");
            // The first word becomes the command, the second word becomes its own field, and the
            // rest stays one field with its spaces, all followed by an empty field.
            Sends("/ban bob for spam and for trolling", "IN,/ban,bob,for spam and for trolling,,");
        }

        [Fact]
        public void ShowsWhatTheServerSends()
        {
            Connect();
            Shows("NM,hi,", "[Server] hi");
            // Checks that non-ASCII text survives the UTF-8 encoding on both sides.
            Shows("NM,café,", "[Server] café");
            Shows("IN,ClearClientLocal,", "[Server] Cleared The Screen.");
            Shows("IN,ClearClientGlobal,bob,", "[bob] Cleared All Screens.");
            Shows("IN,SendFile,bob,", "[bob] Would Like To Send You A File. Accept It By Typing /receivefile accept.");
            Shows("IN,Bogus,", "Server Issued Invalid Instruction: Bogus.");
            Shows("XX,junk,", "Server Issued Invalid Message Type.");
        }

        [Fact]
        public void KillClientExitsAndTheNameIsKept()
        {
            Connect();
            Server.Send(Encoding.UTF8.GetBytes("IN,KillClient,"));
            ExitsWithZero();
            // Starts again in the same folder with no answers, so the greeting can only come from
            // the name the first run kept.
            Start();
            Expect("Welcome Back, alice.");
            // Searches all of the output, not just what follows Seen.
            Assert.DoesNotContain("Enter Your Name", Output.ToString());
        }

        [Fact]
        public void ServerClosingDisconnects()
        {
            Connect();
            Server.Close();
            Expect("Disconnected.");
            ExitsWithZero();
        }

        [Fact]
        public void BadIpAndNoServerAreReported()
        {
            // No listener exists in this test, so the second run finds nothing on port 6969.
            Start("alice", "not-an-ip");
            Expect("Invalid Server IP, Press Any Key To Exit...");
            Start("alice", "127.0.0.1");
            Expect("Server Connection Failed, Press Any Key To Exit...");
        }

        public void Dispose()
        {
            if (!Client.HasExited) { Client.Kill(); }
            Server?.Close();
            Listener?.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
