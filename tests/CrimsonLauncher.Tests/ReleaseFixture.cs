/*
 * Sets up one test's world: a temp folder holding the game source (game), the published output
 * (out), the install root (install) and the log folder. It also creates a fresh signing key pair
 * and a ReleaseHost that serves out on a loopback port. The constructor writes three default game
 * files, and Publish signs whatever the game folder holds at that moment. ServeAsync must finish
 * before Url or Controller is used. DisposeAsync stops the host, clears the log override and
 * deletes the temp tree.
 */
using System.Net;
using System.Net.Sockets;
using CrimsonLauncher.App;
using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Diagnostics;
using CrimsonLauncher.Core.Manifest;
using CrimsonLauncher.Core.Update;
using CrimsonLauncher.Stubs;
using Microsoft.AspNetCore.Builder;

namespace CrimsonLauncher.Tests;

/// <summary>
/// A game folder published with a test key by the stand-in host and served on 127.0.0.1, an
/// empty install root, and the log pointed at a temp folder.
/// </summary>
public sealed class ReleaseFixture : IAsyncDisposable
{
    public string Temp { get; } = Directory.CreateTempSubdirectory("crimson-").FullName;
    public string GameDir => Path.Combine(Temp, "game");
    public string OutDir => Path.Combine(Temp, "out");
    public string Root => Path.Combine(Temp, "install");
    public (string Public, string Private) Key { get; }
    public string Url { get; private set; } = "";
    public List<UpdateProgress> Reports { get; } = [];
    private WebApplication? _host;

    public ReleaseFixture()
    {
        var (pub, priv) = ManifestSignature.GenerateKeyPair();
        Key = (pub, priv);
        // DirOverride is static, which is why tests using this fixture belong to the non-parallel
        // Global collection.
        LauncherLog.DirOverride = Path.Combine(Temp, "log");
        // The script records its first argument, the launch token variable and its working
        // directory in launched.txt inside the folder it runs in.
        Write("bin/client.sh", "#!/bin/sh\necho \"$1 $CRIMSON_LAUNCH_TOKEN $PWD\" > launched.txt\n");
        Write("data/core.pak", "core-v1");
        Write("data/extra.pak", "extra");
    }

    public void Write(string rel, string content)
    {
        var path = Path.Combine(GameDir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    public string Installed(string rel) => File.ReadAllText(Path.Combine(Root, rel));

    public ReleaseManifest Publish(string version = "1.0.0", params string[] installOnly)
        => ReleaseHost.Publish(GameDir, OutDir, Key.Private, version, "bin/client.sh", ["data/core.pak", .. installOnly], installOnly, "v" + version);

    public async Task<ReleaseFixture> ServeAsync()
    {
        // Port 0 lets the OS choose a free port; the real address is then read back from Urls.
        _host = await ReleaseHost.ServeAsync(OutDir, "http://127.0.0.1:0");
        Url = _host.Urls.First();
        return this;
    }

    public LauncherController Controller(string? baseUrl = null, string? publicKey = null, string? mirror = null)
        => new(Root, baseUrl ?? Url, publicKey ?? Key.Public, 4, mirror ?? DeadUrl());

    public IProgress<UpdateProgress> Progress() => new SyncProgress(Reports);

    /// <summary>The files that the last pass downloaded.</summary>
    public int Downloaded => Reports.Where(r => r.Phase == UpdatePhase.Downloading).Select(r => r.FilesDone).DefaultIfEmpty().Max();

    public static string DeadUrl()
    {
        // The listener binds a free loopback port and releases it at once, leaving an address
        // where connections are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public async ValueTask DisposeAsync()
    {
        if (_host is not null) await _host.DisposeAsync();
        LauncherLog.DirOverride = null;
        // An IOException during cleanup is ignored so that leftover files cannot fail the test.
        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }

    private sealed class SyncProgress(List<UpdateProgress> sink) : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Reports are added synchronously under a lock, because several downloads may report at
        /// once and List is not thread-safe.
        /// </summary>
        public void Report(UpdateProgress value) { lock (sink) sink.Add(value); }
    }
}
