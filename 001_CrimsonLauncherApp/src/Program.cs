using CrimsonLauncher.Core.Diagnostics;
using CrimsonLauncher.Core.Localization;
using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.App;

/// <summary>
/// The start: <c>CrimsonLauncher</c> (prepare the game, then launch it),
/// <c>--headless --install DIR</c> (install or update DIR) and <c>--headless --install-full DIR</c>
/// (state rebuilt from the files on disk, then what is missing or wrong fetched).
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] argv)
    {
        var args = ParseArgs(argv);
        var headless = args.ContainsKey("headless");
        var settings = LauncherSettings.Load();
        Textos.Configurar(Textos.Parsear(settings.Language));

        if (LauncherConfig.IsUnconfigured)
        {
            Console.Error.WriteLine(Textos.T("This launcher build has no release key or origin configured.",
                "Este launcher no tiene configurada la llave de firma ni el servidor de descargas."));
            return 1;
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            var root = InstallRootResolver.Resolve(args, headless);
            var baseUrl = LauncherConfig.ResolveBaseUrl(AppContext.BaseDirectory, settings.BaseUrl);
            var controller = new LauncherController(root, baseUrl, LauncherConfig.SigningPublicKeyBase64,
                settings.EffectiveParallelism);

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

            if (controller.LastManifestSource == ManifestSource.Mirror)
            {
                Console.WriteLine(Textos.T("The main update server could not be reached: the files came from the backup server.",
                    "No se pudo contactar al servidor principal: los archivos vinieron del servidor de respaldo."));
            }

            settings.InstallRoot = root;
            settings.Save();
            LauncherLog.Note($"pass finished: {root}");

            if (!headless)
            {
                using var game = controller.Launch();
                Console.WriteLine(Textos.T($"{LauncherConfig.ProductName} started.", $"{LauncherConfig.ProductName} iniciado."));
            }

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(UpdateFailure.Describe(ex));
            LauncherLog.Error("the launcher's pass failed", ex);
            return 1;
        }
    }

    /// <summary><c>--name value</c> pairs; a bare <c>--name</c> has the value "true".</summary>
    private static Dictionary<string, string> ParseArgs(string[] argv)
    {
        var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < argv.Length; i++)
        {
            if (!argv[i].StartsWith("--", StringComparison.Ordinal)) continue;
            var hasValue = i + 1 < argv.Length && !argv[i + 1].StartsWith("--", StringComparison.Ordinal);
            args[argv[i][2..]] = hasValue ? argv[++i] : "true";
        }
        return args;
    }

    /// <summary>One console line per phase change and per finished file.</summary>
    private sealed class ConsoleProgress : IProgress<UpdateProgress>
    {
        private UpdatePhase? _phase;
        private int _filesDone;

        public void Report(UpdateProgress p)
        {
            if (p.Phase != _phase)
            {
                _phase = p.Phase;
                _filesDone = 0;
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

            if (p.Phase == UpdatePhase.Downloading && p.FilesDone > _filesDone)
            {
                _filesDone = p.FilesDone;
                Console.WriteLine($"  [{p.FilesDone}/{p.FilesTotal}] {p.CurrentFile}");
            }
        }
    }
}
