using CrimsonLauncher.Core.Manifest;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// The release origin: <c>objects/&lt;sha256&gt;</c>. Resumes with an open-ended Range; a 200
/// answer starts the object again from byte 0.
/// </summary>
internal sealed class CdnObjectSource(string baseUrl) : IObjectSource
{
    private readonly string _baseUrl = baseUrl.TrimEnd('/');

    public ObjectLocation Resolve(ManifestFile file, long have)
        => new($"{_baseUrl}/objects/{file.Sha256.ToLowerInvariant()}", have, null);

    public bool RequiresPartialContent => false;
    public bool HandlesEmptyObjectsLocally => false;
    public bool HonorsRetryAfter => true;
}

/// <summary>
/// The mirror's release layers: each object is a byte range of a layer asset
/// (<c>releases/download/{tag}/{asset}</c>), found through <see cref="MirrorIndex"/>. Only a 206
/// with exactly the asked range is accepted; empty objects have no entry and are written locally.
/// </summary>
internal sealed class MirrorObjectSource(string mirrorBaseUrl, MirrorIndex index) : IObjectSource
{
    private readonly string _mirrorBaseUrl = mirrorBaseUrl.TrimEnd('/');

    public ObjectLocation Resolve(ManifestFile file, long have)
    {
        var entry = index.Resolve(file.Sha256, file.Size);
        return new($"{_mirrorBaseUrl}/releases/download/{entry.Tag}/{entry.Asset}",
            entry.Offset + have, entry.Offset + entry.Length - 1);
    }

    public bool RequiresPartialContent => true;
    public bool HandlesEmptyObjectsLocally => true;
    public bool HonorsRetryAfter => false;
}
