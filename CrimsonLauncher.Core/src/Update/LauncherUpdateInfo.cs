using System.Text.Json.Serialization;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Self-update descriptor for the launcher. Deliberately separate from the game manifest so
/// the launcher and the game files keep independent version lines.
/// </summary>
public sealed class LauncherUpdateInfo
{
    /// <summary>
    /// These settings affect only ToUtf8Bytes output. Parse reads with the same case-sensitive
    /// property names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The deserializer uses this parameterless constructor.
    /// </summary>
    public LauncherUpdateInfo() { }

    /// <summary>Launcher semver (e.g. "0.1.0"); compared against the running assembly.</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "0.0.0";

    /// <summary>Lowercase hex SHA-256 of the update EXE for this version.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    /// <summary>Direct download URL of the update EXE.</summary>
    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    public byte[] ToUtf8Bytes() => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this, Options);

    /// <summary>
    /// A JSON null literal becomes InvalidDataException. Malformed JSON throws JsonException from
    /// the serializer.
    /// </summary>
    public static LauncherUpdateInfo Parse(byte[] utf8)
        => System.Text.Json.JsonSerializer.Deserialize<LauncherUpdateInfo>(utf8, Options)
           ?? throw new InvalidDataException("Launcher update descriptor deserialized to null.");
}
