using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Manifest;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Deep check that every critical file is actually intact on disk, without downloading
/// anything. Cheap (local hashing only) and safe to run in the background.
/// </summary>
public static class IntegrityChecker
{
    public static async Task<IReadOnlyList<ManifestFile>> FindTamperedAsync(
        ReleaseManifest manifest, string installRoot,
        IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        // Only files flagged Critical are checked. A missing or altered non-critical file never
        // appears in the result.
        var critical = manifest.Files.Where(f => f.Critical).ToList();
        var tampered = new List<ManifestFile>();
        var done = 0;

        foreach (var file in critical)
        {
            ct.ThrowIfCancellationRequested();
            // Reported before hashing, so the count is files already finished, for example 0 of N
            // on the first file.
            progress?.Report(new UpdateProgress(UpdatePhase.Verifying, done, critical.Count, done, critical.Count, file.Path));

            var local = ManifestPathPolicy.ResolveUnder(installRoot, file.Path);

            // A missing critical file is damage just like a modified one — counting it as
            // intact here would leave a consumer that trusts this result believing the
            // install is whole when it isn't.
            if (!File.Exists(local)) { tampered.Add(file); done++; continue; }

            var actual = await Hashing.Sha256FileAsync(local, ct).ConfigureAwait(false);
            // Case-insensitive, so upper- and lower-case hex digests compare equal.
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                tampered.Add(file);

            done++;
        }

        // An empty list means every critical file exists and matches. Cancellation throws instead
        // of returning a partial list.
        return tampered;
    }
}

/// <summary>Critical files still damaged after the repair pass.</summary>
public sealed class IntegrityRepairException : Exception
{
    public int Count { get; }

    public IntegrityRepairException(int count)
        : base($"{count} critical file(s) are still damaged after the repair pass.") => Count = count;
}
