/*
 * Runs the console launcher. It reads `--name value` arguments and settings, and sets the message
 * language before anything is printed. Then it takes one of two paths. The interactive path checks
 * for a launcher self-update, shows news and server status, updates the game and launches it. The
 * headless path runs only an update pass or a full pass on the resolved folder. A single
 * CancellationTokenSource wired to Ctrl+C is passed to every network and update call. Any
 * exception inside the main try ends as a described message on stderr, a log entry and exit code
 * 1. The controller's progress goes to ConsoleProgress, which prints one line per phase change and
 * one per finished file.
 */
using System.Diagnostics;
using System.Reflection;
using CrimsonLauncher.Core.Diagnostics;
using CrimsonLauncher.Core.Localization;
using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.App;

/// <summary>
/// The start: <c>CrimsonLauncher</c> (self-update, news, server status, prepare the game, then
/// launch it), <c>--headless --install DIR</c> (install or update DIR) and
/// <c>--headless --install-full DIR</c> (state rebuilt from the files on disk, then what is
/// missing or wrong fetched).
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] argv)
    {
        // Option names are matched without regard to case. Example: `--headless --install /g`
        // gives headless = "true" and install = "/g".
        var args = ParseArgs(argv);
        var headless = args.ContainsKey("headless");
        var settings = LauncherSettings.Load();
        // The language is set before the first message, so even the configuration error below
        // comes out in the chosen language.
        Textos.Configurar(Textos.Parsear(settings.Language));

        // This exits before any file or network work when the build lacks its signing key or
        // origin.
        if (LauncherConfig.IsUnconfigured)
        {
            Console.Error.WriteLine(Textos.T("This launcher build has no release key or origin configured.",
                "Este launcher no tiene configurada la llave de firma ni el servidor de descargas."));
            return 1;
        }

        var exePath = Environment.ProcessPath;
        // When the process path is unknown, both this cleanup and the self-update below are
        // skipped.
        if (exePath is not null) SelfUpdater.CleanupOldExe(exePath);

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive on Ctrl+C, so the token can stop the running
        // pass and the catch below reports the result.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            // The root is resolved inside the try, so a bad or missing folder is reported like any
            // other failure.
            var root = InstallRootResolver.Resolve(args, headless);
            var baseUrl = LauncherConfig.ResolveBaseUrl(AppContext.BaseDirectory, settings.BaseUrl);
            if (!headless)
            {
                // One client, with the per-request timeout of Updater.ManifestAttemptBudget,
                // serves self-update, news and status. It is disposed when this block ends.
                using var http = new HttpClient { Timeout = Updater.ManifestAttemptBudget };
                // True means a newer launcher was already started with the same arguments, so this
                // process exits with 0 and leaves the pass to it.
                if (exePath is not null && await SelfUpdateAsync(http, baseUrl, exePath, argv, cts.Token))
                {
                    return 0;
                }

                await ShowNewsAsync(http, baseUrl, cts.Token);
                await ShowServerStatusAsync(http, baseUrl, cts.Token);
            }

            var controller = new LauncherController(root, baseUrl, LauncherConfig.SigningPublicKeyBase64,
                settings.EffectiveParallelism);

            // `--install-full` only counts together with `--headless`. An interactive run always
            // takes PrepareAsync.
            var full = headless && args.ContainsKey("install-full");
            LauncherLog.Note($"{(full ? "full pass" : "update pass")} started: {root} from {baseUrl}");
            Console.WriteLine(Textos.T($"Game folder: {root}", $"Carpeta del juego: {root}"));
            var progress = new ConsoleProgress();
            if (full)
            {
                await controller.RepairAsync(progress, cts.Token);
            }
            else
            {
                await controller.PrepareAsync(progress, cts.Token);
            }

            // This line is only a notice. The pass has already succeeded either way.
            if (controller.LastManifestSource == ManifestSource.Mirror)
            {
                Console.WriteLine(Textos.T("The main update server could not be reached: the files came from the backup server.",
                    "No se pudo contactar al servidor principal: los archivos vinieron del servidor de respaldo."));
            }

            // The root is saved only after the pass returned; a failing pass throws before this
            // and leaves the stored settings unchanged.
            settings.InstallRoot = root;
            settings.Save();
            LauncherLog.Note($"pass finished: {root}");

            if (!headless)
            {
                // The value Launch returns is disposed as soon as this block ends, right after the
                // message; Main then returns 0.
                using var game = controller.Launch();
                Console.WriteLine(Textos.T($"{LauncherConfig.ProductName} started.", $"{LauncherConfig.ProductName} iniciado."));
            }

            return 0;
        }
        catch (Exception ex)
        {
            // The user gets the short description of the failure, while the log keeps the full
            // exception.
            Console.Error.WriteLine(UpdateFailure.Describe(ex));
            LauncherLog.Error("the launcher's pass failed", ex);
            return 1;
        }
    }

    /// <summary>
    /// Replaces the launcher with a newer published one and starts it with the same arguments;
    /// true when this process should then exit.
    /// </summary>
    private static async Task<bool> SelfUpdateAsync(HttpClient http, string baseUrl, string exePath, string[] argv, CancellationToken ct)
    {
        // Without an entry assembly or version number, the current version counts as 0.0.0.
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        var result = await new SelfUpdater(http, baseUrl, LauncherConfig.SigningPublicKeyBase64)
            .CheckAndApplyAsync(current, exePath, ct);
        switch (result.Status)
        {
            case SelfUpdateStatus.Updated:
                Console.WriteLine(Textos.T($"The launcher was updated to {result.NewVersion}; restarting...",
                    $"El launcher se actualizó a la versión {result.NewVersion}; reiniciando..."));
                LauncherLog.Note($"self-update installed {result.NewVersion}; restarting");
                // The downloaded launcher carries no execute bit.
                if (!OperatingSystem.IsWindows())
                {
                    // The three execute bits are added to whatever mode the file already has, so
                    // that the Process.Start below can run it.
                    File.SetUnixFileMode(exePath, File.GetUnixFileMode(exePath)
                        | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }

                // The using disposes only the Process handle. The new launcher keeps running and
                // receives the same argv.
                using (Process.Start(exePath, argv)) { }
                return true;
            case SelfUpdateStatus.Skipped:
                LauncherLog.Note($"self-update skipped: {result.Error}");
                return false;
            // Any other status leaves the current launcher running, and the run goes on silently.
            default:
                return false;
        }
    }

    private static async Task ShowNewsAsync(HttpClient http, string baseUrl, CancellationToken ct)
    {
        // An empty list prints nothing, not even the heading. At most the first five items are
        // shown.
        var news = await NewsService.FetchAsync(http, baseUrl, ct);
        if (news.Count == 0) return;
        Console.WriteLine(Textos.T("News:", "Noticias:"));
        foreach (var item in news.Take(5))
        {
            Console.WriteLine($"  {item.Date}  {item.TituloVisible}");
            Console.WriteLine($"      {item.CuerpoVisible}");
            if (!string.IsNullOrWhiteSpace(item.Url)) Console.WriteLine($"      {item.Url}");
        }
    }

    private static async Task ShowServerStatusAsync(HttpClient http, string baseUrl, CancellationToken ct)
    {
        var status = await ServerStatusService.FetchAsync(http, baseUrl, ct);
        if (status is null)
        {
            Console.WriteLine(Textos.T("Server status: unavailable.", "Estado del servidor: no disponible."));
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Server time is the local UTC clock moved by the status offset. Example: 14:00 UTC with
        // UtcOffsetMinutes = -300 prints 09:00.
        var serverTime = now.ToOffset(TimeSpan.FromMinutes(status.UtcOffsetMinutes));
        Console.WriteLine(status.Online
            ? Textos.T($"Server: online, {status.PlayersOnline} player(s); server time {serverTime:HH:mm} ({status.TimeZoneLabel})",
                $"Servidor: en línea, {status.PlayersOnline} jugador(es); hora del servidor {serverTime:HH:mm} ({status.TimeZoneLabel})")
            : Textos.T($"Server: offline; server time {serverTime:HH:mm} ({status.TimeZoneLabel})",
                $"Servidor: fuera de línea; hora del servidor {serverTime:HH:mm} ({status.TimeZoneLabel})"));
        // A stale status is still printed above; this only adds a warning line.
        if (status.IsStale(now, status.ToleranceFor(TimeSpan.FromMinutes(5))))
        {
            Console.WriteLine(Textos.T("  (this status may be out of date)", "  (este estado puede estar desactualizado)"));
        }

        // A null result means no measurement succeeded, and it is printed as unreachable.
        var ping = await LatencyProbe.MeasureBestAsync(status.GameHost, status.GamePort, ct: ct);
        Console.WriteLine(ping is { } ms
            ? Textos.T($"  Ping: {ms} ms", $"  Ping: {ms} ms")
            : Textos.T("  Ping: unreachable", "  Ping: inalcanzable"));
    }

    /// <summary><c>--name value</c> pairs; a bare <c>--name</c> has the value "true".</summary>
    private static Dictionary<string, string> ParseArgs(string[] argv)
    {
        var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < argv.Length; i++)
        {
            // Tokens that are not options, and are not taken as an option's value, are skipped.
            if (!argv[i].StartsWith("--", StringComparison.Ordinal)) continue;
            // A following token that starts with `--` is never taken as a value. So in `--install
            // --headless`, install gets "true".
            var hasValue = i + 1 < argv.Length && !argv[i + 1].StartsWith("--", StringComparison.Ordinal);
            // A repeated name keeps its last value, and `--` alone becomes the empty name.
            args[argv[i][2..]] = hasValue ? argv[++i] : "true";
        }
        return args;
    }

    /// <summary>One console line per phase change and per finished file.</summary>
    private sealed class ConsoleProgress : IProgress<UpdateProgress>
    {
        /// <summary>
        /// This is null until the first report, so the first report always prints its phase line.
        /// </summary>
        private UpdatePhase? _phase;
        private int _filesDone;

        public void Report(UpdateProgress p)
        {
            if (p.Phase != _phase)
            {
                _phase = p.Phase;
                // The file counter starts over in each phase, so the check below compares only
                // against counts from the current phase.
                _filesDone = 0;
                // Any phase not listed here, including later additions to the enum, prints "Game
                // ready.".
                Console.WriteLine(p.Phase switch
                {
                    UpdatePhase.CheckingForUpdates => Textos.T("Checking for updates...", "Buscando actualizaciones..."),
                    UpdatePhase.Downloading => Textos.T($"Downloading {p.FilesTotal} file(s), {p.BytesTotal:N0} bytes...",
                        $"Descargando {p.FilesTotal} archivo(s), {p.BytesTotal:N0} bytes..."),
                    UpdatePhase.Verifying => Textos.T("Verifying game files...", "Verificando los archivos del juego..."),
                    UpdatePhase.Repairing => Textos.T("Repairing game files...", "Reparando los archivos del juego..."),
                    UpdatePhase.UpToDate => Textos.T("The game is up to date.", "El juego está al día."),
                    _ => Textos.T("Game ready.", "Juego listo."),
                });
            }

            // Reports that only add bytes keep the same FilesDone and print nothing. Each finished
            // file raises the count and prints one line.
            if (p.Phase == UpdatePhase.Downloading && p.FilesDone > _filesDone)
            {
                _filesDone = p.FilesDone;
                Console.WriteLine($"  [{p.FilesDone}/{p.FilesTotal}] {p.CurrentFile}");
            }
        }
    }
}
