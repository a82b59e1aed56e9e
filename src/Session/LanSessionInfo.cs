/*
 * Immutable description of one advertised session, used both as the input to CreateResponse and as
 * the result of parsing a reply.
 */
namespace Session
{
    public readonly struct LanSessionInfo
    {
        public LanSessionInfo(
            string address,
            ushort port,
            string hostUsername,
            int playerCount,
            int maxPlayers,
            int spectatorCount,
            int maxSpectators,
            bool isJoinable,
            string gameScene = "")
        {
            Address = address;
            Port = port;
            HostUsername = hostUsername;
            PlayerCount = playerCount;
            MaxPlayers = maxPlayers;
            SpectatorCount = spectatorCount;
            MaxSpectators = maxSpectators;
            IsJoinable = isJoinable;
            // A null scene becomes empty, while the host name is stored exactly as given.
            GameScene = gameScene ?? string.Empty;
        }

        public string Address { get; }
        public ushort Port { get; }
        public string HostUsername { get; }
        public int PlayerCount { get; }
        public int MaxPlayers { get; }
        public int SpectatorCount { get; }
        public int MaxSpectators { get; }
        public bool IsJoinable { get; }
        public string GameScene { get; }
        /// <summary>
        /// LanDiscovery keys its table by this address:port text, so two hosts on one machine with
        /// different ports stay separate entries.
        /// </summary>
        public string Endpoint => string.Format("{0}:{1}", Address, Port);
    }
}
