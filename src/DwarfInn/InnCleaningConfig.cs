/*
 * Holds the tuning values for scrubbing stains and for blood from deaths, severed parts, trails
 * and bursts in one asset. Other code reads each value through a property rather than the field.
 * Each property floors its field at the same minimum the inspector attribute sets. Values that
 * reach the field without the inspector therefore still come back in range.
 */
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Adds an entry under the editor's create-asset menu, so the config is made and edited as an
    /// asset file rather than attached to a scene object.
    /// </summary>
    [CreateAssetMenu(fileName = "InnCleaningConfig", menuName = "Dwarf Inn/Cleaning & Blood Config")]
    public sealed class InnCleaningConfig : ScriptableObject
    {
        /// <summary>
        /// Range is a distance in metres. The dirt and blood times are given at power 1, with
        /// cleaningPower as the separate speed multiplier.
        /// </summary>
        [Header("Cleaning")]
        [Tooltip("Maximum distance from the player's view to the surface being scrubbed.")]
        [Min(0.5f)] [SerializeField] private float cleaningRange = 3f;
        [Tooltip("Blood stains this many metres from the selected blood stain are scrubbed at the same time.")]
        [Min(0f)] [SerializeField] private float nearbyBloodRadius = 0.25f;
        [Tooltip("Multiplier applied to cleaning speed. 2 cleans twice as fast; 0.5 takes twice as long.")]
        [Min(0.01f)] [SerializeField] private float cleaningPower = 1f;
        [Tooltip("Seconds required to remove a fully dirty ordinary stain at power 1.")]
        [Min(0.1f)] [SerializeField] private float dirtSeconds = 0.625f;
        [Tooltip("Seconds required to remove a full blood stain at power 1.")]
        [Min(0.1f)] [SerializeField] private float bloodSeconds = 0.625f;

        /// <summary>
        /// The pool limit is counted per body across death and all severings. Splash counts are per
        /// event.
        /// </summary>
        [Header("Death And Severing Blood")]
        [Tooltip("Maximum wound pools one body may create from dying and repeated severing. Trail and burst stains have their own limits.")]
        [Min(1)] [SerializeField] private int maximumWoundPools = 20;
        [Tooltip("Small splashes thrown around the main pool when a body dies.")]
        [Range(0, 50)] [SerializeField] private int deathSplashes = 7;
        [Tooltip("Small splashes thrown around the main pool when a body part is severed.")]
        [Range(0, 50)] [SerializeField] private int severSplashes = 3;
        [Tooltip("How widely death and severing splashes spread around the wound, in metres.")]
        [Min(0f)] [SerializeField] private float splashScatterRadius = 0.9f;

        /// <summary>
        /// Trail settings mix units: metres for spacing and distance, metres per second for drip
        /// speed, and in-game hours and minutes for detached-part bleeding.
        /// </summary>
        [Header("Blood Trails")]
        [Tooltip("Metres moved between trail stains. Smaller values create more blood.")]
        [Min(0.1f)] [SerializeField] private float trailSpacing = 0.6f;
        [Tooltip("Maximum metres of trail one body can leave before it bleeds out.")]
        [Min(0f)] [SerializeField] private float maximumTrailDistance = 10f;
        [Tooltip("Maximum height at which a dragged body still counts as touching the floor.")]
        [Min(0.05f)] [SerializeField] private float floorContactHeight = 0.6f;
        [Tooltip("A carried body part starts dripping at this horizontal speed in metres per second.")]
        [Min(0.1f)] [SerializeField] private float carriedDripSpeed = 5f;
        [Tooltip("In-game hours after severing during which a detached body part can leave blood.")]
        [Min(0f)] [SerializeField] private float detachedPartBleedHours = 6f;
        [Tooltip("In-game minutes between stationary drips from a detached body part.")]
        [Min(0.1f)] [SerializeField] private float stationaryDripGameMinutes = 30f;

        /// <summary>
        /// A very high room-stain count, such as the default 1000, is how the config asks to fill
        /// every authored mess spot.
        /// </summary>
        [Header("Burst Blood")]
        [Tooltip("Blood rays thrown through the room when a swollen guest bursts.")]
        [Min(0)] [SerializeField] private int burstSprayStains = 60;
        [Tooltip("Maximum authored room mess spots filled by one burst. Set high to fill every available spot.")]
        [Min(0)] [SerializeField] private int burstRoomStains = 1000;

        /// <summary>
        /// The Min and Range attributes only limit inspector editing, so each property repeats the
        /// lower limit. For example, a serialized cleaningPower of 0 reads as 0.01, and a
        /// dirtSeconds of 0 reads as 0.1.
        /// </summary>
        public float CleaningRange { get { return Mathf.Max(0.5f, cleaningRange); } }
        public float NearbyBloodRadius { get { return Mathf.Max(0f, nearbyBloodRadius); } }
        public float CleaningPower { get { return Mathf.Max(0.01f, cleaningPower); } }
        public float DirtSeconds { get { return Mathf.Max(0.1f, dirtSeconds); } }
        public float BloodSeconds { get { return Mathf.Max(0.1f, bloodSeconds); } }
        public int MaximumWoundPools { get { return Mathf.Max(1, maximumWoundPools); } }
        /// <summary>
        /// Only the lower bound is repeated here. The upper limit of 50 from Range applies in the
        /// inspector alone.
        /// </summary>
        public int DeathSplashes { get { return Mathf.Max(0, deathSplashes); } }
        public int SeverSplashes { get { return Mathf.Max(0, severSplashes); } }
        public float SplashScatterRadius { get { return Mathf.Max(0f, splashScatterRadius); } }
        public float TrailSpacing { get { return Mathf.Max(0.1f, trailSpacing); } }
        public float MaximumTrailDistance { get { return Mathf.Max(0f, maximumTrailDistance); } }
        public float FloorContactHeight { get { return Mathf.Max(0.05f, floorContactHeight); } }
        public float CarriedDripSpeed { get { return Mathf.Max(0.1f, carriedDripSpeed); } }
        public float DetachedPartBleedHours { get { return Mathf.Max(0f, detachedPartBleedHours); } }
        public float StationaryDripGameMinutes { get { return Mathf.Max(0.1f, stationaryDripGameMinutes); } }
        public int BurstSprayStains { get { return Mathf.Max(0, burstSprayStains); } }
        public int BurstRoomStains { get { return Mathf.Max(0, burstRoomStains); } }
    }

}
