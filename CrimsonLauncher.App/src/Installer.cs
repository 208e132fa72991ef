namespace CrimsonLauncher.App;

/// <summary>Where the game goes when nothing else names an install root.</summary>
public static class Installer
{
    /// <summary>The default game folder, under the user's local app-data folder.</summary>
    public static string DefaultInstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrimsonPirates", "Game");
}
