namespace DwarfInn
{
    /// <summary>Holder-local presentation state of a held offer.</summary>
    public enum OfferState : byte { Idle, Waiting, Accepted, Refused, Expired }
}
