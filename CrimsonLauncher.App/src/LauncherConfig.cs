using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.App;

/// <summary>Build-time constants so a fork can re-point the launcher without editing code.</summary>
public static class LauncherConfig
{
    public const string ProductName = "Crimson Pirates";

    /// <summary>
    /// ECDSA P-256 public key (SPKI, base64) that releases must be signed with.
    /// </summary>
    public const string SigningPublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEW+Vw4Oc+mcDovXuD8W5UsG0ejXYyUWFmpiJTcfnsguK0fIx2KOzopKiIx8FGUztT7JGITF/o9764G6DEmjSlpw==";

    /// <summary>
    /// Fallback release origin, used only when neither the preferred value nor a baseurl.txt
    /// beside the exe names an acceptable one.
    /// </summary>
    public const string DefaultBaseUrl = "https://cdn.launcher-host.example";

    /// <summary>
    /// Picks the release origin: an explicit valid choice wins, then a baseurl.txt sitting
    /// beside the executable, then the built-in default. Values the policy rejects are skipped.
    /// </summary>
    public static string ResolveBaseUrl(string exeDir, string? preferred = null)
    {
        // Accept yields null for a missing or rejected value, so either one falls through to
        // baseurl.txt.
        if (BaseUrlPolicy.Accept(preferred) is { } chosen)
        {
            return chosen;
        }

        var overrideFile = Path.Combine(exeDir, "baseurl.txt");
        // The file's contents pass through the same policy as the preferred value. A rejected file
        // is ignored rather than raising an error, and the default applies.
        if (File.Exists(overrideFile) && BaseUrlPolicy.Accept(File.ReadAllText(overrideFile)) is { } fromFile)
        {
            return fromFile;
        }

        return DefaultBaseUrl;
    }

    /// <summary>The mirror repository used as the fallback release source.</summary>
    public const string MirrorRepoUrl = "https://github.com/example-owner/game-releases";

    /// <summary>Community Discord.</summary>
    public const string DiscordUrl = "https://discord.gg/example-invite";

    /// <summary>The website every launcher link points at (news / ranking / guides / register).</summary>
    public const string WebsiteUrl = "https://web.launcher-host.example";

    /// <summary>
    /// These links are composed from WebsiteUrl at compile time, so changing that one constant
    /// re-points all four.
    /// </summary>
    public const string NewsUrl = WebsiteUrl + "/#news";
    public const string RankingUrl = WebsiteUrl + "/ranking.html";
    public const string GuidesUrl = WebsiteUrl + "/guides/";
    public const string RegisterUrl = WebsiteUrl + "/register.html";

    /// <summary>True while the placeholder key/URL are still in place.</summary>
    public static bool IsUnconfigured =>
        SigningPublicKeyBase64.StartsWith("REPLACE_", StringComparison.Ordinal)
        || DefaultBaseUrl.Contains("REPLACE-WITH-YOUR-CDN", StringComparison.Ordinal);
}
