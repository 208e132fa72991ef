/*
 * Runs one update pass for an install folder. It first gets a release manifest: from the local
 * cache, or from the origin with its signature checked against the configured key. When the origin
 * fails on the network, it falls back to the mirror. A manifest whose sequence is older than the
 * one recorded in installed.json is refused. The rest of the pass plans against installed.json and
 * downloads changed files in parallel into .partial files under .crimson. Each file's SHA-256 is
 * checked before it is moved into place. Files the release dropped are then deleted, and the
 * version and sequence are recorded. The object source starts as the origin and is replaced by the
 * mirror only when the manifest came from there, so the manifest fetch must come before any
 * download. UpdateAsync keeps that order.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Diagnostics;
using CrimsonLauncher.Core.Manifest;

namespace CrimsonLauncher.Core.Update;

/// <summary>What one update pass works on, set by the launcher's controller.</summary>
public sealed class UpdaterOptions
{
    public string InstallRoot { get; init; } = "";
    public string BaseUrl { get; init; } = "";

    /// <summary>ECDSA P-256 SPKI key (base64) that manifest.lock must be signed with.</summary>
    public string PublicKeyBase64 { get; init; } = "";

    /// <summary>
    /// Values below 1 are raised to 1 when the downloads start.
    /// </summary>
    public int MaxParallelDownloads { get; init; } = 64;
    public string MirrorBaseUrl { get; init; } = "";
}

/// <summary>
/// The update engine: fetches and verifies the signed manifest, plans against the installed
/// state, downloads what changed (resuming partial files), deletes what the release dropped and
/// records the new state.
/// </summary>
public sealed class Updater
{
    /// <summary>Per-request timeout of the launcher's HttpClient (until the response headers).</summary>
    public static TimeSpan ManifestAttemptBudget { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// With 3, attempts 1 and 2 may wait on Retry-After; the third 429 or 503 goes to
    /// EnsureSuccessStatusCode and throws.
    /// </summary>
    private const int MaxRetryAfterAttempts = 3;

    private readonly HttpClient _http;
    private readonly UpdaterOptions _options;
    private readonly string _crimsonDir;
    private readonly string _statePath;
    /// <summary>
    /// This is not readonly because a successful mirror fetch replaces it. Every later download
    /// then resolves through the mirror.
    /// </summary>
    private IObjectSource _source;

    /// <summary>Where the manifest of the last fetch came from.</summary>
    public ManifestSource LastManifestSource { get; private set; } = ManifestSource.Cdn;

    public Updater(HttpClient http, UpdaterOptions options)
    {
        _http = http;
        _options = options;
        // The .crimson folder holds installed.json, the manifest cache and the .partial files.
        _crimsonDir = Path.Combine(options.InstallRoot, ".crimson");
        _statePath = Path.Combine(_crimsonDir, "installed.json");
        _source = new CdnObjectSource(options.BaseUrl);
    }

    /// <summary>
    /// The verified manifest: a fresh <see cref="ManifestCache"/> entry, else manifest.lock and
    /// its signature from the origin. A manifest older than the installed state is refused. When
    /// the origin can't be reached, the mirror's latest release and its index are used instead.
    /// </summary>
    public async Task<ReleaseManifest> FetchVerifiedManifestAsync(CancellationToken ct)
    {
        var cache = new ManifestCache(_crimsonDir);
        // A cache hit makes no request and leaves LastManifestSource as it was, but the rollback
        // check still runs.
        if (ParseCached(cache) is { } cached) return RefuseRollback(cached);

        try
        {
            // A response without an ETag is cached with an empty one.
            var (body, etag) = await GetSignedAsync(_options.BaseUrl.TrimEnd('/') + "/manifest.lock", ct).ConfigureAwait(false);
            // The rollback check runs before the cache write, so a refused manifest is never
            // cached.
            var manifest = RefuseRollback(ReleaseManifest.Parse(body));
            cache.Write(body, etag ?? "");
            LastManifestSource = ManifestSource.Cdn;
            return manifest;
        }
        catch (Exception cdnFailure) when (cdnFailure is HttpRequestException
            || (cdnFailure is OperationCanceledException && !ct.IsCancellationRequested))
        {
            LauncherLog.Note($"the release origin failed ({cdnFailure.Message}); trying the mirror");
            try
            {
                return await FetchFromMirrorAsync(ct).ConfigureAwait(false);
            }
            catch (Exception mirrorFailure) when (!ct.IsCancellationRequested)
            {
                throw new MirrorFallbackFailedException(cdnFailure, mirrorFailure);
            }
        }
    }

    /// <summary>The mirror's latest signed manifest; its objects then come from the mirror's layers.</summary>
    private async Task<ReleaseManifest> FetchFromMirrorAsync(CancellationToken ct)
    {
        var latest = _options.MirrorBaseUrl.TrimEnd('/') + "/releases/latest/download/";
        var (body, _) = await GetSignedAsync(latest + "manifest.lock", ct).ConfigureAwait(false);
        var manifest = RefuseRollback(ReleaseManifest.Parse(body));
        var index = MirrorIndex.Parse(await _http.GetByteArrayAsync(latest + "mirror-index.json", ct).ConfigureAwait(false));
        // An index older than the manifest's sequence is refused, since its objects could belong
        // to an earlier release. A manifest without a sequence skips this check.
        if (manifest.Sequence is { } sequence && index.Sequence < sequence)
            throw new MirrorIndexStaleException(index.Sequence, sequence);

        // The source is swapped only after every check passed, so a failed mirror attempt leaves
        // the origin source in place.
        _source = new MirrorObjectSource(_options.MirrorBaseUrl, index);
        LastManifestSource = ManifestSource.Mirror;
        return manifest;
    }

    /// <summary>
    /// One update pass. Returns the manifest it installed; files finished before a failure stay
    /// recorded in installed.json.
    /// </summary>
    public async Task<ReleaseManifest> UpdateAsync(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        progress.Report(new UpdateProgress(UpdatePhase.CheckingForUpdates, 0, 0, 0, 0, ""));
        var manifest = await FetchVerifiedManifestAsync(ct).ConfigureAwait(false);
        // Writability is checked after the manifest fetch and before any state is read or written.
        await InstallRootProbe.EnsureWritableAsync(_options.InstallRoot).ConfigureAwait(false);

        // This is a fresh load. RefuseRollback reads the same file separately for its own check.
        var state = InstallState.Load(_statePath);
        var plan = UpdatePlanner.Build(manifest, state, _options.InstallRoot);
        if (plan.IsUpToDate)
        {
            progress.Report(new UpdateProgress(UpdatePhase.UpToDate, 0, 0, 0, 0, ""));
        }
        else
        {
            // Reports are serialized so that a finished file's report carries its own count.
            var gate = new object();
            long bytesDone = 0;
            var filesDone = 0;
            // Example with 3 files: the report for the second finished file carries filesDone = 2
            // and the byte total so far, both read under the same lock.
            void Report(string file, long bytes, bool finished)
            {
                lock (gate)
                {
                    bytesDone += bytes;
                    if (finished) filesDone++;
                    progress.Report(new UpdateProgress(UpdatePhase.Downloading, bytesDone, plan.BytesToDownload,
                        filesDone, plan.ToDownload.Count, file));
                }
            }

            try
            {
                // The token stops scheduling new files and is passed into each download.
                var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _options.MaxParallelDownloads), CancellationToken = ct };
                await Parallel.ForEachAsync(plan.ToDownload, parallel, async (file, token) =>
                {
                    await DownloadAsync(file, n => Report(file.Path, n, finished: false), token).ConfigureAwait(false);
                    // The shared Files dictionary is written under the gate. This line runs only
                    // after DownloadAsync verified and moved the file, because a bad hash throws
                    // first.
                    lock (gate) state.Files[file.Path] = file.Sha256;
                    // A finished report adds no bytes; those came in through the per-chunk
                    // callback.
                    Report(file.Path, 0, finished: true);
                }).ConfigureAwait(false);

                // Deletions happen only after every download succeeded, because a failed download
                // makes ForEachAsync throw before this loop.
                foreach (var path in plan.ToDelete)
                {
                    // ResolveUnder throws for a path that would leave the install root, before
                    // anything is deleted.
                    var full = ManifestPathPolicy.ResolveUnder(_options.InstallRoot, path);
                    if (File.Exists(full)) File.Delete(full);
                    state.Files.Remove(path);
                }
            }
            finally
            {
                // Files finished before a failure or cancel are saved. Version and sequence are
                // not updated yet, so the next pass plans again.
                state.Save(_statePath);
            }
        }

        // These are reached only by a pass with no exception, including an up-to-date one, and
        // then saved a second time.
        state.Version = manifest.Version;
        state.Sequence = manifest.Sequence;
        state.Save(_statePath);
        return manifest;
    }

    private static ReleaseManifest? ParseCached(ManifestCache cache)
    {
        if (cache.TryRead().Body is not { } body) return null;
        try
        {
            return ReleaseManifest.Parse(body);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException)
        {
            cache.Clear();
            return null;
        }
    }

    private ReleaseManifest RefuseRollback(ReleaseManifest manifest)
    {
        var lastApplied = InstallState.Load(_statePath).Sequence;
        // Examples of the rule: sequence 499 against a recorded 500 is refused, 500 against 500 is
        // accepted, and a manifest without a sequence is refused once one has been recorded.
        if (ManifestFreshness.IsRollback(manifest.Sequence, lastApplied))
            throw new ManifestRolledBackException(manifest.Sequence, lastApplied!.Value);
        return manifest;
    }

    /// <summary>The exact bytes at <paramref name="url"/>, verified against <c>url.sig</c>, and the ETag.</summary>
    private async Task<(byte[] Body, string? ETag)> GetSignedAsync(string url, CancellationToken ct)
    {
        // The exact response bytes are what gets verified, parsed and cached, so any
        // re-serialization would break the signature.
        using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // A failing .sig fetch raises the same network exception, which also leads to the mirror
        // fallback. Surrounding whitespace, such as a trailing newline, is trimmed.
        var signature = (await _http.GetStringAsync(url + ".sig", ct).ConfigureAwait(false)).Trim();
        if (!ManifestSignature.Verify(body, signature, _options.PublicKeyBase64))
            throw new ManifestUntrustedException(url);
        return (body, response.Headers.ETag?.Tag);
    }

    /// <summary>
    /// Downloads one object into its partial file under .crimson (resuming from the partial
    /// file's length), checks its SHA-256 and moves it into place.
    /// </summary>
    private async Task DownloadAsync(ManifestFile file, Action<long> onBytes, CancellationToken ct)
    {
        // Paths that would leave the root throw here, before any bytes are written.
        var destination = ManifestPathPolicy.ResolveUnder(_options.InstallRoot, file.Path);
        // The partial file's name comes from the path and the expected hash together. A new hash
        // for the same path starts a new partial file instead of resuming old bytes.
        var partial = Path.Combine(_crimsonDir,
            Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(file.Path + "\n" + file.Sha256))[..32] + ".partial");
        var have = File.Exists(partial) ? new FileInfo(partial).Length : 0;

        // Example: Size 100 with 100 bytes already on disk makes no request and goes straight to
        // the hash check. With 120 on disk, the hash check fails. A zero-size object is fetched
        // unless the source writes it locally.
        if (file.Size == 0 && _source.HandlesEmptyObjectsLocally)
            await File.WriteAllBytesAsync(partial, [], ct).ConfigureAwait(false);
        else if (have == 0 || have < file.Size)
            await FetchIntoAsync(file, partial, have, onBytes, ct).ConfigureAwait(false);

        var actual = await Hashing.Sha256FileAsync(partial, ct).ConfigureAwait(false);
        if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The bad partial file is removed, so the next pass starts at byte 0 rather than
            // resuming corrupt bytes.
            File.Delete(partial);
            throw new InvalidDataException($"'{file.Path}' downloaded with SHA-256 {actual}, the manifest says {file.Sha256}.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Existing installed files are replaced.
        File.Move(partial, destination, overwrite: true);
    }

    private async Task FetchIntoAsync(ManifestFile file, string partial, long have, Action<long> onBytes, CancellationToken ct)
    {
        // The loop repeats only after a Retry-After wait; every other outcome returns or throws.
        for (var attempt = 1; ; attempt++)
        {
            var location = _source.Resolve(file, have);
            using var request = new HttpRequestMessage(HttpMethod.Get, location.Url);
            // No Range header is sent for a whole-object request that starts at 0 with no end.
            if (location.From > 0 || location.To is not null)
                request.Headers.Range = new RangeHeaderValue(location.From, location.To);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            if (_source.HonorsRetryAfter && attempt < MaxRetryAfterAttempts
                && response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable
                && response.Headers.RetryAfter is { } retryAfter)
            {
                // The wait comes from Delta, or else from Date minus now; with neither, it is
                // zero. A Date already past gives a negative span, clamped to zero below.
                var wait = retryAfter.Delta ?? (retryAfter.Date - DateTimeOffset.UtcNow) ?? TimeSpan.Zero;
                LauncherLog.Note($"'{file.Path}': {(int)response.StatusCode}, retrying after {wait.TotalSeconds:0} s");
                await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, ct).ConfigureAwait(false);
                continue;
            }

            response.EnsureSuccessStatusCode();
            // A 206 appends to the partial file. Any other success, usually a 200, rewrites it
            // from the start.
            var append = response.StatusCode == HttpStatusCode.PartialContent;
            // For sources that require partial content, a whole asset or a wrong Content-Range is
            // refused, because it would write bytes from outside the object's slice.
            if (!append && _source.RequiresPartialContent)
                throw new MirrorRangeIgnoredException($"'{location.Url}' answered a range request with the whole asset.");
            if (append && _source.RequiresPartialContent
                && (response.Content.Headers.ContentRange is not { } range || range.From != location.From || range.To != location.To))
                throw new MirrorContentRangeMismatchException(
                    $"'{location.Url}' sent {response.Content.Headers.ContentRange} for bytes {location.From}-{location.To}.");

            // A 200 restarts the object from byte 0.
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // FileShare.None is workable because each file in the pass writes its own partial
            // file, named from its path and hash.
            await using var output = new FileStream(partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 81920, useAsync: true);
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // Each chunk's size feeds the shared byte counter, through UpdateAsync's Report.
                onBytes(read);
            }
            return;
        }
    }
}
