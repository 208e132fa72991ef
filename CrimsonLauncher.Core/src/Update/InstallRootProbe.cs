namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Tests whether this install root really takes a write before anything relies on it —
/// creating a directory only proves the *folder* exists, not that files can be created inside
/// it.
/// </summary>
public static class InstallRootProbe
{
    /// <summary>
    /// Creates <c>.crimson</c> if needed, writes a small uniquely-named probe file, and
    /// deletes it — retrying briefly on a transient <see cref="IOException"/>. An access
    /// denial fails immediately.
    ///
    /// First sweeps any probe file a previous run left behind, so leftovers don't accumulate.
    /// A file that can't be deleted is left for a later run rather than failing the check.
    /// </summary>
    public static async Task EnsureWritableAsync(string installRoot)
    {
        var dir = Path.Combine(installRoot, ".crimson");
        // Does nothing if the folder already exists. An access denial here throws at once, outside
        // the retry loop.
        Directory.CreateDirectory(dir);

        // The PID and GUID keep probes from overlapping runs from sharing a name.
        var probe = Path.Combine(dir, $".write-probe-{Environment.ProcessId}-{Guid.NewGuid():N}");

        try
        {
            // Matches only this probe's name prefix, so other files in .crimson are left alone.
            foreach (var stale in Directory.EnumerateFiles(dir, ".write-probe*"))
            {
                if (stale == probe) continue;
                TryDelete(stale);
            }
        }
        catch
        {
            // Couldn't enumerate — the probe itself below will surface a real failure.
        }

        Exception? last = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // One byte is written under an exclusive share. The handle is closed before the
                // delete.
                using (var file = new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.None))
                    file.WriteByte(0);

                TryDelete(probe);
                return;
            }
            catch (UnauthorizedAccessException)
            {
                TryDelete(probe);
                throw; // a deny ACL won't fix itself on the next attempt — fail fast with the real reason
            }
            catch (IOException ex)
            {
                last = ex;
                // Waits 100 ms, then 200 ms. There is no wait after the third failure.
                if (attempt < 3) await Task.Delay(100 * attempt).ConfigureAwait(false);
            }
        }

        TryDelete(probe);
        // Reached only after three IOExceptions, so last is set.
        throw last!;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
