/*
 * Starts the real client as a child process and plays its server over loopback. The constructor
 * opens a listener on a free port, launches the client's dll under `script` so it has a terminal,
 * and copies its output into a shared buffer on a background thread. Tests wait for prompts with
 * See and Answer and take the client's connection with Accept. Send and Read use the connection,
 * so they need Accept first. Dispose kills the process and closes both sockets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Snake_Multiplayer_Client.Tests
{
    // The built client, run under a pseudo-terminal as a player runs it; the test plays its server.
    sealed class Player : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, so tests can run side by side.
        /// </summary>
        public readonly TcpListener Server = new TcpListener(IPAddress.Loopback, 0);
        public readonly int Port;
        NetworkStream connection;
        readonly Process process;
        readonly StringBuilder screen = new StringBuilder();
        int seen;

        public Player()
        {
            Server.Start();
            // The chosen port is known only after Start. Tests type it into the client's port
            // prompt.
            Port = ((IPEndPoint)Server.LocalEndpoint).Port;
            string client = Path.Combine(AppContext.BaseDirectory, "SNAAAAAKE_CLIENT.dll");
            // `script` gives the client a pseudo-terminal: -q keeps it quiet, -f flushes output at
            // once, -e passes on the child's exit code, -c runs the command, and /dev/null
            // discards the typescript.
            ProcessStartInfo start = new ProcessStartInfo("script", new[] { "-qfec", "dotnet \"" + client + "\"", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            process = Process.Start(start);
            new Thread(() =>
            {
                int c;
                // Output is read one character at a time, so prompts that end without a newline
                // reach the buffer at once. The lock is shared with See.
                while ((c = process.StandardOutput.Read()) >= 0)
                {
                    lock (screen)
                    {
                        screen.Append((char)c);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Type(string keys)
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        // waits until the screen shows the text, after all that was seen before
        public void See(string text)
        {
            // 200 tries with 100 ms pauses give the client about 20 seconds.
            for (int wait = 0; wait < 200; wait++)
            {
                lock (screen)
                {
                    int at = screen.ToString().IndexOf(text, seen, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        seen = at + text.Length;
                        return;
                    }
                }
                Thread.Sleep(100);
            }
            lock (screen)
            {
                // The failure message shows only the output after the last match, which is where
                // the text was expected.
                Assert.Fail("Not on the screen: " + text + "\n" + screen.ToString(seen, screen.Length - seen));
            }
        }

        public void Answer(string prompt, string line)
        {
            See(prompt);
            // A terminal sends a carriage return for Enter.
            Type(line + "\r");
        }

        public void Join()
        {
            Answer("Wybierz teksturkę węża: ", "@");
            Answer("Wpisz adres serwera (bez portu): ", "127.0.0.1");
            Answer("Wpisz port serwera (domyślny 25137): ", Port.ToString());
            Accept();
        }

        public void Accept()
        {
            connection = Server.AcceptTcpClient().GetStream();
            // Without this timeout, a client that goes silent would make Read block forever. With
            // it, the read throws after 20 seconds.
            connection.ReadTimeout = 20000;
            // "SMNP|handshake|@" is 16 characters. The client must send it first, with the texture
            // typed at the prompt.
            Assert.Equal("SMNP|handshake|@", Read(16));
        }

        public void Send(string message)
        {
            byte[] buffer = Encoding.ASCII.GetBytes(message);
            connection.Write(buffer, 0, buffer.Length);
        }

        // what the client sent, until it holds at least length characters or the client closes the connection
        public string Read(int length)
        {
            string sent = "";
            byte[] buffer = new byte[4096];
            int received = 1;
            // Read from the connection returns 0 once the client closes. The result may be longer
            // than length when data arrives together.
            while (sent.Length < length && (received = connection.Read(buffer, 0, buffer.Length)) != 0)
            {
                sent += Encoding.ASCII.GetString(buffer, 0, received);
            }
            return sent;
        }

        public void CloseConnection()
        {
            connection.Close();
        }

        // after a disconnect the client waits for one key, then Enter
        public void Leave()
        {
            Type("q");
            Type("\r");
            Assert.True(process.WaitForExit(20000), "the client did not exit");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree, so the dotnet child of `script` goes too. The
            // connection stays null in tests that never reach Accept.
            process.Kill(true);
            connection?.Dispose();
            Server.Stop();
        }
    }
}
