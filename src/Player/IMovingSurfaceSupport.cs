namespace Player
{
    /// <summary>
    /// REQUIRED, never inferred from BoxCollider presence, size, or material.
    /// A unitless centimetre gap over the same policy-supplied collider identity
    /// and 45 degree world-up cosine Grounded threshold; a narrow source body's
    /// collider is measured during preparation and saved as a policy-owned
    /// descriptor. Extra, weakly held or missing evidence never rides.
    /// </summary>
    public interface IMovingSurfaceSupport
    {
        /// <summary>
        /// Required, never inferred from the collider; gaps above this never ride.
        /// </summary>
        float MaximumGroundGap { get; }
    }
}
