using System.Text;
using CrimsonLauncher.Core.Diagnostics;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Last signed manifest, kept beside the installed state together with its ETag so a later
/// launch inside <see cref="MaxAge"/> can skip the network fetch.
///
/// File layout: the ETag on the first line, then the manifest bytes. Fail-closed throughout:
/// any read problem (missing, too old, unparsable, no ETag) is just "no cached manifest".
/// </summary>
internal sealed class ManifestCache(string crimsonDir)
{
    /// <summary>
    /// Stored in crimsonDir as manifest.cache, one file per install directory.
    /// </summary>
    private readonly string _path = Path.Combine(crimsonDir, "manifest.cache");

    /// <summary>
    /// Short-lived on purpose: a cache hit is a skipped fetch, so it can never discover an
    /// upstream change made after the cache was written. The age ceiling bounds that gap.
    /// </summary>
    internal static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Returns the cached (manifest bytes, ETag), or (null, null) when there is no usable
    /// cache. Never throws.
    /// </summary>
    internal (byte[]? Body, string? ETag) TryRead()
    {
        try
        {
            if (!File.Exists(_path)) return (null, null);

            // Age is measured from the file's last-write time, which is set when Write produced
            // it.
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(_path);
            // A negative age is a timestamp in the future. It is refused rather than treated as
            // fresh indefinitely.
            if (age > MaxAge || age < TimeSpan.Zero) return (null, null);

            var all = File.ReadAllBytes(_path);
            var newline = Array.IndexOf(all, (byte)'\n');
            // -1 means there is no newline. 0 means an empty ETag line. Both count as no cache.
            if (newline <= 0) return (null, null);

            // A whitespace-only ETag counts as none. The trim matches what Write stores.
            var etag = Encoding.UTF8.GetString(all, 0, newline) is var e && e.Trim().Length > 0
                ? e.Trim() : null;
            if (etag is null) return (null, null);

            // Everything after the first newline is the body, newlines included. For example, a
            // 12-byte file with '\n' at index 4 gives a 7-byte body.
            var body = new byte[all.Length - newline - 1];
            Array.Copy(all, newline + 1, body, 0, body.Length);
            return (body, etag);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Best-effort; write problems are noted and otherwise ignored (worst case, the next
    /// session pays one fetch). An empty ETag clears the cache instead.
    /// </summary>
    internal void Write(byte[] body, string etag)
    {
        // Clearing rather than keeping an old file means a body is never served beside an ETag it
        // didn't come with.
        if (string.IsNullOrWhiteSpace(etag))
        {
            Clear();
            return;
        }

        // The PID and GUID give each call its own temp file, so overlapping writers don't collide.
        var tmp = _path + $".{Environment.ProcessId}-{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var etagBytes = Encoding.UTF8.GetBytes(etag.Trim());
            using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                s.Write(etagBytes);
                s.WriteByte((byte)'\n');
                s.Write(body);
            }

            // Replaces the cache in one step, so TryRead sees the old file or the new one, never a
            // partial write.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            LauncherLog.Note($"could not record the manifest cache ({ex.GetType().Name}); it will be refetched");
        }
        finally
        {
            // Only a leftover from a failed write or move still exists at this point.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    internal void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }
}
