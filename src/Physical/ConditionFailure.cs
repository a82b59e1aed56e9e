namespace Physical
{
    /// <summary>Behaviour when an item runs out of condition. Policy-authored.</summary>
    public enum ConditionFailure : byte
    {
        /// <summary>
        /// What happens when condition reaches its end.
        /// </summary>
        Break = 0,
        Useless = 1,
        Degrade = 2
    }
}
