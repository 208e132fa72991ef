namespace CrimsonLauncher.Core.Update;

/// <summary>A signed manifest whose counter is older than the installed state's.</summary>
public sealed class ManifestRolledBackException : Exception
{
    /// <summary>Null when the rejected manifest carried no <c>sequence</c>.</summary>
    public long? Offered { get; }
    /// <summary>
    /// This is non-nullable because IsRollback only reports a rollback when the install has a
    /// counter. For example, 500 rejects an offered 499 or none at all, while an offered 500
    /// passes.
    /// </summary>
    public long LastApplied { get; }

    public ManifestRolledBackException(long? offered, long lastApplied)
        : base($"Manifest sequence {offered?.ToString() ?? "(none)"} is older than the installed {lastApplied}.")
    {
        Offered = offered;
        LastApplied = lastApplied;
    }
}

/// <summary>
/// The signed manifest's generation counter and the rollback decision built on it.
/// Purely about bookkeeping — signature verification happens elsewhere, and every
/// comparison here runs only on a manifest that has already verified.
/// </summary>
public static class ManifestFreshness
{
    /// <summary>
    /// True when the install has a recorded counter and the manifest being offered either
    /// carries a LOWER counter or carries none at all. An install without a counter has no
    /// floor yet (the first applied manifest seeds it).
    /// </summary>
    public static bool IsRollback(long? offered, long? lastApplied)
        => lastApplied is not null && (offered is null || offered.Value < lastApplied.Value);

    /// <summary>
    /// The next counter value: the clock, but always strictly above the last applied one,
    /// even when the wall clock stepped backward between applies.
    /// </summary>
    public static long NextSequence(long? previous, long clockUnixSeconds)
        => previous is null ? clockUnixSeconds : Math.Max(checked(previous.Value + 1), clockUnixSeconds);
}
