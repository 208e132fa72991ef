using System.Text.Json.Serialization;

namespace CrimsonLauncher.Core.Manifest;

/// <summary>
/// The signed release manifest (<c>manifest.lock</c>): the game version, its generation counter,
/// the file the launcher starts, and every file of the release.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>
    /// Property names are case-sensitive, as in <see cref="Update.LauncherUpdateInfo"/>.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    /// <summary>Generation counter; null when the manifest carries none (see ManifestFreshness).</summary>
    [JsonPropertyName("sequence")]
    public long? Sequence { get; init; }

    /// <summary>Relative path of the game client that Launch starts.</summary>
    [JsonPropertyName("launchTarget")]
    public string LaunchTarget { get; init; } = "";

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; init; } = new();

    public byte[] ToUtf8Bytes() => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this, Options);

    /// <summary>
    /// A JSON null literal becomes InvalidDataException. Malformed JSON throws JsonException from
    /// the serializer.
    /// </summary>
    public static ReleaseManifest Parse(byte[] utf8)
        => System.Text.Json.JsonSerializer.Deserialize<ReleaseManifest>(utf8, Options)
           ?? throw new InvalidDataException("Release manifest deserialized to null.");
}

/// <summary>One file of a release: relative path, content hash and size.</summary>
public sealed class ManifestFile
{
    /// <summary>Relative, '/'-separated path under the install root.</summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    /// <summary>Lowercase hex SHA-256 of the content; also the object's name on the origin.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>Checked on disk after every update pass (IntegrityChecker).</summary>
    [JsonPropertyName("critical")]
    public bool Critical { get; init; }

    /// <summary>Downloaded only when missing locally, never overwritten (UpdatePlanner).</summary>
    [JsonPropertyName("installOnly")]
    public bool InstallOnly { get; init; }
}

/// <summary>A manifest whose signature does not verify against the launcher's public key.</summary>
public sealed class ManifestUntrustedException : Exception
{
    public ManifestUntrustedException(string url)
        : base($"The manifest at {url} is not signed by the release key.") { }
}
