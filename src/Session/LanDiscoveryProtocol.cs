/*
 * Encodes and decodes the two LAN discovery packet kinds with BinaryWriter and BinaryReader, which
 * use little-endian order. Every packet starts with a six-byte header of a 32-bit magic value, a
 * version byte and a kind byte. TryReadHeader checks that header and a size limit before IsRequest
 * or TryParseResponse read further. A request is the header alone, while a response adds the
 * host's port, four clamped counts, a joinable flag, and length-prefixed name and scene strings.
 * Parsing rejects responses with out-of-range counts, short data or leftover bytes.
 */
using System;
using System.IO;
using System.Text;

namespace Session
{
    public static class LanDiscoveryProtocol
    {
        private const uint Magic = 0x50534C41;
        private const byte Version = 2;
        private const byte Request = 1;
        private const byte Response = 2;
        /// <summary>
        /// The largest response is 6 + 2 + 4 + 1 + 1 + 80 + 1 + 120 = 215 bytes, so everything
        /// CreateResponse produces fits under this limit.
        /// </summary>
        private const int MaxPacketBytes = 256;

        public static byte[] CreateRequest()
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(Request);
            return stream.ToArray();
        }

        public static byte[] CreateResponse(LanSessionInfo session)
        {
            byte[] name = Encoding.UTF8.GetBytes(session.HostUsername ?? string.Empty);
            // The cut counts bytes, not characters, so a name longer than 80 bytes can be split
            // inside a multi-byte UTF-8 sequence.
            if (name.Length > 80)
                Array.Resize(ref name, 80);

            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(Response);
            writer.Write(session.Port);
            // Each count is clamped into one byte: -3 is written as 0 and 300 as 255.
            writer.Write((byte)Math.Min(Math.Max(session.PlayerCount, 0), 255));
            writer.Write((byte)Math.Min(Math.Max(session.MaxPlayers, 0), 255));
            writer.Write((byte)Math.Min(Math.Max(session.SpectatorCount, 0), 255));
            writer.Write((byte)Math.Min(Math.Max(session.MaxSpectators, 0), 255));
            writer.Write(session.IsJoinable);
            writer.Write((byte)name.Length);
            writer.Write(name);
            byte[] scene = Encoding.UTF8.GetBytes(session.GameScene ?? string.Empty);
            // Unlike the name, the scene is never shortened; a longer value throws instead of
            // being sent.
            if (scene.Length > 120)
                throw new ArgumentException("Game identifier exceeds discovery limit.");
            writer.Write((byte)scene.Length);
            writer.Write(scene);
            // A host named "Ann" with an empty scene yields 6 + 2 + 4 + 1 + 1 + 3 + 1 = 18 bytes.
            return stream.ToArray();
        }

        public static bool IsRequest(byte[] packet)
        {
            if (!TryReadHeader(packet, out BinaryReader reader, out byte kind))
                return false;
            // This method owns the reader returned by TryReadHeader and disposes it once the kind
            // is known.
            using (reader)
                return kind == Request;
        }

        public static bool TryParseResponse(byte[] packet, string address, out LanSessionInfo session)
        {
            session = default;
            if (!TryReadHeader(packet, out BinaryReader reader, out byte kind))
                return false;

            using (reader)
            {
                if (kind != Response || reader.BaseStream.Length - reader.BaseStream.Position < 9)
                    return false;
                ushort port = reader.ReadUInt16();
                byte players = reader.ReadByte();
                byte maxPlayers = reader.ReadByte();
                byte spectators = reader.ReadByte();
                byte maxSpectators = reader.ReadByte();
                bool joinable = reader.ReadBoolean();
                byte nameLengthRaw = reader.ReadByte();
                // Counts must fit both each other and the GameSession limits, so 3 players of a
                // maximum of 2, or a maximum of 0, rejects the packet; the declared name bytes
                // must also all be present.
                if (port == 0 || maxPlayers < 1 || maxPlayers > GameSession.MaxPlayers ||
                    players > maxPlayers || maxSpectators < 1 || maxSpectators > GameSession.MaxSpectators ||
                    spectators > maxSpectators ||
                    nameLengthRaw > 80 || reader.BaseStream.Length - reader.BaseStream.Position < nameLengthRaw)
                    return false;
                string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLengthRaw));
                // The normalized form becomes the shown host name, and a name that fails
                // normalization discards the whole response.
                if (!SessionRules.TryNormalizeUsername(name, out name, out _))
                    return false;
                string scene = string.Empty;
                // A response that ends right after the name is accepted with an empty scene; if a
                // scene length follows, it must account for exactly the remaining bytes.
                if (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    byte sceneLength = reader.ReadByte();
                    if (sceneLength > 120 ||
                        reader.BaseStream.Length - reader.BaseStream.Position != sceneLength)
                        return false;
                    scene = Encoding.UTF8.GetString(reader.ReadBytes(sceneLength));
                }
                // The address comes from the caller, which passes the sender's IP, rather than
                // from the payload.
                session = new LanSessionInfo(address, port, name, players, maxPlayers, spectators, maxSpectators, joinable, scene);
                return true;
            }
        }

        /// <summary>
        /// On success the caller owns the returned reader, positioned after the header, and must
        /// dispose it; on failure the reader is null.
        /// </summary>
        private static bool TryReadHeader(byte[] packet, out BinaryReader reader, out byte kind)
        {
            reader = null;
            kind = 0;
            // Six bytes is exactly the header; anything shorter cannot hold one, and oversized
            // datagrams are dropped before any reading.
            if (packet == null || packet.Length < 6 || packet.Length > MaxPacketBytes)
                return false;
            reader = new BinaryReader(new MemoryStream(packet, false));
            if (reader.ReadUInt32() != Magic || reader.ReadByte() != Version)
            {
                reader.Dispose();
                reader = null;
                return false;
            }
            kind = reader.ReadByte();
            return true;
        }
    }
}
