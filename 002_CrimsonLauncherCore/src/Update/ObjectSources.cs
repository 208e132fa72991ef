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
