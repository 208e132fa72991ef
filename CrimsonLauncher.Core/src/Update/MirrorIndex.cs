using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CrimsonLauncher.Core.Update;

/// <summary>One object's location inside a release's layered archive: which release tag
/// carries it, the archive layer's asset name there, and the byte range it occupies inside
/// that layer.</summary>
public sealed class MirrorIndexEntry
{
    /// <summary>
    /// Tag and Asset reach download URLs only after IsSafeToken passes in Resolve.
    /// </summary>
    [JsonPropertyName("tag")]
    public string Tag { get; init; } = "";

    [JsonPropertyName("asset")]
    public string Asset { get; init; } = "";

    /// <summary>
    /// Resolve requires Offset to be 0 or more and Length to be above 0.
    /// </summary>
    [JsonPropertyName("offset")]
    public long Offset { get; init; }

    [JsonPropertyName("length")]
    public long Length { get; init; }
}

/// <summary>
/// <c>mirror-index.json</c>: maps a manifest object's content hash to the release tag
/// carrying that object, the archive layer's asset name there, and the byte range inside it.
/// No range an entry names is trusted on its own — the downloaded bytes must still verify
/// against the object hash from the signed manifest.
/// </summary>
public sealed class MirrorIndex
{
    /// <summary>
    /// Resolve never reads this value. Staleness against the manifest is judged by the caller.
    /// </summary>
    [JsonPropertyName("sequence")]
    public long Sequence { get; init; }

    /// <summary>
    /// Populated in place, so the parsed index keeps the case-insensitive comparer.
    /// </summary>
    [JsonPropertyName("objects")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, MirrorIndexEntry> Objects { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Property names bind case-insensitively. A JSON null literal throws InvalidDataException.
    /// </summary>
    public static MirrorIndex Parse(byte[] utf8)
        => System.Text.Json.JsonSerializer.Deserialize<MirrorIndex>(utf8, Options)
            ?? throw new InvalidDataException("mirror-index.json deserialized to null.");

    /// <summary>
    /// This index's entry for an object, or an exception naming the individual violation:
    /// no entry under the hash, an unsafe tag or asset name, a nonsensical range, or a length
    /// that disagrees with the manifest-declared size.
    /// </summary>
    public MirrorIndexEntry Resolve(string sha256, long manifestDeclaredSize)
    {
        // The checks run in order and the first failure throws, so each message names exactly one
        // violation.
        if (!Objects.TryGetValue(sha256, out var entry))
            throw new MirrorIndexRejectedException($"no mirror index entry for object '{sha256}'.");

        if (!IsSafeToken(entry.Tag))
            throw new MirrorIndexRejectedException($"object '{sha256}' names an unsafe release tag ('{entry.Tag}').");

        if (!IsSafeToken(entry.Asset))
            throw new MirrorIndexRejectedException($"object '{sha256}' names an unsafe asset name ('{entry.Asset}').");

        // An offset of 0 is valid. A zero or negative length is refused.
        if (entry.Offset < 0 || entry.Length <= 0)
            throw new MirrorIndexRejectedException($"object '{sha256}' has a non-sensical range (offset {entry.Offset}, length {entry.Length}).");

        // A positive manifest-declared size must agree with the indexed length; with none,
        // this check is skipped.
        if (manifestDeclaredSize > 0 && entry.Length != manifestDeclaredSize)
            throw new MirrorIndexRejectedException($"object '{sha256}' has index length {entry.Length}, which disagrees with the {manifestDeclaredSize}-byte size the signed manifest declares for it.");

        return entry;
    }

    /// <summary>
    /// Release tags and asset names are interpolated into download URLs; anything outside
    /// alphanumerics, dot, underscore and hyphen (or containing "..") is refused before
    /// reaching URL construction.
    /// </summary>
    private static readonly Regex TagAssetPattern = new("^[A-Za-z0-9._-]{1,100}$", RegexOptions.Compiled);

    /// <summary>
    /// The character class allows dots, so ".." is refused separately. "v1.2.0" passes, while "a/b"
    /// fails on the slash and "a..b" on the double dot.
    /// </summary>
    public static bool IsSafeToken(string token)
        => !string.IsNullOrEmpty(token) && TagAssetPattern.IsMatch(token) && !token.Contains("..", StringComparison.Ordinal);

    /// <summary>
    /// Declared below its use in Parse. Static initializers have all run before any static method
    /// is called.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>
/// An index entry was absent or failed one of the object channel's sanity checks.
/// </summary>
public sealed class MirrorIndexRejectedException : Exception
{
    public MirrorIndexRejectedException(string message) : base(message) { }
}

/// <summary>The mirror index's <c>sequence</c> is older than expected.</summary>
public sealed class MirrorIndexStaleException : Exception
{
    public long IndexSequence { get; }
    public long ManifestSequence { get; }

    public MirrorIndexStaleException(long indexSequence, long manifestSequence)
        : base($"Mirror index sequence {indexSequence} is older than the manifest's {manifestSequence}.")
    {
        IndexSequence = indexSequence;
        ManifestSequence = manifestSequence;
    }
}

/// <summary>The origin failed and the mirror fallback failed too; both failures are kept.</summary>
public sealed class MirrorFallbackFailedException : Exception
{
    public Exception CdnFailure { get; }
    public Exception MirrorFailure { get; }

    public MirrorFallbackFailedException(Exception cdnFailure, Exception mirrorFailure)
        : base($"Origin failed ({cdnFailure.Message}); mirror failed too ({mirrorFailure.Message}).", mirrorFailure)
    {
        CdnFailure = cdnFailure;
        MirrorFailure = mirrorFailure;
    }
}

/// <summary>The mirror answered a range request with the whole asset (200) instead of 206.</summary>
public sealed class MirrorRangeIgnoredException : Exception
{
    public MirrorRangeIgnoredException(string message) : base(message) { }
}

/// <summary>The mirror's Content-Range is not the range that was asked for.</summary>
public sealed class MirrorContentRangeMismatchException : Exception
{
    public MirrorContentRangeMismatchException(string message) : base(message) { }
}
