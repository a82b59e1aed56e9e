/*
 * Immutable snapshot of one session participant: id, display name, host, local and speaking flags,
 * color and role. When the color and role are not passed, they default to teal and player.
 */
using UnityEngine;

namespace Session
{
    public readonly struct SessionPlayer
    {
        public SessionPlayer(
            string id, string username, bool isHost, bool isLocal, bool isSpeaking,
            PlayerColorId colorId = PlayerColorId.Teal,
            SessionRole role = SessionRole.Player)
        {
            Id = id;
            Username = username;
            IsHost = isHost;
            IsLocal = isLocal;
            IsSpeaking = isSpeaking;
            ColorId = colorId;
            Role = role;
        }

        public string Id { get; }
        public string Username { get; }
        public bool IsHost { get; }
        public bool IsLocal { get; }
        public bool IsSpeaking { get; }
        public PlayerColorId ColorId { get; }
        public SessionRole Role { get; }
    }
}
