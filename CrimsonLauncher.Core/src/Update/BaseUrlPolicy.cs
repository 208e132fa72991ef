using CrimsonLauncher.Core.Diagnostics;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Whether a download base URL is safe to use (regardless of whether the listing is
/// signed), shared by the game/news download root and the launcher allow-list so the two
/// can never disagree.
/// </summary>
public static class BaseUrlPolicy
{
    /// <summary>True only for <c>https</c>, plus <c>http</c> to a loopback host
    /// (<c>127.0.0.0/8</c>, <c>::1</c>) for local testing.</summary>
    public static bool IsAllowed(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // The value is trimmed before parsing, so stray whitespace in config doesn't reject it. A
        // relative URL fails TryCreate and is refused.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        // Every other case is refused, such as ftp, file, or http to a non-loopback host.
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
    }

    /// <summary>
    /// The configured base URL when it is safe; otherwise null (and a log line). Callers
    /// fall back to their built-in default on null, so a bad config entry degrades to
    /// "no configured root" rather than a hard error.
    /// </summary>
    public static string? Accept(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        var trimmed = candidate.Trim();
        // The trimmed form is what callers get back, never the raw config text.
        if (IsAllowed(trimmed)) return trimmed;
        LauncherLog.Note($"ignoring the configured download base URL '{trimmed}': only https is accepted (http is allowed on loopback for local testing). Using the built-in URL instead.");
        return null;
    }
}
