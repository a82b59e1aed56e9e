namespace DwarfInn
{
    /// <summary>Server-exact, serializable high-level guest trip condition.</summary>
    public enum TripState : byte { AtInn, AtShop }
}
