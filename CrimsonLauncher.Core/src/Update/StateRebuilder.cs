using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Manifest;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Reconstructs state.json from the files already on disk, checked against
/// the current release manifest rather than against whatever state.json
/// used to claim. Only files whose hash matches the manifest are recorded.
/// </summary>
public static class StateRebuilder
{
    /// <summary>
    /// Missing files and files whose hash differs are left out of the state, so the planner later
    /// schedules them for download. The state takes the manifest's version even if no file matched.
    /// </summary>
    public static async Task<InstallState> RebuildFromDiskAsync(
        ReleaseManifest manifest,
        string installRoot,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        var state = new InstallState { Version = manifest.Version };
        var done = 0;
        var total = manifest.Files.Count;
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // This is reported before each file, so done counts finished files. The byte fields
            // carry file counts, so Fraction is the share of files checked.
            progress?.Report(new UpdateProgress(UpdatePhase.Verifying, done, total, done, total, file.Path));

            var fullPath = ManifestPathPolicy.ResolveUnder(installRoot, file.Path);
            if (File.Exists(fullPath))
            {
                var hash = await Hashing.Sha256FileAsync(fullPath, ct).ConfigureAwait(false);
                if (string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    state.Files[file.Path] = hash;
            }
            done++;
        }
        return state;
    }
}
