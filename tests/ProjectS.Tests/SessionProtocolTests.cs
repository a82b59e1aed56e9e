/*
 * These tests check LAN discovery packets and session rules as pure functions, with no sockets or
 * engine. A response built from a LanSessionInfo must parse back, taking its address from the
 * caller rather than from the packet. Corrupted, oversized or lengthened packets must be refused.
 * The username, endpoint, admission and scene helpers are each checked at their accept and reject
 * edges.
 */
using Creator;
using Session;
using Xunit;

namespace ProjectS.Tests
{
    public class SessionProtocolTests
    {
        [Fact]
        public void DiscoveryResponseRoundTripsAndRequestIsRecognised()
        {
            // The address "ignored" is never read back. The padded name comes back trimmed as
            // "Host".
            var sent = new LanSessionInfo("ignored", 5000, "  Host  ", 2, 4, 1, 4, true, "DwarfInn");
            byte[] packet = LanDiscoveryProtocol.CreateResponse(sent);

            Assert.True(LanDiscoveryProtocol.TryParseResponse(packet, "10.0.0.7", out LanSessionInfo got));
            Assert.Equal("10.0.0.7", got.Address);
            Assert.Equal("Host", got.HostUsername);
            Assert.Equal((2, 4, 1, 4, true, "DwarfInn"), (got.PlayerCount, got.MaxPlayers, got.SpectatorCount, got.MaxSpectators, got.IsJoinable, got.GameScene));
            Assert.True(LanDiscoveryProtocol.IsRequest(LanDiscoveryProtocol.CreateRequest()));
            // A response is not mistaken for a request.
            Assert.False(LanDiscoveryProtocol.IsRequest(packet));
        }

        [Fact]
        public void DiscoveryRejectsBadMagicCapacityAndTrailingBytes()
        {
            byte[] good = LanDiscoveryProtocol.CreateResponse(new LanSessionInfo("a", 5000, "Host", 1, 4, 0, 4, true, "Menu"));
            byte[] badMagic = (byte[])good.Clone();
            // Flipping every bit of the first byte breaks the packet's magic, so it is accepted
            // neither as a response nor as a request.
            badMagic[0] ^= 0xFF;
            Assert.False(LanDiscoveryProtocol.TryParseResponse(badMagic, "a", out _));
            Assert.False(LanDiscoveryProtocol.IsRequest(badMagic));

            // MaxPlayers of 5 is still encoded, but parsing refuses it, while 4 in the good packet
            // passes.
            byte[] overCap = LanDiscoveryProtocol.CreateResponse(new LanSessionInfo("a", 5000, "Host", 1, 5, 0, 4, true, "Menu"));
            Assert.False(LanDiscoveryProtocol.TryParseResponse(overCap, "a", out _));

            // A single extra zero byte at the end is enough to make parsing fail, so the length
            // must match exactly.
            byte[] trailing = new byte[good.Length + 1];
            good.CopyTo(trailing, 0);
            Assert.False(LanDiscoveryProtocol.TryParseResponse(trailing, "a", out _));
        }

        [Fact]
        public void UsernamesAreTrimmedBoundedAndMadeUnique()
        {
            Assert.True(SessionRules.TryNormalizeUsername("  Sam ", out string name, out _));
            Assert.Equal("Sam", name);
            // Whitespace only trims to empty, which falls below the 1-20 range.
            Assert.False(SessionRules.TryNormalizeUsername("   ", out _, out string error));
            Assert.Equal("Username must be 1-20 characters.", error);
            // Twenty-one characters is one over the limit.
            Assert.False(SessionRules.TryNormalizeUsername(new string('x', 21), out _, out _));

            // The comparison ignores case, so "SAM" clashes with "sam". Because "Sam 2" is also
            // taken, the next free name is "Sam 3".
            var players = new[] { new SessionPlayer("1", "sam", true, false, false), new SessionPlayer("2", "Sam 2", false, false, false) };
            Assert.True(SessionRules.IsDuplicate("SAM", players));
            Assert.Equal("Sam 3", SessionRules.ResolveUniqueUsername("Sam", players));
        }

        [Fact]
        public void EndpointsParseWithDefaultPortAndRejectBadPorts()
        {
            // Surrounding spaces are trimmed before the host and port are split.
            Assert.True(SessionRules.TryParseEndpoint(" 127.0.0.1:5001 ", out string address, out ushort port));
            Assert.Equal(("127.0.0.1", (ushort)5001), (address, port));
            // With no colon, the port falls back to DefaultGamePort.
            Assert.True(SessionRules.TryParseEndpoint("host", out _, out port));
            Assert.Equal(SessionRules.DefaultGamePort, port);
            // This overload also returns an error message. Port 0 is outside 1 to 65535.
            Assert.False(SessionRules.TryParseEndpoint("host:0", out _, out _, out string error));
            Assert.Equal("Enter a valid port from 1 to 65535.", error);
            // A space inside the host name makes it invalid.
            Assert.False(SessionRules.TryParseEndpoint("my host", out _, out _));
            // With counts 0 and 4 a spectator is refused, while a player with 3 and 4 is admitted.
            Assert.False(SessionRules.CanAdmit(SessionRole.Spectator, 0, 4));
            Assert.True(SessionRules.CanAdmit(SessionRole.Player, 3, 4));
        }

        [Fact]
        public void OnlyGameplayScenesCountAsGameplay()
        {
            Assert.True(PrototypeScenes.IsGameplay(PrototypeScenes.DwarfInn));
            Assert.False(PrototypeScenes.IsGameplay(PrototypeScenes.Shop));
            // A null scene name is accepted and is simply not gameplay.
            Assert.False(PrototypeScenes.IsGameplay(null));
        }
    }
}
