namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Accion a tomar al comparar el launcher instalado con el publicado.
/// </summary>
public enum SelfUpdateAction
{
    /// <summary>
    /// None is 0, the default value of an unassigned SelfUpdateAction.
    /// </summary>
    None,
    NewerVersion,
    SameVersionDifferentBuild,
}

/// <summary>
/// Compara el launcher en ejecucion con el publicado. Las versiones se comparan en sus tres
/// primeras partes: 0.1.0.0 del ensamblado equivale al "0.1.0" publicado.
/// </summary>
public static class SelfUpdateDecision
{
    /// <summary>True only when the published version parses and equals the running one.</summary>
    public static bool NeedsLocalHash(Version current, string published)
        => TryThreePart(published) is { } pub && pub == ThreePart(current);

    /// <summary>
    /// Newer published: NewerVersion. Same version with a known local hash that differs:
    /// SameVersionDifferentBuild. Anything else (older, same build, unknown hash, unparsable): None.
    /// </summary>
    public static SelfUpdateAction Decide(Version current, string published, string publishedSha256, string? localHash)
    {
        if (TryThreePart(published) is not { } pub) return SelfUpdateAction.None;
        var cur = ThreePart(current);
        if (pub > cur) return SelfUpdateAction.NewerVersion;
        if (pub < cur || localHash is null) return SelfUpdateAction.None;
        return string.Equals(localHash, publishedSha256, StringComparison.OrdinalIgnoreCase)
            ? SelfUpdateAction.None
            : SelfUpdateAction.SameVersionDifferentBuild;
    }

    private static Version ThreePart(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    private static Version? TryThreePart(string published)
        => Version.TryParse(published, out var v) ? ThreePart(v) : null;
}
