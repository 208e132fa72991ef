using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CrimsonLauncher.App;

/// <summary>
/// User-editable launcher settings, persisted as indented JSON in the per-user
/// application data folder.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>
    /// This is the per-user roaming application data folder, not the install root.
    /// </summary>
    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrimsonPirates");

    public static string ConfigPath => Path.Combine(ConfigDir, "launcher.json");

    /// <summary>
    /// Null BaseUrl and Language are left out of the file instead of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Where the game lives. Empty until one is chosen.</summary>
    [JsonPropertyName("installRoot")]
    public string InstallRoot { get; set; } = "";

    /// <summary>Maximum number of parallel downloads.</summary>
    [JsonPropertyName("maxParallelDownloads")]
    public int MaxParallelDownloads { get; set; } = 64;

    /// <summary>Optional release origin override.</summary>
    [JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }

    /// <summary>Optional UI language.</summary>
    [JsonPropertyName("language")]
    public string? Language { get; set; }

    /// <summary>
    /// Only the value in use is clamped, while the stored value stays untouched. For example, 0
    /// becomes 1 and 500 becomes 128.
    /// </summary>
    [JsonIgnore]
    public int EffectiveParallelism => Math.Clamp(MaxParallelDownloads, 1, 128);

    /// <summary>True when the launcher has been pointed at an existing game folder.</summary>
    [JsonIgnore]
    public bool IsInstalled => !string.IsNullOrWhiteSpace(InstallRoot) && Directory.Exists(InstallRoot);

    /// <summary>
    /// A missing file yields defaults. Errors other than JSON and IO errors, such as access denied,
    /// propagate.
    /// </summary>
    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                // A file that contains the JSON literal null deserializes to null, which also
                // falls back to defaults.
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllBytes(ConfigPath), Options)
                    ?? new LauncherSettings();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A corrupt or unreadable settings file falls back to defaults.
        }

        return new LauncherSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDir);
        // Writing to a temporary file and then moving it over the target means a crash mid-write
        // leaves the previous launcher.json intact.
        var tempPath = ConfigPath + ".tmp";
        File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(this, Options));
        File.Move(tempPath, ConfigPath, overwrite: true);
    }

    /// <summary>
    /// Only IOException is swallowed, and a missing file is a no-op.
    /// </summary>
    public static void Delete()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }
        }
        catch (IOException)
        {
            // Best-effort.
        }
    }
}
