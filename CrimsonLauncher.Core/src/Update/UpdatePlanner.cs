using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrimsonLauncher.Core.Manifest;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// IsUpToDate is derived from the two lists below.
/// </summary>
public sealed class UpdatePlan
{
    // Read-only: Build() is what fills this in, and nothing mutates it
    // afterward.
    public IReadOnlyList<ManifestFile> ToDownload { get; init; } = Array.Empty<ManifestFile>();
    public IReadOnlyList<string> ToDelete { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Sum of <see cref="ManifestFile.Size"/> over <see cref="ToDownload"/> only --
    /// not the whole manifest.
    /// </summary>
    public long BytesToDownload { get; init; }

    /// <summary>
    /// BytesToDownload plays no part; a zero-size file still keeps the plan from being up to date.
    /// </summary>
    public bool IsUpToDate => ToDownload.Count == 0 && ToDelete.Count == 0;
}

public static class UpdatePlanner
{
    /// <summary>
    /// Build the current manifest/state plan. <paramref name="installRoot"/> decides
    /// which absent files the updater must restore.
    /// </summary>
    public static UpdatePlan Build(ReleaseManifest manifest, InstallState state, string installRoot)
    {
        var toDownload = new List<ManifestFile>();
        long bytes = 0;
        foreach (var file in manifest.Files)
        {
            // ResolveUnder rather than Path.Combine, so the resolved path stays
            // inside the install root.
            var destination = ManifestPathPolicy.ResolveUnder(installRoot, file.Path);

            // Install-only files are downloaded only when missing locally.
            // Everything else is downloaded when the local file is missing or
            // its hash recorded in state.json does not match the manifest.
            if (file.InstallOnly)
            {
                // An install-only file is never re-fetched once it exists, whatever its content.
                // Being in the manifest, it is never deleted either.
                if (!File.Exists(destination)) { toDownload.Add(file); bytes += file.Size; }
                continue;
            }

            // Only the hash recorded in state is compared; files on disk are not hashed here. A
            // file changed outside the launcher is only caught after StateRebuilder rebuilds the
            // state.
            var hasState = state.Files.TryGetValue(file.Path, out var recorded);
            if (!hasState || !string.Equals(recorded, file.Sha256, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(destination))
            {
                toDownload.Add(file);
                // Example: two stale files of 1,000 and 2,500 bytes give BytesToDownload 3,500.
                bytes += file.Size;
            }
        }

        // Files recorded in state but absent from the manifest (renamed/removed
        // assets). Exact, case-insensitive paths, never prefix or segment matching.
        var manifestPaths = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Deletions come only from state keys, so files in the folder that state never recorded
        // are never deleted.
        var toDelete = state.Files.Keys.Where(p => !manifestPaths.Contains(p)).ToList();

        return new UpdatePlan { ToDownload = toDownload, ToDelete = toDelete, BytesToDownload = bytes };
    }
}
