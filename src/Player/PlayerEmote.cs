using UnityEngine;

namespace Player
{
    /// <summary>
    /// Shared player gesture codes. Numeric values are PurrNet wire data and
    /// native operation keys: reordering them is a protocol break.
    /// </summary>
    public enum PlayerEmote : byte
    {
        /// <summary>
        /// Wire data and native keys; append new emotes instead of reordering.
        /// </summary>
        None = 0,
        Wave = 1,
        Cheer = 2,
        Point = 3,
        Dance = 4,
        Like = 5,
        Dislike = 6
    }

}
