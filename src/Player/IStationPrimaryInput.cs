namespace Player
{
    /// <summary>
    /// Marker for a boarded station that takes the primary interact key for itself while
    /// occupied (a helm, a hand-worked control). The secondary key may still leave it, unless
    /// the station also reserves secondary input through <see cref="IStationControlInput"/>.
    /// </summary>
    public interface IStationPrimaryInput
    {
    }
}
