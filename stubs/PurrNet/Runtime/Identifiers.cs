// Replacement for PurrNet: player, network object, scene and connection identifiers, connection enums.
using System;

namespace PurrNet
{
    public readonly struct PlayerID : IEquatable<PlayerID>
    {
        public readonly ulong id;
        public readonly bool isBot;

        public PlayerID(ulong id, bool isBot)
        {
            this.id = id;
            this.isBot = isBot;
        }

        /// <summary>The server's own identity (id 0, the same as an unassigned id).</summary>
        public static PlayerID Server => default;

        public static PlayerID? GetNullable(PlayerID player) => player;

        public bool Equals(PlayerID other) => id == other.id && isBot == other.isBot;
        public override bool Equals(object obj) => obj is PlayerID other && Equals(other);
        public override int GetHashCode() => id.GetHashCode() ^ (isBot ? 0x40000000 : 0);
        public static bool operator ==(PlayerID a, PlayerID b) => a.Equals(b);
        public static bool operator !=(PlayerID a, PlayerID b) => !a.Equals(b);
        public override string ToString() => isBot ? $"Bot:{id:000}" : id.ToString("000");
    }

    public readonly struct NetworkID : IEquatable<NetworkID>
    {
        public readonly ulong id;
        public readonly PlayerID scope;

        public NetworkID(ulong id, PlayerID scope = default)
        {
            this.id = id;
            this.scope = scope;
        }

        public bool Equals(NetworkID other) => id == other.id && scope == other.scope;
        public override bool Equals(object obj) => obj is NetworkID other && Equals(other);
        public override int GetHashCode() => id.GetHashCode() * 31 + scope.GetHashCode();
        public static bool operator ==(NetworkID a, NetworkID b) => a.Equals(b);
        public static bool operator !=(NetworkID a, NetworkID b) => !a.Equals(b);
        public override string ToString() => $"{scope}:{id}";
    }

    public readonly struct SceneID : IEquatable<SceneID>
    {
        public readonly ushort id;

        public SceneID(ushort id) => this.id = id;

        public bool Equals(SceneID other) => id == other.id;
        public override bool Equals(object obj) => obj is SceneID other && Equals(other);
        public override int GetHashCode() => id;
        public static bool operator ==(SceneID a, SceneID b) => a.id == b.id;
        public static bool operator !=(SceneID a, SceneID b) => a.id != b.id;
        public override string ToString() => id.ToString("000");
    }
}

namespace PurrNet.Transports
{
    public readonly struct Connection : IEquatable<Connection>
    {
        public readonly int connectionId;
        public readonly bool isValid;

        public Connection(int connectionId)
        {
            this.connectionId = connectionId;
            isValid = true;
        }

        public bool Equals(Connection other) => connectionId == other.connectionId && isValid == other.isValid;
        public override bool Equals(object obj) => obj is Connection other && Equals(other);
        public override int GetHashCode() => connectionId;
        public static bool operator ==(Connection a, Connection b) => a.Equals(b);
        public static bool operator !=(Connection a, Connection b) => !a.Equals(b);
        public override string ToString() => $"Connection({connectionId})";
    }

    public enum ConnectionState { Connecting, Connected, Disconnecting, Disconnected }

    public enum DisconnectReason { Timeout, ClientRequest, ServerRequest }
}
