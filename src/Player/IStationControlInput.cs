using UnityEngine;

namespace Player
{
    /// <summary>
    /// Declared policy the player camera consults so a possessed station can take
    /// over held secondary input and constrain look without a public-field reach
    /// or a camera-initiated CancelGesture. The station declares intent; Player
    /// never caches a hint because MayStart re-reads it at render cadence.
    /// </summary>
    public interface IStationControlInput
    {
        /// <summary>True while this station owns secondary input outright.</summary>
        bool ReservesSecondary { get; }

        /// <summary>Presentation hint for the release binding while reserved.</summary>
        string ControlHint { get; }

        /// <summary>Attenuate/clamp the camera look the station is allowed to receive.</summary>
        Vector2 FilterLook(Vector2 input);
    }
}
