/*
 * Holds the lobby rules for a session: it normalises usernames and makes them unique, hands out
 * free player colours, checks role capacity and parses host:port input. Every method is static and
 * keeps no state, so callers pass in the current player list each time. ResolveUniqueUsername runs
 * TryNormalizeUsername first, so its results follow the same 1-20 character rule.
 */
using System;
using System.Collections.Generic;

namespace Session
{
    public static class SessionRules
    {
        public const ushort DefaultGamePort = 5000;

        /// <summary>
        /// Null becomes empty and whitespace is trimmed before the length check. On failure,
        /// username still holds the trimmed text.
        /// </summary>
        public static bool TryNormalizeUsername(string value, out string username, out string error)
        {
            username = (value ?? string.Empty).Trim();
            if (username.Length < 1 || username.Length > 20)
            {
                error = "Username must be 1-20 characters.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Names are compared as given, ignoring case, without being trimmed here.
        /// </summary>
        public static bool IsDuplicate(string username, IEnumerable<SessionPlayer> players)
        {
            foreach (SessionPlayer player in players)
                if (string.Equals(username, player.Username, StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        /// <summary>
        /// Returns an empty string when the name is invalid after trimming.
        /// </summary>
        public static string ResolveUniqueUsername(string username, IEnumerable<SessionPlayer> players)
        {
            if (!TryNormalizeUsername(username, out string baseName, out _)) return string.Empty;
            // Existing names are collected ignoring case, so an Add that returns true both proves
            // a name is free and reserves it.
            HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
            foreach (SessionPlayer player in players) used.Add(player.Username);
            if (used.Add(baseName)) return baseName;

            for (int suffix = 2; ; suffix++)
            {
                string marker = " " + suffix;
                // The base name is cut so that it fits with its suffix in 20 characters. A taken
                // 20-letter name with suffix 2 (" 2", 2 chars) keeps 18 letters, giving
                // "ABCDEFGHIJKLMNOPQR 2"; TrimEnd stops a cut from leaving a double space.
                int keep = Math.Max(1, 20 - marker.Length);
                string candidate = baseName[..Math.Min(baseName.Length, keep)].TrimEnd() + marker;
                if (used.Add(candidate)) return candidate;
            }
        }

        public static PlayerColorId ResolveAvailableColor(PlayerColorId preferred, IEnumerable<SessionPlayer> players)
        {
            HashSet<PlayerColorId> used = new();
            foreach (SessionPlayer player in players) used.Add(player.ColorId);
            if (!used.Contains(preferred)) return preferred;

            int colorCount = Enum.GetValues(typeof(PlayerColorId)).Length;
            for (int offset = 1; offset < colorCount; offset++)
            {
                // Walks forward from the preferred value and wraps around: with 8 colours and
                // preferred value 3, it tries 4, 5, 6, 7, 0, 1 and 2.
                PlayerColorId candidate = (PlayerColorId)((((byte)preferred) + offset) % colorCount);
                if (!used.Contains(candidate)) return candidate;
            }

            // When every colour is taken, the preferred one is returned even though it is in use.
            return preferred;
        }

        public static bool IsColorAvailable(PlayerColorId color, IEnumerable<SessionPlayer> players)
        {
            foreach (SessionPlayer player in players)
            {
                if (player.ColorId == color)
                {
                    return false;
                }
            }

            // An unused colour must still be a defined value of the enum.
            return Enum.IsDefined(typeof(PlayerColorId), color);
        }

        /// <summary>
        /// Any role other than Player or Spectator is refused.
        /// </summary>
        public static bool CanAdmit(SessionRole role, int activePlayers, int spectators) => role switch
        {
            SessionRole.Player => activePlayers < GameSession.MaxPlayers,
            SessionRole.Spectator => spectators < GameSession.MaxSpectators,
            _ => false
        };

        public static bool TryParseEndpoint(string value, out string address, out ushort port)
        {
            return TryParseEndpoint(value, out address, out port, out _);
        }

        public static bool TryParseEndpoint(string value, out string address, out ushort port, out string error)
        {
            address = string.Empty;
            port = DefaultGamePort;
            string text = value?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                error = "Enter a host address.";
                return false;
            }

            // The port follows the last colon; with no colon, DefaultGamePort is kept.
            int separator = text.LastIndexOf(':');
            if (separator > 0)
            {
                // TryParse rejects non-digits and values above 65535, and 0 is refused separately.
                if (!ushort.TryParse(text[(separator + 1)..], out port) || port == 0)
                {
                    error = "Enter a valid port from 1 to 65535.";
                    return false;
                }

                text = text[..separator].Trim();
            }

            // 253 is the longest a DNS hostname can be. Only the length and spaces are checked
            // here; the format is not.
            if (text.Length is < 1 or > 253 || text.Contains(' '))
            {
                error = "Enter a valid IPv4 address or hostname.";
                return false;
            }

            address = text;
            error = string.Empty;
            return true;
        }
    }
}
