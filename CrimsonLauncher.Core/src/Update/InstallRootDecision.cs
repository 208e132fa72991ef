namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Pure decision logic for which folder this launcher treats as its install root, kept
/// separate from the registry-backed implementation so tests can cover every branch below
/// without touching the real registry.
/// </summary>
public static class InstallRootDecision
{
    /// <summary>
    /// Precedence: an explicit argument, then the saved root, then the executable's own
    /// directory when it holds an install bundle, then the default root.
    /// <paramref name="exeDirHasBundle"/> must mean "this directory genuinely holds an install
    /// bundle to run out of", not merely "this is the folder the launcher exe was loaded from".
    /// </summary>
    public static string Resolve(string? explicitArg, string? savedRoot, string exeDir, bool exeDirHasBundle, string defaultRoot)
    {
        // Whitespace-only values count as absent. Non-blank values are returned as given,
        // untrimmed.
        if (!string.IsNullOrWhiteSpace(explicitArg)) return explicitArg;
        if (!string.IsNullOrWhiteSpace(savedRoot)) return savedRoot;
        // The exe's folder wins over the default only when it holds a bundle.
        if (exeDirHasBundle) return exeDir;
        return defaultRoot;
    }
}
