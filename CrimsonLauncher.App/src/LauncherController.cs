using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using CrimsonLauncher.Core.Manifest;
using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.App;

/// <summary>Wires the core updater to the UI: owns the HttpClient and the launch step.</summary>
public sealed class LauncherController
{
    private readonly HttpClient _http;
    private readonly UpdaterOptions _options;
    private readonly string _installRoot;
    private ReleaseManifest? _manifest;

    /// <summary>Where the verified manifest came from in the last update pass.</summary>
    public ManifestSource LastManifestSource { get; private set; }

    public LauncherController(string installRoot, string baseUrl, string publicKeyBase64,
        int maxParallelDownloads = 64,
        string mirrorBaseUrl = LauncherConfig.MirrorRepoUrl)
    {
        _installRoot = installRoot;

        // The connection cap scales with parallelism but never drops below 8. For example, 64
        // downloads give 16 connections and 20 give 8. Pooled connections are recycled every two
        // minutes.
        var handler = new SocketsHttpHandler
        {
            // Allow several HTTP/2 connections per host so parallel downloads are not
            // capped by the stream limit of a single connection.
            EnableMultipleHttp2Connections = true,
            MaxConnectionsPerServer = Math.Max(8, maxParallelDownloads / 4),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };

        ResilientHttp.ConfigureConnect(handler, baseUrl, supportsPerHostLimit: true);

        // HTTP/2 is requested, but the policy allows a fallback to HTTP/1.1. The timeout applies
        // to every request on this client, and buffered response bodies are capped at 128 MiB.
        _http = new HttpClient(handler)
        {
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            Timeout = Updater.ManifestAttemptBudget,
            MaxResponseContentBufferSize = 128L * 1024 * 1024,
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CrimsonLauncher/0.1");

        _options = new UpdaterOptions
        {
            InstallRoot = installRoot,
            BaseUrl = baseUrl,
            PublicKeyBase64 = publicKeyBase64,
            MaxParallelDownloads = maxParallelDownloads,
            MirrorBaseUrl = mirrorBaseUrl,
        };
    }

    /// <summary>Runs the full update pipeline. Must succeed before <see cref="Launch"/>.</summary>
    public async Task<bool> PrepareAsync(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // A fresh Updater is created for each pass, but the shared HttpClient keeps its connection
        // pool across passes.
        var updater = new Updater(_http, _options);
        _manifest = await updater.UpdateAsync(progress, ct);
        LastManifestSource = updater.LastManifestSource;

        // Detect files that are corrupt or missing and re-fetch just those paths.
        var tampered = await IntegrityChecker.FindTamperedAsync(_manifest, _installRoot, progress, ct);
        if (tampered.Count > 0)
        {
            progress.Report(new UpdateProgress(UpdatePhase.Verifying, 0, tampered.Sum(f => f.Size),
                0, tampered.Count, ""));

            // Forget the recorded state of the failed files, then re-run the ordinary updater pass.
            var statePath = Path.Combine(_installRoot, ".crimson", "installed.json");
            // Dropping these entries means the following UpdateAsync pass no longer has the failed
            // paths recorded as installed.
            var state = InstallState.Load(statePath);
            foreach (var file in tampered)
            {
                state.Files.Remove(file.Path);
            }
            state.Save(statePath);
            // The result is discarded. The manifest from the first pass stays in _manifest and
            // bounds the re-check below.
            await updater.UpdateAsync(progress, ct);

            // Refuse to continue if files are still wrong after the repair pass.
            var stillTampered = await IntegrityChecker.FindTamperedAsync(_manifest, _installRoot, progress, ct);
            // PrepareAsync only ever returns true. Every failure surfaces as an exception.
            if (stillTampered.Count > 0)
            {
                throw new IntegrityRepairException(stillTampered.Count);
            }
        }

        progress.Report(new UpdateProgress(UpdatePhase.Done, 0, 0, 0, 0, ""));
        return true;
    }

    /// <summary>
    /// The manual "repair my game files" action. Unlike <see cref="PrepareAsync"/> it does
    /// not trust the cached state: it rebuilds the state from the files on disk, keeping only
    /// the previous sequence number, then runs the updater to fetch whatever is missing or wrong.
    /// </summary>
    public async Task RepairAsync(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var updater = new Updater(_http, _options);

        // The verified manifest bounds the disk scan below.
        _manifest = await updater.FetchVerifiedManifestAsync(ct);

        // Only the sequence number carries over from the previous state.
        var statePath = Path.Combine(_installRoot, ".crimson", "installed.json");
        // Read now, because Save below overwrites the file with the rebuilt state.
        var previousSequence = InstallState.Load(statePath).Sequence;

        // Rebuild the state from the disk, then let the ordinary updater pass fetch whatever
        // is missing or wrong.
        var rebuilt = await StateRebuilder.RebuildFromDiskAsync(_manifest, _installRoot, progress, ct);
        // Assigned after the rebuild so the saved state keeps the previous sequence, or null if
        // none was recorded.
        rebuilt.Sequence = previousSequence;
        rebuilt.Save(statePath);

        await updater.UpdateAsync(progress, ct);
        LastManifestSource = updater.LastManifestSource;

        progress.Report(new UpdateProgress(UpdatePhase.Done, 0, 0, 0, 0, ""));
    }

    /// <summary>Starts the game's own launcher/client with the per-session launch token.</summary>
    public Process Launch()
    {
        // RepairAsync also sets _manifest, so a completed repair enables Launch as well.
        if (_manifest is null)
        {
            throw new InvalidOperationException("PrepareAsync must succeed before launching.");
        }

        var target = ManifestPathPolicy.ResolveUnder(_installRoot, _manifest.LaunchTarget);
        if (!File.Exists(target))
        {
            throw new FileNotFoundException("Launch target not found: " + target);
        }

        // 16 random bytes give a 32-character hex token that is fresh for every launch. It is
        // passed both as the only argument and in the environment, along with a Unix-seconds
        // timestamp.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // UseShellExecute must stay false, or the Environment entries below cannot be applied.
        var psi = new ProcessStartInfo
        {
            FileName = target,
            Arguments = token,
            WorkingDirectory = _installRoot,
            UseShellExecute = false,
        };
        psi.Environment["CRIMSON_LAUNCH_TOKEN"] = token;
        psi.Environment["CRIMSON_LAUNCH_TS"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

        // Downloaded files carry no execute bit.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(target, File.GetUnixFileMode(target)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }

        return Process.Start(psi)
            ?? throw new GameLaunchException("Failed to start the game process.");
    }
}
