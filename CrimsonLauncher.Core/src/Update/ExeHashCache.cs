using System.Text.Json.Serialization;
using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Diagnostics;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Persists <c>file path → last SHA-256</c> for files this machine has already hashed once
/// and whose length + last-write time haven't moved since, so a later launch doesn't have to
/// read the whole file again.
///
/// <list type="bullet">
/// <item>A missing, corrupt, or unparseable cache is "no information": it degrades to
///   "re-hash the file", never to "skip verification". A missing or unreadable
///   <c>exePath</c> returns null.</item>
/// <item>A hit requires <b>both</b> <c>Length</c> and <c>LastWriteTimeUtc.Ticks</c> to match
///   exactly, plus a full-length stored hash.</item>
/// </list>
/// Concurrency: a directory-scoped named mutex (<see cref="DirectoryScopedName"/>)
/// serializes this file's read-modify-write across overlapping update passes. Without it a
/// lost update here is harmless (a modest re-hash next time), so a failure to create or
/// acquire the mutex never stops the hash from being returned.
/// </summary>
public static class ExeHashCache
{
    /// <summary>
    /// Lives in cacheDir when one is given, otherwise in LauncherLog.Dir.
    /// </summary>
    private const string FileName = "exe-hash.json";

    /// <summary>
    /// Path records the caller's spelling. The dictionary key is the normalized Key form.
    /// </summary>
    private sealed class Entry
    {
        [JsonPropertyName("path")]
        public string Path { get; init; } = "";

        [JsonPropertyName("length")]
        public long Length { get; init; }

        [JsonPropertyName("writtenUtcTicks")]
        public long WrittenUtcTicks { get; init; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; init; } = "";
    }

    /// <summary>
    /// Lower-cased, fully-resolved — on Windows two spellings of the same path
    /// (<c>C:\Foo\crimson.exe</c> vs <c>c:\foo\Crimson.exe</c>) must collapse to one key.
    /// </summary>
    private static string Key(string exePath)
    {
        try { return Path.GetFullPath(exePath).ToLowerInvariant(); }
        catch { return exePath.ToLowerInvariant(); }
    }

    /// <summary>
    /// Returns the cached SHA-256 for <paramref name="exePath"/> if (and only if) this machine
    /// has hashed it before and its length + last-write time still match; otherwise computes
    /// it via <see cref="Hashing.Sha256FileAsync"/> and records it for next time before
    /// returning (best-effort: a failed cache write still returns the real hash). Returns null
    /// when the file doesn't exist or can't be hashed.
    /// </summary>
    public static async Task<string?> GetAsync(string exePath, CancellationToken ct, string? cacheDir = null)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(exePath);
            if (!info.Exists) return null;
        }
        catch { return null; } // unreadable/bad path — let the caller's own hashing attempt deal with it

        // Read without the mutex. Writes go through a rename, so this sees a whole old or new
        // file, and a failed read only costs a re-hash.
        var existing = TryRead(cacheDir).GetValueOrDefault(Key(exePath));
        if (existing is not null
            && existing.Length == info.Length
            && existing.WrittenUtcTicks == info.LastWriteTimeUtc.Ticks
            && existing.Sha256.Length == 64) // never trust a short/corrupt entry
        {
            return existing.Sha256;
        }

        string hash;
        try { hash = await Hashing.Sha256FileAsync(exePath, ct).ConfigureAwait(false); }
        catch { return null; } // locked/unreadable — not cached, next session re-attempts

        // Re-stat after hashing: a writer landing between our read and here must not get
        // cached as if it were what we hashed. Best-effort all the way through.
        try
        {
            var after = new FileInfo(exePath);
            // The file changed while it was being hashed. The hash is still returned but not
            // cached, so the stamps can't pair with other content.
            if (after.Length != info.Length || after.LastWriteTimeUtc.Ticks != info.LastWriteTimeUtc.Ticks) return hash;

            // The stamps come from the stat taken before hashing, which is exactly what a later
            // launch compares against.
            var entry = new Entry
            {
                Path = exePath,
                Length = info.Length,
                WrittenUtcTicks = info.LastWriteTimeUtc.Ticks,
                Sha256 = hash,
            };

            Mutex? mutex = null;
            // Created unowned. Ownership comes only from WaitOne below.
            try { mutex = new Mutex(false, MutexNameFor(cacheDir)); }
            catch { /* fall through without the mutex — a lost concurrent write here is benign, see class doc */ }
            var gotIt = false;
            try
            {
                // The wait is capped at 15 s. On a timeout gotIt stays false, and because the
                // mutex exists the write is skipped.
                try { gotIt = mutex?.WaitOne(TimeSpan.FromSeconds(15)) ?? false; }
                catch (AbandonedMutexException) { gotIt = true; }

                // Writes when the mutex is held or could not be created at all. Only a timed-out
                // wait skips the write.
                if (gotIt || mutex is null)
                {
                    // Re-read under the mutex so entries that another process added since the
                    // first read survive this write.
                    var all = TryRead(cacheDir);
                    all[Key(exePath)] = entry;
                    TryWrite(cacheDir, all);
                }
            }
            finally
            {
                // ReleaseMutex is called only when owned, because releasing an unowned mutex
                // throws.
                if (gotIt) { try { mutex!.ReleaseMutex(); } catch { } }
                mutex?.Dispose();
            }
        }
        catch { /* best-effort — the hash itself is already correct and returned */ }

        return hash;
    }

    // `dir` lets tests point this at an isolated, disposable directory; null keeps the real
    // cache location (`LauncherLog.Dir`).
    private static string CachePathIn(string? dir) => Path.Combine(dir ?? LauncherLog.Dir, FileName);

    private static string MutexNameFor(string? dir)
        => DirectoryScopedName.MutexName("ExeHashCache", dir ?? LauncherLog.Dir);

    /// <summary>
    /// Every failure returns an empty map, which callers treat as "nothing cached".
    /// </summary>
    private static Dictionary<string, Entry> TryRead(string? dir)
    {
        try
        {
            var path = CachePathIn(dir);
            if (!File.Exists(path)) return new Dictionary<string, Entry>();
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllBytes(path)) ?? new Dictionary<string, Entry>();
        }
        catch { return new Dictionary<string, Entry>(); }
    }

    /// <summary>
    /// Temp file + rename so a crash mid-write can't leave a half-written file behind (bad
    /// JSON would only degrade to "no cache" anyway). Best-effort, like every other write here.
    /// </summary>
    private static void TryWrite(string? dir, Dictionary<string, Entry> all)
    {
        try
        {
            Directory.CreateDirectory(dir ?? LauncherLog.Dir);
            var path = CachePathIn(dir);
            // The PID and GUID give each call its own temp file, including writers that went ahead
            // without the mutex.
            var tmp = $"{path}.{Environment.ProcessId}-{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(tmp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(all));
                // Replaces the cache in one step, so readers see either the old file or the new
                // one.
                File.Move(tmp, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file is gone. This only removes a leftover from
                // a failed write or move.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
        catch { /* best-effort — the caller already has a correct hash in hand */ }
    }
}
