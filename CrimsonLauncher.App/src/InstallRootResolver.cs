using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.App;

/// <summary>
/// Resolves the install root from an explicit install argument (headless only), the
/// remembered setting, the launcher's own folder or the default install root.
/// </summary>
public static class InstallRootResolver
{
    public static string Resolve(IReadOnlyDictionary<string, string> args, bool headless)
    {
        // Stays null outside headless mode, so only the remembered root, the exe folder or the
        // default can apply.
        string? requested = null;
        // An argument whose value is "true" carries no path and is skipped; a bare install-full
        // falls through to the install argument.
        if (headless)
        {
            // A full-installer job takes precedence over a plain install argument.
            if (args.TryGetValue("install-full", out var full) && full != "true")
            {
                requested = full;
            }
            else if (args.TryGetValue("install", out var path) && path != "true")
            {
                requested = path;
            }
        }

        // A remembered root counts only while its folder still exists, because IsInstalled checks
        // Directory.Exists.
        var settings = LauncherSettings.Load();
        var exeDir = AppContext.BaseDirectory;
        return Normalise(InstallRootDecision.Resolve(
            explicitArg: requested,
            savedRoot: settings.IsInstalled ? settings.InstallRoot : null,
            exeDir: exeDir,
            exeDirHasBundle: File.Exists(Path.Combine(exeDir, ".crimson", "installed.json")),
            defaultRoot: Installer.DefaultInstallRoot));
    }

    /// <summary>
    /// Makes the root absolute and drops a trailing separator. If GetFullPath throws on a malformed
    /// path, the raw value is returned unchanged.
    /// </summary>
    private static string Normalise(string path)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            return path;
        }
    }
}
