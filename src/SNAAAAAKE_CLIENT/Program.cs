/*
 * Runs a console snake client. It asks for a one-character snake texture and a server endpoint,
 * connects over TCP, starts a background receive loop, sends the handshake and turns WASD presses
 * into facing messages. Every message is ASCII text of the form SMNP|kind|payload. A map message
 * redraws the screen. A refusal, a kick or a malformed message prints a reason and calls
 * Disconnect, which closes the client and sets the stop flag the key loop checks. Receive returns
 * to Main at its first await, so reading goes on while Main blocks on key presses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Snake_Multiplayer_Client
{
    class Program
    {
        static char snakeChar;

        static IPEndPoint serverAddress;
        static TcpClient client;
        static Map map;
        /// <summary>
        /// Set by Disconnect and by Receive when the connection is lost. The key loop checks it
        /// only after each key press returns.
        /// </summary>
        static bool stop = false;

        static void Main(string[] args)
        {
            Console.WriteLine("SNEJK MULTIPLEJER dla ubogich");
            Console.WriteLine(@"""Użyj WASD, aby się poruszać! 10/10"" - IGN");
            Console.WriteLine();
            ChooseCharacter();
            ChooseAddress();
            Console.WriteLine();
            if (Connect())
            {
                // Called before Handshake and not awaited: it runs until its first ReadAsync and
                // then returns, so the handshake and the key loop can go ahead.
                Receive();
                Handshake();
                while (!stop)
                {
                    // Comparing ConsoleKey names makes lowercase and uppercase letters match
                    // alike; any other key is ignored.
                    ConsoleKeyInfo input = Console.ReadKey(true);
                    if (input.Key.ToString() == "W")
                    {
                        // Facing codes 0 to 3 follow the key order W, D, S, A.
                        RegisterFacing(0);
                    }
                    else if (input.Key.ToString() == "D")
                    {
                        RegisterFacing(1);
                    }
                    else if (input.Key.ToString() == "S")
                    {
                        RegisterFacing(2);
                    }
                    else if (input.Key.ToString() == "A")
                    {
                        RegisterFacing(3);
                    }
                }
            }
            // Waits for Enter before exiting, and is also reached when Connect fails.
            Console.ReadLine();
        }

        static void ChooseCharacter()
        {
            string input;
            while (true)
            {
                Console.Write("Wybierz teksturkę węża: ");
                input = Console.ReadLine();
                // Empty input simply asks again without any message.
                if (input.Length == 0)
                {
                    continue;
                }
                else if (input.Length > 1)
                {
                    Console.WriteLine("Teksturka musi być jednoznakowa.");
                }
                else if (input == "*" || input == "#" || input == " " || input == "|")
                {
                    // '|' would split protocol fields and '#' is drawn as the map border, so these
                    // characters are refused as a texture.
                    Console.WriteLine("Ten znak jest zarezerwowany.");
                }
                else
                {
                    break;
                }
            }
            snakeChar = input[0];
        }

        static void ChooseAddress()
        {
            IPAddress address;
            int port;
            while (true)
            {
                Console.Write("Wpisz adres serwera (bez portu): ");
                string input = Console.ReadLine();
                if (input.Length == 0)
                {
                    continue;
                }
                try
                {
                    // IPAddress.Parse accepts only literal IPv4 or IPv6 addresses, so a host name
                    // fails with FormatException and the prompt repeats.
                    address = IPAddress.Parse(input);
                }
                catch (System.FormatException)
                {
                    Console.WriteLine("Nieprawidłowy adres.");
                    continue;
                }
                break;
            }
            while (true)
            {
                Console.Write("Wpisz port serwera (domyślny 25137): ");
                string input = Console.ReadLine();
                // Empty input picks the default port. Non-numeric text, values beyond int range
                // and numbers outside 1 to 65535 all ask again.
                if (input.Length == 0)
                {
                    Console.WriteLine("Wybrano port domyślny 25137.");
                    port = 25137;
                    break;
                }
                try
                {
                    port = Convert.ToInt32(input);
                    if (port < 1 || port > 65535)
                    {
                        Console.WriteLine("Nieprawidłowy port.");
                        continue;
                    }
                }
                catch (System.FormatException)
                {
                    Console.WriteLine("Nieprawidłowy port.");
                    continue;
                }
                catch (System.OverflowException)
                {
                    Console.WriteLine("Nieprawidłowy port.");
                    continue;
                }
                break;
            }
            serverAddress = new IPEndPoint(address, port);
        }

        /// <summary>
        /// Returns false when the TCP connect throws; Main then skips the game and only waits for
        /// Enter.
        /// </summary>
        static bool Connect()
        {
            Console.WriteLine("Łączenie z serwerem");
            client = new TcpClient();
            try
            {
                client.Connect(serverAddress);
            }
            catch (System.Net.Sockets.SocketException se)
            {
                Console.WriteLine("Nie można było nawiązać połączenia z serwerem: " + se.Message);
                return false;
            }
            return true;
        }

        static void Disconnect()
        {
            // Closing disposes the stream, so later use of it throws ObjectDisposedException,
            // which Receive and Send treat as a quiet disconnect.
            client.Close();
            stop = true;
        }

        static async void Receive()
        {
            NetworkStream stream = client.GetStream();
            // Text that has been received but not yet parsed. It is kept across reads, so a
            // message split over several reads is put back together.
            string pending = "";
            while (true)
            {
                try
                {
                    byte[] buffer = new byte[4096];
                    int received;
                    if ((received = await stream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                    {
                        pending += Encoding.ASCII.GetString(buffer, 0, received);
                        // a read may hold part of a map message or several of them: a map is "SMNP|map|" and 60 * 20 characters
                        while (pending.Length > 0)
                        {
                            // Pending text that is still a prefix of the header, such as SMNP|m,
                            // also counts as a map, so the loop waits for more data.
                            bool isMap = pending.StartsWith("SMNP|map|", StringComparison.Ordinal) || "SMNP|map|".StartsWith(pending, StringComparison.Ordinal);
                            if (isMap && pending.Length < 1209)
                            {
                                break;
                            }
                            // Example: 1500 buffered characters that start with a map parse the
                            // first 1209 and keep 291 for the next pass. Text that is not a map is
                            // parsed whole as one message, for example SMNP|kick|0.
                            int length = isMap ? 1209 : pending.Length;
                            ParseMessage(pending.Substring(0, length));
                            pending = pending.Substring(length);
                        }
                    }
                    else
                    {
                        // ReadAsync returning 0 means the server closed the connection.
                        Console.WriteLine("Błąd: utracono połączenie z serwerem");
                        stop = true;
                        break;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // we've been disconnected, don't display an error
                    break;
                }
                catch (System.IO.IOException)
                {
                    Console.WriteLine("Błąd: utracono połączenie z serwerem");
                    stop = true;
                    break;
                }
            }
        }

        static void Send(string message)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = Encoding.ASCII.GetBytes(message);
                // Only ObjectDisposedException is caught, so once the client is closed the message
                // is dropped.
                stream.Write(buffer, 0, buffer.Length);
            }
            catch (ObjectDisposedException)
            {
                // client has been disconnected already, don't send anything
            }
        }

        static void ParseMessage(string message)
        {
            string[] split = message.Split('|');
            // A message needs the header, a kind and a payload: SMNP|map with no third field
            // counts as a breach. Any fields after the third are ignored.
            if (split.Length < 3 || split[0] != "SMNP")
            {
                HandleProtocolBreach();
                return;
            }
            if (split[1] == "map")
            {
                HandleMapUpdate(split[2]);
                return;
            }
            else if (split[1] == "connectionrefused")
            {
                HandleRefusal(split[2]);
                return;
            }
            else if (split[1] == "kick")
            {
                HandleKick(split[2]);
                return;
            }
            else
            {
                HandleProtocolBreach();
                return;
            }
        }

        static void Handshake()
        {
            Console.WriteLine("Logowanie");
            // Sends the chosen texture as the payload, for example SMNP|handshake|@.
            Send("SMNP|handshake|" + snakeChar.ToString());
        }

        static void RegisterFacing(byte facing)
        {
            // The byte is appended as decimal text: facing 2 sends SMNP|facing|2.
            Send("SMNP|facing|" + facing);
        }

        static void HandleMapUpdate(string newMap)
        {
            // Each update replaces the whole map and redraws it with the player's own texture in
            // the side box.
            map = Map.FromString(newMap);
            map.Draw(snakeChar);
        }

        static void HandleKick(string reason)
        {
            Console.WriteLine("Błąd: zostałeś wyrzucony");
            // Code 0 (dead) and code 1 (protocol breach) get fixed texts; any other reason is
            // shown as received.
            if (reason == "0")
            {
                Console.WriteLine("Powód: nie żyjesz.");
            }
            else if (reason == "1")
            {
                Console.WriteLine("Powód: złamano protokół sieciowy. Jesteś pewien, że klient i serwer są tej samej wersji?");
            }
            else
            {
                Console.WriteLine("Powód: " + reason);
            }
            // Sets stop, so the key loop exits after the next key press.
            Disconnect();
        }

        static void HandleRefusal(string reason)
        {

            Console.WriteLine("Błąd: serwer odrzucił prośbę o zalogowanie");
            // Codes 0 to 2 cover an unsafe place to join, a texture already in use and a full
            // server; any other reason is printed as received.
            if (reason == "0")
            {
                Console.WriteLine("Powód: fizyczny stan mapy nie pozwala na bezpieczne dołączenie do gry. Spróbuj ponownie później.");
            }
            else if (reason == "1")
            {
                Console.WriteLine("Powód: ta tekstura węża jest już w użyciu. Wybierz inną teksturę.");
            }
            else if (reason == "2")
            {
                Console.WriteLine("Powód: przekroczono limit graczy. Spróbuj ponownie później.");
            }
            else
            {
                Console.WriteLine("Powód: " + reason);
            }
            Disconnect();
        }

        static void HandleProtocolBreach()
        {
            Console.WriteLine("Błąd: nastąpiło naruszenie protokołu sieciowego");
            Console.WriteLine("Czy jesteś pewien, że klient połączył się z oryginalnym serwerem?");
            // Reached for messages without the SMNP header, with fewer than three fields, or with
            // an unknown kind.
            Disconnect();
        }
    }
}
