using System.Text.Json.Serialization;
using CrimsonLauncher.Core.Diagnostics;

namespace CrimsonLauncher.Core.Update;

/// <summary>Local record of what's installed. Read on every launch so the splash can show the
/// real installed version and the update check can compare against it.</summary>
public sealed class InstallState
{
    /// <summary>
    /// Null-skipping drops "sequence" while it is unset, so a state without a floor writes no
    /// field.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("files")]
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Generation counter of the most recent signed manifest this launcher applied — the
    /// rollback floor for the next manifest it considers.
    ///
    /// Null on any install that predates the counter: the first signed manifest such an
    /// install accepts seeds it.
    /// </summary>
    [JsonPropertyName("sequence")]
    public long? Sequence { get; set; }

    public static InstallState Load(string path)
    {
        // A missing file gives a fresh state with Sequence null, which means no rollback floor.
        if (!File.Exists(path)) return new InstallState();

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<InstallState>(File.ReadAllBytes(path), Options) ?? new InstallState();
        }
        catch (System.Text.Json.JsonException ex)
        {
            LauncherLog.Note($"installed.json could not be parsed ({ex.Message}); continuing from an empty state — the rollback floor for this install is reset until the next update records one");
            return new InstallState();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Temp + move: a crash mid-write must not leave a truncated installed.json, which Load
        // would treat as "nothing installed" and re-download everything next launch.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this, Options));
        // Overwrites the old file in one step, so Load sees either the previous content or the new
        // content.
        File.Move(tmp, path, overwrite: true);
    }
}
