namespace CrimsonLauncher.Core.Manifest;

/// <summary>
/// Keeps every path a manifest names inside the install root: relative, no drive or ':',
/// no '..' segment. '/' and '\' both separate segments.
/// </summary>
public static class ManifestPathPolicy
{
    private static readonly char[] Separators = ['/', '\\'];

    public static bool IsSafeRelativePath(string path) => RefusalReason(path) is null;

    /// <summary>Why the path is refused, as a short phrase; null when it is acceptable.</summary>
    public static string? RefusalReason(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "the path is empty";
        if (path.IndexOfAny(Separators) == 0 || Path.IsPathRooted(path)) return "the path is rooted";
        if (path.Contains(':')) return "the path carries a drive or ':'";
        if (path.Split(Separators).Contains("..")) return "the path has a '..' segment";
        return null;
    }

    /// <summary>
    /// The full path of <paramref name="path"/> inside <paramref name="root"/>, or
    /// <see cref="ManifestPathRejectedException"/> when it is refused or would leave the root.
    /// </summary>
    public static string ResolveUnder(string root, string path)
    {
        if (RefusalReason(path) is { } reason)
            throw new ManifestPathRejectedException($"Manifest path '{path}' refused: {reason}.");

        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(fullRoot,
            string.Join(Path.DirectorySeparatorChar, path.Split(Separators))));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ManifestPathRejectedException($"Manifest path '{path}' refused: it leaves the install folder.");
        return full;
    }
}

/// <summary>A manifest path that would be written outside the install root.</summary>
public sealed class ManifestPathRejectedException : Exception
{
    public ManifestPathRejectedException(string message) : base(message) { }
}
