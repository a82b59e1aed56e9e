using UnityEngine;

namespace Player
{
    // The one authoritative set of player colours. Everything colour-driven reads from
    // here, so retuning a player's colour is a single-asset edit.
    public static class PlayerColorPalette
    {
        /// <summary>
        /// Must equal the length of both Names and Colors; lookups clamp their index to this range.
        /// </summary>
        public const int Count = 6;

        // Fixed, never palette-selectable: the voice chat's own "someone is speaking" blue,
        // kept independent of whatever colour a player picked so the two signals never read
        // as the same thing.
        public static readonly Color SpeakingBlue = FromHex(0x55c7ffff);

        static readonly string[] Names = { "Teal", "Amber", "Coral", "Violet", "Moss", "Rose" };
        static readonly Color[] Colors =
        {
            FromHex(0x39b7adff),
            FromHex(0xf0a33aff),
            FromHex(0xe85c50ff),
            FromHex(0x957accff),
            FromHex(0x7fa65aff),
            FromHex(0xd87093ff),
        };

        /// <summary>
        /// Out-of-range ids clamp to the nearest end rather than throwing, so a bad id shows the
        /// first or last colour.
        /// </summary>
        public static Color GetColor(Session.PlayerColorId id)
            => Colors[Mathf.Clamp((int)id, 0, Count - 1)];

        public static string GetName(Session.PlayerColorId id)
            => Names[Mathf.Clamp((int)id, 0, Count - 1)];

        public static string GetHex(Session.PlayerColorId id)
            => ColorUtility.ToHtmlStringRGB(GetColor(id));

        /// <summary>
        /// Packed as 0xRRGGBBAA, highest byte first, and read as 0..255 channels through Color32.
        /// </summary>
        static Color FromHex(uint rgba)
            => new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8),
                (byte)rgba);
    }

    // Helpers for the emote gestures offered on the radial menu.
    public static class PlayerEmotes
    {
        /// <summary>
        /// Must stay the last enum value, since IsValid accepts every byte up to it.
        /// </summary>
        public const PlayerEmote Highest = PlayerEmote.Dislike;

        public static bool IsDirected(PlayerEmote emote)
            => emote is PlayerEmote.Like or PlayerEmote.Dislike;

        public static bool IsAttentionGesture(PlayerEmote emote)
            => emote is PlayerEmote.Wave or PlayerEmote.Point;

        // The animator state for each emote; no emote maps to Idle.
        public static string StateName(PlayerEmote emote)
            => emote == PlayerEmote.None ? "Idle" : emote.ToString();

        public static string DisplayName(PlayerEmote emote)
            => emote switch
            {
                PlayerEmote.Cheer => "Joyful Jump",
                PlayerEmote.Dance => "Twerk",
                _ => emote.ToString(),
            };

        // Splits the screen disc into equal slices, clockwise from straight up, one per emote
        // in enum order; a push too small to read picks none.
        public static PlayerEmote FromDirection(Vector2 direction)
        {
            // A push under 0.3 of full length, since 0.3 squared is 0.09, is too small to read and
            // selects nothing.
            if (direction.sqrMagnitude < 0.09f) return PlayerEmote.None;
            int count = Count;
            if (count <= 0) return PlayerEmote.None;
            // Atan2 takes x first so 0 degrees points up and angles grow clockwise, matching the
            // menu layout.
            float angle = Mathf.Atan2(direction.x, direction.y) * Mathf.Rad2Deg;
            if (angle < 0) angle += 360f;
            float step = 360f / count;
            // Adding half a slice centres each slice on its direction; with 6 slices, 20 to 40
            // degrees picks slice 1. The +1 skips None, assuming the emotes follow it in order.
            return (PlayerEmote)(
                Mathf.Clamp(Mathf.FloorToInt(((angle + step * 0.5f) % 360f) / step),
                    0, count - 1) + 1);
        }

        public static int Count => authoredCount;
        public static bool IsValid(byte value) => value <= (byte)Highest;

        // Matched to the imported, authored clips.
        public static float Duration(PlayerEmote emote)
            => emote switch
            {
                PlayerEmote.Wave => 1.6f,
                PlayerEmote.Cheer => 1.87f,
                PlayerEmote.Point => 1.2f,
                PlayerEmote.Dance => 6.07f,
                PlayerEmote.Like => 4.13f,
                PlayerEmote.Dislike => 5.3f,
                _ => 0f,
            };

        // Directed emotes play faster.
        public static float PlaybackSpeed(PlayerEmote emote) => IsDirected(emote) ? 1.5f : 1f;

        // Directed emotes skip their first quarter; the others start at the authored offset.
        // Either way the start stays inside the clip.
        public static float StartOffset(PlayerEmote emote, float clipDuration,
            float authoredOffset = 0f)
        {
            float offset = IsDirected(emote) ? clipDuration * 0.25f : authoredOffset;
            // Capped 0.01 short of the clip end so at least a sliver still plays; example: a 4
            // second directed clip starts at 1.0.
            return Mathf.Clamp(offset, 0f, Mathf.Max(0f, clipDuration - 0.01f));
        }

        const int authoredCount = 6;

        // Time left from the offset to the clip's end, at the emote's playback speed.
        public static float RemainingDuration(PlayerEmote emote, float clipDuration, float offset)
            => Mathf.Max(0.01f, clipDuration - offset) / PlaybackSpeed(emote);
    }
}
