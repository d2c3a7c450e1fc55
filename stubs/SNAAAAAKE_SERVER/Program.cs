// A plain stand-in for the game's own server, which can't be had here: it speaks SMNP as the client
// expects it, so that the client can be started and played. It is not the game's server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Snake_Multiplayer_Server
{
    class Player
    {
        public TcpClient Client;
        public char Texture;
        public int Facing = 1;
        public List<int[]> Body = new List<int[]>();
    }

    class Program
    {
        static readonly int[] stepX = { 0, 1, 0, -1 };
        static readonly int[] stepY = { -1, 0, 1, 0 };
        static List<Player> players = new List<Player>();
        static object gate = new object();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? Convert.ToInt32(args[0]) : 25137;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Serwer zastępczy nasłuchuje na 127.0.0.1:" + port);
            new Thread(Tick).Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            Player player = null;
            byte[] buffer = new byte[4096];
            try
            {
                int received;
                while ((received = client.GetStream().Read(buffer, 0, buffer.Length)) != 0)
                {
                    string[] messages = Encoding.ASCII.GetString(buffer, 0, received).Split("SMNP|");
                    lock (gate)
                    {
                        bool kept = messages[0] == "";
                        for (int i = 1; kept && i < messages.Length; i++)
                        {
                            kept = Handle(client, ref player, messages[i].Split('|'));
                        }
                        if (!kept)
                        {
                            players.Remove(player);
                            Send(client, "SMNP|kick|1");
                        }
                        if (!kept || player == null)
                        {
                            client.Close();
                            return;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (gate)
            {
                players.Remove(player);
            }
            client.Close();
        }

        // false when the message breaks the protocol
        static bool Handle(TcpClient client, ref Player player, string[] split)
        {
            if (split.Length != 2 || split[1].Length != 1)
            {
                return false;
            }
            if (player == null && split[0] == "handshake")
            {
                player = Join(client, split[1][0]);
                return true;
            }
            if (player != null && split[0] == "facing" && split[1][0] >= '0' && split[1][0] <= '3')
            {
                player.Facing = split[1][0] - '0';
                return true;
            }
            return false;
        }

        static Player Join(TcpClient client, char texture)
        {
            string refusal = "0";
            if (players.Exists(p => p.Texture == texture))
            {
                refusal = "1";
            }
            else if (players.Count >= 4)
            {
                refusal = "2";
            }
            else
            {
                char[] map = Map();
                for (int y = 2; y < 20; y += 4)
                {
                    if (new string(map, y * 60 + 1, 59).Trim() == "")
                    {
                        Player player = new Player { Client = client, Texture = texture };
                        for (int x = 3; x > 0; x--)
                        {
                            player.Body.Add(new int[] { x, y });
                        }
                        players.Add(player);
                        return player;
                    }
                }
            }
            Send(client, "SMNP|connectionrefused|" + refusal);
            return null;
        }

        // 60 columns by 20 rows, row after row; the client draws the right and bottom walls
        static char[] Map()
        {
            char[] map = new char[1200];
            for (int i = 0; i < map.Length; i++)
            {
                map[i] = i < 60 || i % 60 == 0 ? '#' : ' ';
            }
            foreach (Player player in players)
            {
                foreach (int[] part in player.Body)
                {
                    map[part[1] * 60 + part[0]] = player.Texture;
                }
            }
            return map;
        }

        static void Tick()
        {
            while (true)
            {
                Thread.Sleep(200);
                lock (gate)
                {
                    foreach (Player player in players.ToArray())
                    {
                        int x = player.Body[0][0] + stepX[player.Facing];
                        int y = player.Body[0][1] + stepY[player.Facing];
                        if (x > 59 || y > 19 || Map()[y * 60 + x] != ' ')
                        {
                            players.Remove(player);
                            Send(player.Client, "SMNP|kick|0");
                            player.Client.Close();
                            continue;
                        }
                        player.Body.Insert(0, new int[] { x, y });
                        player.Body.RemoveAt(player.Body.Count - 1);
                    }
                    string map = "SMNP|map|" + new string(Map());
                    foreach (Player player in players)
                    {
                        Send(player.Client, map);
                    }
                }
            }
        }

        static void Send(TcpClient client, string message)
        {
            try
            {
                byte[] buffer = Encoding.ASCII.GetBytes(message);
                client.GetStream().Write(buffer, 0, buffer.Length);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
