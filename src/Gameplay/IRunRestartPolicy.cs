namespace Gameplay
{
    /// <summary>
    /// One resettable expedition contract. Project-only implementations that
    /// take equipment away, close the play mode, or otherwise cannot safely
    /// restore the expedition return false. Absence of a policy keeps the
    /// generic run restartable.
    /// </summary>
    public interface IRunRestartPolicy
    {
        /// <summary>
        /// False marks a run that cannot be restored safely; no policy keeps it restartable.
        /// </summary>
        bool CanRestart { get; }
        /// <summary>
        /// Requests a restart; the result reports whether it was accepted.
        /// </summary>
        bool RequestRestart();
    }
}
