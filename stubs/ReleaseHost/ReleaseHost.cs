// STAND-IN: the publisher's release pipeline and its web hosting, which this project does not
// hold. It writes the release layout that the launcher reads (README.md) with the launcher's
// own signing code, and serves a folder through ASP.NET Core's static file middleware.
using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Manifest;
using CrimsonLauncher.Core.Update;
using Microsoft.Extensions.FileProviders;

namespace CrimsonLauncher.Stubs;

/// <summary>Commands: keygen, publish, publish-launcher, serve.</summary>
public static class ReleaseHost
{
    public static async Task<int> Main(string[] argv)
    {
        var (positional, options) = ParseArgs(argv);
        string One(string name) => options.TryGetValue(name, out var v) ? v[^1] : throw new ArgumentException($"--{name} is required");
        List<string> Many(string name) => options.TryGetValue(name, out var v) ? v : [];

        switch (positional.FirstOrDefault())
        {
            case "keygen":
                var (pub, priv) = ManifestSignature.GenerateKeyPair();
                Console.WriteLine($"public  {pub}");
                Console.WriteLine($"private {priv}");
                return 0;
            case "publish" when positional.Count == 3:
                var version = One("version");
                var manifest = Publish(positional[1], positional[2], One("key"), version, One("launch"),
                    Many("critical"), Many("install-only"), options.ContainsKey("tag") ? One("tag") : "v" + version);
                Console.WriteLine($"published {manifest.Version} (sequence {manifest.Sequence}, {manifest.Files.Count} files)");
                return 0;
            case "publish-launcher" when positional.Count == 3:
                var info = PublishLauncher(positional[1], positional[2], One("key"), One("version"));
                Console.WriteLine($"published launcher {info.Version} at {info.Url}");
                return 0;
            case "serve" when positional.Count == 2:
                var app = await ServeAsync(positional[1], One("urls"));
                Console.WriteLine($"serving {Path.GetFullPath(positional[1])} on {string.Join(", ", app.Urls)}");
                await app.WaitForShutdownAsync();
                return 0;
            default:
                Console.Error.WriteLine("""
                    usage: keygen
                           publish GAME_DIR OUT_DIR --key PRIVATE --version V --launch REL_PATH [--critical REL_PATH]... [--install-only REL_PATH]... [--tag TAG]
                           publish-launcher EXE OUT_DIR --key PRIVATE --version V
                           serve DIR --urls http://127.0.0.1:PORT
                    """);
                return 2;
        }
    }

    /// <summary>
    /// Writes <c>objects/&lt;sha256&gt;</c>, <c>manifest.lock</c> and <c>manifest.lock.sig</c> for
    /// the files of <paramref name="gameDir"/> into <paramref name="outDir"/>, and the mirror layout
    /// under <c>outDir/mirror</c>: one layer asset for <paramref name="tag"/>, mirror-index.json
    /// and the same signed manifest.
    /// </summary>
    public static ReleaseManifest Publish(string gameDir, string outDir, string privateKey, string version,
        string launchTarget, IReadOnlyCollection<string> critical, IReadOnlyCollection<string> installOnly, string tag)
    {
        var objects = Directory.CreateDirectory(Path.Combine(outDir, "objects")).FullName;
        var files = new List<ManifestFile>();
        foreach (var full in Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var rel = Path.GetRelativePath(gameDir, full).Replace(Path.DirectorySeparatorChar, '/');
            var bytes = File.ReadAllBytes(full);
            var sha = Hashing.Sha256Bytes(bytes);
            File.WriteAllBytes(Path.Combine(objects, sha), bytes);
            files.Add(new ManifestFile
            {
                Path = rel, Sha256 = sha, Size = bytes.Length,
                Critical = critical.Contains(rel), InstallOnly = installOnly.Contains(rel),
            });
        }

        var lockPath = Path.Combine(outDir, "manifest.lock");
        long? previous = File.Exists(lockPath) ? ReleaseManifest.Parse(File.ReadAllBytes(lockPath)).Sequence : null;
        var manifest = new ReleaseManifest
        {
            Version = version,
            Sequence = ManifestFreshness.NextSequence(previous, DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            LaunchTarget = launchTarget,
            Files = files,
        };
        var manifestBytes = manifest.ToUtf8Bytes();
        WriteSigned(lockPath, manifestBytes, privateKey);

        var layerDir = Directory.CreateDirectory(Path.Combine(outDir, "mirror", "releases", "download", tag)).FullName;
        var index = new MirrorIndex { Sequence = manifest.Sequence.Value };
        using (var layer = File.Create(Path.Combine(layerDir, "layer-0.bin")))
        {
            foreach (var file in files.Where(f => f.Size > 0 && !index.Objects.ContainsKey(f.Sha256)))
            {
                index.Objects[file.Sha256] = new MirrorIndexEntry { Tag = tag, Asset = "layer-0.bin", Offset = layer.Position, Length = file.Size };
                layer.Write(File.ReadAllBytes(Path.Combine(objects, file.Sha256)));
            }
        }

        var latest = Directory.CreateDirectory(Path.Combine(outDir, "mirror", "releases", "latest", "download")).FullName;
        WriteSigned(Path.Combine(latest, "manifest.lock"), manifestBytes, privateKey);
        File.WriteAllBytes(Path.Combine(latest, "mirror-index.json"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(index));
        return manifest;
    }

    /// <summary>
    /// Copies the launcher to <c>launcher/&lt;version&gt;/</c> under <paramref name="outDir"/> and
    /// writes the signed <c>launcher-version.json</c> that points at it with a relative url.
    /// </summary>
    public static LauncherUpdateInfo PublishLauncher(string exe, string outDir, string privateKey, string version)
    {
        var url = $"launcher/{version}/{Path.GetFileName(exe)}";
        Directory.CreateDirectory(Path.Combine(outDir, "launcher", version));
        File.Copy(exe, Path.Combine(outDir, url), overwrite: true);
        var info = new LauncherUpdateInfo { Version = version, Sha256 = Hashing.Sha256Bytes(File.ReadAllBytes(exe)), Url = url };
        WriteSigned(Path.Combine(outDir, "launcher-version.json"), info.ToUtf8Bytes(), privateKey);
        return info;
    }

    /// <summary>Serves <paramref name="dir"/> as static files (ETag, Last-Modified, Range) on <paramref name="urls"/>.</summary>
    public static async Task<WebApplication> ServeAsync(string dir, string urls)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Directory.CreateDirectory(dir).FullName),
            ServeUnknownFileTypes = true,
        });
        await app.StartAsync();
        return app;
    }

    private static void WriteSigned(string path, byte[] bytes, string privateKey)
    {
        File.WriteAllBytes(path, bytes);
        File.WriteAllText(path + ".sig", ManifestSignature.Sign(bytes, privateKey));
    }

    private static (List<string> Positional, Dictionary<string, List<string>> Options) ParseArgs(string[] argv)
    {
        var positional = new List<string>();
        var options = new Dictionary<string, List<string>>();
        for (var i = 0; i < argv.Length; i++)
        {
            if (!argv[i].StartsWith("--", StringComparison.Ordinal)) { positional.Add(argv[i]); continue; }
            var name = argv[i][2..];
            if (!options.TryGetValue(name, out var values)) options[name] = values = [];
            values.Add(i + 1 < argv.Length ? argv[++i] : "");
        }
        return (positional, options);
    }
}
