namespace DwarfInn
{
    /// <summary>The act a marking describes. Kinds are never aggregated: blood of any size stays its own kind.</summary>
    public enum EvidenceKind : byte
    {
        /// <summary>
        /// Light and heavy blood stay separate kinds and are never merged.
        /// </summary>
        LightBlood = 0,
        HeavyBlood = 1,
        Corpse = 2,
        Violence = 3,
        BodyCarrying = 4,
        Weapon = 5,
        Trespass = 6
    }
}
