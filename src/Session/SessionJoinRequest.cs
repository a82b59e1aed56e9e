/*
 * Join payload a client sends for authentication, packed by PurrNet; the color travels as a single
 * byte, and the server overwrites the name with its normalized form.
 */
using PurrNet.Packing;

namespace Session
{
    public struct SessionJoinRequest : IPackedAuto
    {
        public string username;
        public byte preferredColor;
        public SessionRole role;

        public SessionJoinRequest(string username, PlayerColorId preferredColor, SessionRole role)
        {
            this.username = username;
            this.preferredColor = (byte)preferredColor;
            this.role = role;
        }
    }
}
