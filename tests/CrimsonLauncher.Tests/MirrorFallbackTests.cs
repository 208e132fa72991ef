/*
 * Exercises the fallback from an unreachable origin to a mirror that the same local host serves
 * under /mirror, and the checks that refuse untrustworthy mirror answers. The Update helper builds
 * its own Updater over an HttpClient with a Tamper handler. Tamper edits only layer traffic,
 * meaning request paths that contain /releases/download/. Each tampered run therefore breaks
 * exactly one rule of the mirror protocol while the index and manifest pass through unchanged.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.Tests;

/// <summary>The origin on a dead port, the mirror on the stand-in host.</summary>
[Collection("Global")]
public class MirrorFallbackTests
{
    [Fact]
    public async Task Unreachable_origin_installs_from_the_mirror_layers()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        // A zero-length file checks that an empty layer installs correctly from the mirror.
        r.Write("data/empty.dat", "");
        r.Publish();
        var controller = r.Controller(ReleaseFixture.DeadUrl(), mirror: r.Url + "/mirror");

        await controller.PrepareAsync(r.Progress(), default);

        // LastManifestSource confirms the manifest really came from the mirror and not the dead
        // origin.
        Assert.Equal(ManifestSource.Mirror, controller.LastManifestSource);
        Assert.Equal(("core-v1", "extra", ""), (r.Installed("data/core.pak"), r.Installed("data/extra.pak"), r.Installed("data/empty.dat")));
    }

    [Fact]
    public async Task Untrustworthy_mirror_answers_are_refused()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        r.Publish();

        var ignored = await Assert.ThrowsAsync<MirrorRangeIgnoredException>(() =>
            Update(r, request => request.Headers.Range = null));
        Assert.StartsWith("The backup update server's data could not be trusted.", UpdateFailure.Describe(ignored));

        await Assert.ThrowsAsync<MirrorContentRangeMismatchException>(() => Update(r, null,
            response => response.Content.Headers.ContentRange = new ContentRangeHeaderValue(1, 2, 99)));

        var indexPath = Path.Combine(r.OutDir, "mirror/releases/latest/download/mirror-index.json");
        var index = MirrorIndex.Parse(File.ReadAllBytes(indexPath));
        // The index is rewritten with a sequence one lower than the published release and the same
        // objects, so the mirror looks stale.
        File.WriteAllBytes(indexPath, JsonSerializer.SerializeToUtf8Bytes(new MirrorIndex { Sequence = index.Sequence - 1, Objects = index.Objects }));
        var stale = await Assert.ThrowsAsync<MirrorFallbackFailedException>(() => Update(r));
        // The stale-index error comes wrapped in MirrorFallbackFailedException, which carries the
        // mirror's own failure in MirrorFailure.
        Assert.IsType<MirrorIndexStaleException>(stale.MirrorFailure);
        Assert.StartsWith("The main update server could not be reached, and the backup server's data could not be trusted.",
            UpdateFailure.Describe(stale));
    }

    private static Task Update(ReleaseFixture r, Action<HttpRequestMessage>? onRequest = null, Action<HttpResponseMessage>? onResponse = null)
    {
        // Tamper wraps a real SocketsHttpHandler, so requests still reach the local host after
        // they are edited.
        var http = new HttpClient(new Tamper(onRequest, onResponse) { InnerHandler = new SocketsHttpHandler() });
        var options = new UpdaterOptions
        {
            InstallRoot = r.Root, BaseUrl = ReleaseFixture.DeadUrl(), PublicKeyBase64 = r.Key.Public,
            MaxParallelDownloads = 1, MirrorBaseUrl = r.Url + "/mirror",
        };
        return new Updater(http, options).UpdateAsync(r.Progress(), default);
    }

    /// <summary>Changes the mirror's layer requests or responses on their way.</summary>
    private sealed class Tamper(Action<HttpRequestMessage>? onRequest, Action<HttpResponseMessage>? onResponse) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only layer requests and their responses are edited; every other request passes
            // straight through.
            var layer = request.RequestUri!.AbsolutePath.Contains("/releases/download/");
            if (layer) onRequest?.Invoke(request);
            var response = await base.SendAsync(request, ct);
            if (layer) onResponse?.Invoke(response);
            return response;
        }
    }
}
