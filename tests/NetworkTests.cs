/*
 * End-to-end checks of the mod's networking, each run once inside a fresh load made by
 * Mod.Isolate. This process plays one player through the example's typed commands, and Peer
 * processes play the others over loopback TCP. Both sides share the master-server folder that
 * Mod.Start sets. Waits go through Mod.Until, which runs frames until the text is drawn. A Peer's
 * Shows keeps this side's frames going until the peer draws the text, so a missing message shows
 * up as a "timed out waiting" failure, not a false assert.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Valrara.Multiplayer;
using Xunit;

namespace Valrara.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void HostRefusesBannedNameAndBusyPortThenRegistersAndShowsTheLobby()
        {
            // In the default load context Isolate runs this same method again inside a fresh load
            // and returns true, so this outer call ends here; inside the fresh load it returns
            // false and the body below runs.
            if (Mod.Isolate(this, nameof(HostRefusesBannedNameAndBusyPortThenRegistersAndShowsTheLobby))) return;
            Mod.Start();
            int port = Peer.FreePort();
            // The test expects this game name to be refused before any port is opened.
            Mod.Do("click Valrara Multiplayer", "field 0 Alice", "click Host", "field 0 Vodka party", "click Host");
            Assert.True(Mod.Shows("[box] Your game name contains banned word."));

            // Holding the chosen port on every address makes the mod's bind fail. The listener
            // stops only after the Do below has run its frames, so the retry further down can bind
            // the same port.
            TcpListener busy = new TcpListener(IPAddress.Any, port);
            busy.Start();
            Mod.Do("field 0 Sunny raft", "field 1 secret", "field 2 " + port, "click Host");
            busy.Stop();
            Assert.True(Mod.Shows("[box] Network host error: "), Mod.Screen());

            // Only the button is pressed: the retry relies on the form still holding the game
            // name, password and port typed before.
            Mod.Do("click Host");
            Mod.Until(() => Mod.Shows("Your server was successfully registered on list!"));
            Assert.True(Mod.Shows("[box] You are host using port " + port + "."));
            Assert.True(Mod.Shows("Alice  [Host] [You]"));
            // Exactly one entry file means registering wrote a single master-server record.
            Assert.Single(Directory.GetFiles(MasterServer.folder, "*.json", SearchOption.AllDirectories));

            // Hosting again with the password field left empty makes an open server.
            Mod.Do("click Disconnect", "click Valrara Multiplayer", "click Host", "field 1 ", "click Host");
            Mod.Until(() => Mod.Shows("You are host using port " + port));
            // Single throws if the earlier registration were still listed, so this also checks
            // that Disconnect removed it.
            MasterServer.RequestHostList(ValraraMaestro.m_hostNamespace);
            Assert.False(MasterServer.PollHostList().Single().passwordProtected);
        }

        [Fact]
        public void DirectConnectReportsBadAddressAndWrongPasswordThenJoins()
        {
            if (Mod.Isolate(this, nameof(DirectConnectReportsBadAddressAndWrongPasswordThenJoins))) return;
            Mod.Start();
            using Peer host = new Peer("host");
            // The peer hosts with the password "secret" on a free port it picks and returns.
            int port = host.Host("Alice", "secret");

            Mod.Connect("Bob", port, "wrong");
            Mod.Until(() => Mod.Shows("InvalidPassword"));
            // An address without ":port" is rejected at once, so no Until is needed; the two
            // frames of Do are enough.
            Mod.Do("field 0 127.0.0.1", "click Connect");
            Assert.True(Mod.Shows("[box] Wrong ipaddres given."));
            Mod.Do("field 0 127.0.0.1:" + port, "field 1 secret", "click Connect");
            Mod.Until(() => Mod.Shows("Bob  [You]"));
            Assert.True(Mod.Shows("Alice  [Host]"));
            host.Shows("Bob connected to server.");
        }

        [Fact]
        public void FullServerRefusesTheNextPlayer()
        {
            if (Mod.Isolate(this, nameof(FullServerRefusesTheNextPlayer))) return;
            Mod.Start();
            // The extra command sets the first slider to 2 before Host is pressed; with Bob and
            // Carl in, Dora is refused.
            int port = Mod.Host("Alice", "slider 0 2");
            using Peer first = new Peer("first"), second = new Peer("second"), third = new Peer("third");
            first.Connect("Bob", port);
            second.Connect("Carl", port);
            Mod.Until(() => Mod.Shows("Bob ") && Mod.Shows("Carl "));
            third.Connect("Dora", port);
            third.Shows("Too many connected player or game started.");
        }

        [Fact]
        public void BrowserListsSortsFiltersAndJoinsWithPassword()
        {
            if (Mod.Isolate(this, nameof(BrowserListsSortsFiltersAndJoinsWithPassword))) return;
            Mod.Start();
            using Peer host = new Peer("host");
            host.Host("Zed", "secret", "Zeta raft");
            // The two hand-written HostData files sit beside the peer's real entry, so the browser
            // lists three games. The comment field carries "host;version", which is where the
            // browser's host name and version columns come from.
            string other = Path.Combine(MasterServer.folder, ValraraMaestro.m_hostNamespace, "1.json");
            File.WriteAllText(other, System.Text.Json.JsonSerializer.Serialize(new HostData()
            {
                gameType = ValraraMaestro.m_hostNamespace, gameName = "Alpha raft", comment = "Amy;1.02b", connectedPlayers = 3, playerLimit = 8,
                useNat = true, ip = new[] { "127.0.0.1" }, port = Peer.FreePort(), pid = Environment.ProcessId
            }));
            File.WriteAllText(other.Replace("1.json", "2.json"), System.Text.Json.JsonSerializer.Serialize(new HostData()
            {
                gameType = ValraraMaestro.m_hostNamespace, gameName = "Zeta two", comment = "Zoe;1.02c", playerLimit = 8, ip = new[] { "" }, port = Peer.FreePort(), pid = Environment.ProcessId
            }));

            Mod.Do("click Valrara Multiplayer", "field 0 Bob", "click Connect", "click Browser");
            // Connect* marks a row whose version differs, here Alpha raft with 1.02b. The two
            // 1.02c rows get plain Connect buttons, which is the count checked next.
            Mod.Until(() => Mod.Shows("[box] Zeta raft") && Mod.Shows("[box] Alpha raft") && Mod.Shows("[button] Connect*"));
            Assert.Equal(2, GUI.Drawn.Count(d => d == "[button] Connect"));
            Assert.True(Mod.Shows("[box] 1/4") && Mod.Shows("[box] Zed") && Mod.Shows("[box] 1.02c"));
            // With these rows Alpha raft comes first under Name (A before Z), Players (3 before
            // 1), Host name (Amy before Zed) and Password (open before protected), and after Zeta
            // raft under Version (1.02c before 1.02b).
            Func<bool> alphaFirst = () => GUI.Drawn.ToList().IndexOf("[box] Alpha raft") < GUI.Drawn.ToList().IndexOf("[box] Zeta raft");
            Mod.Do("click Name");
            Assert.True(alphaFirst());
            Mod.Do("click Version");
            Assert.False(alphaFirst());
            Mod.Do("click Players");
            Assert.True(alphaFirst());
            Mod.Do("click Host name");
            Assert.True(alphaFirst());
            Mod.Do("click Password");
            Assert.True(alphaFirst());

            // The filter text keeps only names containing "Zeta", so Alpha raft is no longer
            // drawn.
            Mod.Do("field 0 Zeta");
            Assert.False(Mod.Shows("[box] Alpha raft"));
            Mod.Do("click Connect");
            Assert.True(Mod.Shows("[label] Enter password:"));
            // Cancelling the warning of another row's Connect* closes the password window too.
            Mod.Do("click Connect*", "click Cancel");
            Assert.False(Mod.Shows("[label] Enter password:"));
            // clickn picks the second control labelled Connect on screen, since a row's button and
            // the password window's button share the label.
            Mod.Do("click Connect", "field 1 secret", "clickn 2 Connect");
            Mod.Until(() => Mod.Shows("Bob  [You]"));
            host.Shows("Bob connected to server.");
        }

        [Fact]
        public void ConnectionTestFromMainMenuAndFromLobby()
        {
            if (Mod.Isolate(this, nameof(ConnectionTestFromMainMenuAndFromLobby))) return;
            Mod.Start();
            // Without a hosted server the test stops at its first finding; ten frames are enough
            // for that, and "Done testing!" must not appear.
            Mod.Do("click Valrara Multiplayer", "click Test connection.");
            Mod.Frames(10);
            Assert.True(Mod.Shows("Public IP address but server not initialized"), Mod.Screen());
            Assert.False(Mod.Shows("Done testing!"));
            Mod.Do("click Back");

            Mod.Host("Alice");
            Mod.Do("click Test server connection.");
            Mod.Until(() => Mod.Shows("Done testing!"));
            Assert.True(Mod.Shows("Directly connectable public IP address."));
            Assert.True(Mod.Shows("NAT not needed."));
        }

        [Fact]
        public void OtherVersionAndTakenNicknameAreRefusedAndTold()
        {
            if (Mod.Isolate(this, nameof(OtherVersionAndTakenNicknameAreRefusedAndTold))) return;
            Mod.Start();
            using Peer host = new Peer("host");
            int port = host.Host("Alice");

            // The version is a static, so it is set for this join and restored below before the
            // second join in the same load.
            ValraraInitialize.m_valrara_version = "0.9";
            Mod.Connect("Bob", port);
            Mod.Until(() => Mod.Shows("You have been disconnected from server by older client version."));
            // Both versions are printed; 1.02c is the peer's version, which this side restores
            // below.
            Assert.True(Mod.Shows("(Your: 0.9 ) (Server: 1.02c )"));
            host.Shows("Host rejected new connection because has an incorrect version (0.9).");

            ValraraInitialize.m_valrara_version = "1.02c";
            Mod.Do("click OK");
            // Alice is the peer host's own nickname, so this join is refused as a duplicate name.
            Mod.Connect("Alice", port);
            Mod.Until(() => Mod.Shows("You have been disconnected from server by already used nickname."));
            host.Shows("Players in lobby");
            // The refused joins must not raise the player count published for the peer's game.
            Assert.Equal(1, MasterServerPlayers());
        }

        /// <summary>
        /// Reads the player count of the one game listed for the mod's namespace. Single fails if
        /// there is none or more than one.
        /// </summary>
        private static int MasterServerPlayers()
        {
            MasterServer.RequestHostList(ValraraMaestro.m_hostNamespace);
            return MasterServer.PollHostList().Single().connectedPlayers;
        }

        [Fact]
        public void LobbyColourReachesTheHostAndIsKept()
        {
            if (Mod.Isolate(this, nameof(LobbyColourReachesTheHostAndIsKept))) return;
            Mod.Start();
            using Peer host = new Peer("host");
            int port = host.Host("Alice");
            Mod.Connect("Bob", port);
            Mod.Until(() => Mod.Shows("Bob  [You]"));
            // The three sliders are red, green and blue; the lobby row then prints the colour in
            // Unity's RGBA form with three decimals.
            Mod.Do("click Change color", "slider 0 0.1", "slider 1 0.2", "slider 2 0.3", "click Accept");
            Assert.True(Mod.Shows("Bob  [You]  <RGBA(0.100, 0.200, 0.300"), Mod.Screen());
            host.Shows("Bob   ");
            host.Shows("<RGBA(0.100, 0.200, 0.300");
            // Quitting writes the configuration; the relative path resolves in the test folder
            // that Mod.Start made current.
            Mod.Do("quit");
            Assert.Contains("\"m_myColor\":{\"r\":0.1,\"g\":0.2,\"b\":0.3", File.ReadAllText("valrara/cfg.json"));
        }

        [Fact]
        public void ChatReachesEveryoneGiveChecksItsArgumentsAndHides()
        {
            if (Mod.Isolate(this, nameof(ChatReachesEveryoneGiveChecksItsArgumentsAndHides))) return;
            Mod.Start();
            using Peer bob = Mod.HostWithBob();
            // Return opens the chat field and a second Return sends it.
            bob.Do("key Return", "field 0 hi there", "key Return");
            Mod.Until(() => Mod.Shows("[Bob]: hi there"));

            // With only an item number given, the unknown item is reported; the bare "/give" below
            // asks for the missing argument.
            Mod.Do("key Return", "field 0 /give 40", "key Return");
            Assert.True(Mod.Shows("[SYSTEM]: Item not exist."));
            Mod.Do("field 0 /give", "key Return");
            Assert.True(Mod.Shows("[SYSTEM]: This command needs one more argument."));
            Mod.Do("field 0 hello Bob", "key Return");
            bob.Shows("[Alice]: hello Bob");

            // "<" hides the chat panel and ">" brings it back; the panel's caption is what shows
            // it.
            Mod.Do("click <");
            Assert.False(Mod.Shows("//Chat as Alice"));
            Mod.Do("click >");
            Assert.True(Mod.Shows("//Chat as Alice"));
        }

        [Fact]
        public void LeavingIsToldAndHostLeavingSendsClientsBack()
        {
            if (Mod.Isolate(this, nameof(LeavingIsToldAndHostLeavingSendsClientsBack))) return;
            Mod.Start();
            using Peer bob = Mod.HostWithBob();
            bob.Do("click Disconnect");
            Mod.Until(() => Mod.Shows("Bob disconnected form server."));
            Assert.False(Mod.Shows("Bob  "));
            bob.Shows("[button] Valrara Multiplayer");

            // The port this side hosted on is kept in its configuration, so Bob reconnects to the
            // same game.
            bob.Connect("Bob", Valrara.Multiplayer.Data.ValraraConfiguration.m_used.m_hostText);
            Mod.Until(() => Mod.Shows("Bob  "));
            // The host leaving sends Bob back to the nickname screen and removes the game's
            // master-server entry, leaving no files.
            Mod.Do("click Disconnect");
            bob.Shows("[label] Nickname: ");
            Assert.True(Mod.Shows("[button] Valrara Multiplayer"));
            Assert.Empty(Directory.GetFiles(MasterServer.folder, "*.json", SearchOption.AllDirectories));
        }
    }
}
