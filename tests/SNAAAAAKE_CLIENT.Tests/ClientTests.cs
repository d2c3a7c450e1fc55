/*
 * Xunit tests that run the built client through Player and act as its server. Each test gets a
 * fresh client process and a listener on a free loopback port, answers the prompts, takes the
 * client's handshake, then writes SMNP messages and checks the screen or what the client sends
 * back. See only matches text after the previous match, so the order of See calls is part of every
 * check.
 */
using System.Text;
using System.Threading;
using Xunit;

namespace Snake_Multiplayer_Client.Tests
{
    public class ClientTests
    {
        [Fact]
        public void AsksAgainForATextureAndAnAddressUntilTheyAreValidThenLogsIn()
        {
            using Player player = new Player();
            // An empty answer and a two-character answer are both turned down, and '#' is refused
            // even though it is one character; '#' is also the wall character in the map test
            // below.
            player.Answer("Wybierz teksturkę węża: ", "");
            player.Answer("Wybierz teksturkę węża: ", "ab");
            player.Answer("Teksturka musi być jednoznakowa.", "#");
            player.Answer("Ten znak jest zarezerwowany.", "@");
            // "abc" must fail as an address; the port must fail for "x" (not a number) and for
            // 70000 (above 65535, the largest TCP port).
            player.Answer("Wpisz adres serwera (bez portu): ", "abc");
            player.Answer("Nieprawidłowy adres.", "127.0.0.1");
            player.Answer("Wpisz port serwera (domyślny 25137): ", "x");
            player.Answer("Nieprawidłowy port.", "70000");
            // Only the listener's real port lets the client connect, so Accept can receive the
            // handshake.
            player.Answer("Nieprawidłowy port.", player.Port.ToString());
            player.See("Łączenie z serwerem");
            player.See("Logowanie");
            player.Accept();
        }

        [Fact]
        public void DrawsTheMapAndSendsTheFacingOfEachKey()
        {
            using Player player = new Player();
            player.Join();
            // The map is 60 '#' for the top row plus 19 rows of '#' and 59 characters each: 60 +
            // 19 × 60 = 1200 characters, row after row.
            StringBuilder map = new StringBuilder(new string('#', 60));
            for (int y = 1; y < 20; y++)
            {
                map.Append('#').Append((y == 10 ? "  *  %%%" : "").PadRight(59));
            }
            // This is row 10's 60 map characters, followed by the text the client draws to their
            // right, which holds '#' marks and the player's '@'.
            string row = "#  *  %%%".PadRight(60) + "#     #  @  #";
            player.Send("SMNP|map|" + map);
            player.See(row);
            // one map over two reads, then two maps in one read
            player.Send("SMNP|map|" + map.ToString(0, 600));
            Thread.Sleep(200);
            player.Send(map.ToString(600, 600) + "SMNP|map|" + map);
            // See starts after its last match, so these two calls need two more drawings of the
            // row, not the first one again.
            player.See(row);
            player.See(row);
            // The five keys give only four messages, so 'x' must send nothing. Each message is 13
            // characters, and 4 × 13 = 52.
            player.Type("wxdsa");
            Assert.Equal("SMNP|facing|0SMNP|facing|1SMNP|facing|2SMNP|facing|3", player.Read(52));
        }

        [Theory]
        [InlineData("SMNP|connectionrefused|0", "odrzucił prośbę", "Powód: fizyczny stan mapy nie pozwala na bezpieczne dołączenie do gry.")]
        [InlineData("SMNP|connectionrefused|1", "odrzucił prośbę", "Powód: ta tekstura węża jest już w użyciu.")]
        [InlineData("SMNP|connectionrefused|2", "odrzucił prośbę", "Powód: przekroczono limit graczy.")]
        [InlineData("SMNP|connectionrefused|9", "odrzucił prośbę", "Powód: 9")]
        [InlineData("SMNP|kick|0", "zostałeś wyrzucony", "Powód: nie żyjesz.")]
        [InlineData("SMNP|kick|1", "zostałeś wyrzucony", "Powód: złamano protokół sieciowy.")]
        [InlineData("SMNP|kick|x", "zostałeś wyrzucony", "Powód: x")]
        public void ShowsWhyTheServerRefusedOrKickedItAndDisconnects(string message, string error, string reason)
        {
            using Player player = new Player();
            player.Join();
            player.Send(message);
            player.See(error);
            player.See(reason);
            // Read returns "" only when the client closes the connection without sending anything.
            // This proves it disconnected after showing the reason.
            Assert.Equal("", player.Read(1));
        }

        /// <summary>
        /// The cases are a wrong prefix, an unknown command, and a kick with no reason field.
        /// </summary>
        [Theory]
        [InlineData("HELLO|map|x")]
        [InlineData("SMNP|chat|x")]
        [InlineData("SMNP|kick")]
        public void DisconnectsOnAProtocolBreach(string message)
        {
            using Player player = new Player();
            player.Join();
            player.Send(message);
            player.See("Błąd: nastąpiło naruszenie protokołu sieciowego");
            Assert.Equal("", player.Read(1));
            player.Leave();
        }

        [Fact]
        public void ReportsAConnectionTheServerCloses()
        {
            using Player player = new Player();
            player.Join();
            player.CloseConnection();
            player.See("Błąd: utracono połączenie z serwerem");
            player.Leave();
        }

        [Fact]
        public void ReportsAServerItCannotReachAndExitsOnEnter()
        {
            using Player player = new Player();
            // The listener is stopped before the client tries to connect, so the connection is
            // refused.
            player.Server.Stop();
            player.Answer("Wybierz teksturkę węża: ", "@");
            player.Answer("Wpisz adres serwera (bez portu): ", "127.0.0.1");
            player.Answer("Wpisz port serwera (domyślny 25137): ", player.Port.ToString());
            player.Answer("Nie można było nawiązać połączenia z serwerem: ", "");
            player.Leave();
        }
    }
}
