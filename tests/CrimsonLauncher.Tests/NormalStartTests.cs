/*
 * Covers the steps of a normal start that come before preparing the game: launcher self-update,
 * the news feed and server status. Self-update tests publish a new launcher build through
 * ReleaseHost.PublishLauncher, then run SelfUpdater against a placeholder exe in a temp app
 * folder. The news test writes news.json into the served folder. The status test needs no network,
 * because a handler hands back fixed header values. Language switches go through the process-wide
 * Textos and are always restored to English.
 */
using System.Net;
using System.Text;
using CrimsonLauncher.Core.Localization;
using CrimsonLauncher.Core.Update;
using CrimsonLauncher.Stubs;

namespace CrimsonLauncher.Tests;

/// <summary>What the normal start does before it prepares the game: self-update, news, server status.</summary>
[Collection("Global")]
public class NormalStartTests
{
    [Fact]
    public async Task Self_update_replaces_the_exe_and_cleanup_removes_the_old_one()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        // The running exe holds "old build" and version 0.2.0 publishes "new build". Check assumes
        // the running version is 0.1.0, so an update is offered.
        var (exe, _) = Launchers(r, "old build", "new build", "0.2.0");

        var result = await Check(r, exe);

        Assert.Equal((SelfUpdateStatus.Updated, "0.2.0"), (result.Status, result.NewVersion));
        Assert.Equal("new build", File.ReadAllText(exe));
        // The replaced exe is kept beside the new one as exe + ".old.exe" until CleanupOldExe
        // removes it.
        Assert.Equal("old build", File.ReadAllText(exe + ".old.exe"));
        SelfUpdater.CleanupOldExe(exe);
        Assert.False(File.Exists(exe + ".old.exe"));
        // Once the running version matches the published 0.2.0, no update is offered.
        Assert.Equal(SelfUpdateStatus.UpToDate, (await Check(r, exe, "0.2.0")).Status);
    }

    [Fact]
    public async Task Self_update_is_skipped_for_a_bad_signature_or_a_hash_mismatch_and_changes_nothing()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        var (exe, published) = Launchers(r, "old build", "new build", "0.2.0");

        var otherKey = CrimsonLauncher.Core.Crypto.ManifestSignature.GenerateKeyPair().PublicKeyBase64;
        // The descriptor is verified against an unrelated key, so its signature fails and the
        // update is skipped.
        var badSignature = await new SelfUpdater(new HttpClient(), r.Url, otherKey).CheckAndApplyAsync(new Version(0, 1, 0), exe, default);
        Assert.Equal((SelfUpdateStatus.Skipped, "descriptor signature invalid"), (badSignature.Status, badSignature.Error));

        // The published binary is overwritten after its descriptor was signed, so the downloaded
        // bytes no longer match the signed hash.
        File.WriteAllText(published, "tampered build");
        var mismatch = await Check(r, exe);
        Assert.Equal(SelfUpdateStatus.Skipped, mismatch.Status);
        Assert.Contains("hash mismatch", mismatch.Error);
        // The app folder must still hold only the original exe with its old contents, with no
        // .old.exe and no leftover download.
        Assert.Equal(["old build"], Directory.GetFiles(Path.GetDirectoryName(exe)!).Select(File.ReadAllText));
    }

    [Fact]
    public async Task News_newest_first_capped_at_twenty_with_spanish_fallback()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        // Items are numbered 1 to 25 and dated by that number, and only item 25 has a Spanish
        // title.
        var items = Enumerable.Range(1, 25).Select(d => $$"""{"date":"2026-11-{{d:00}}","title":"t{{d}}"{{(d == 25 ? ",\"title_es\":\"es25\"" : "")}} }""");
        File.WriteAllText(Path.Combine(r.OutDir, "news.json"), $$"""{"items":[{{string.Join(",", items)}}]}""");

        var news = await NewsService.FetchAsync(new HttpClient(), r.Url);
        try
        {
            Textos.Configurar(Idioma.Espanol);
            Assert.Equal(20, news.Count);
            // Newest first and capped at 20 means items 25 down to 6. In Spanish, item 25 shows
            // its title_es and the others fall back to title.
            Assert.Equal(["es25", "t24", "t6"], new[] { news[0], news[1], news[^1] }.Select(n => n.TituloVisible));
        }
        finally
        {
            // Textos is process-wide, so English is restored even if an assertion fails.
            Textos.Configurar(Idioma.English);
        }
        Assert.Equal("t25", news[0].TituloVisible);
        // An unreachable host gives an empty list instead of an exception.
        Assert.Empty(await NewsService.FetchAsync(new HttpClient(), ReleaseFixture.DeadUrl()));
    }

    [Fact]
    public async Task Status_age_comes_from_date_last_modified_and_age_headers()
    {
        var now = DateTimeOffset.UtcNow;
        // Date is now, Last-Modified is 4 minutes earlier and Age is 90 seconds.
        var status = await ServerStatusService.FetchAsync(new HttpClient(new StatusHandler(now, now.AddMinutes(-4), 90)), "http://127.0.0.1:1");

        // 240 seconds from Last-Modified to Date plus 90 seconds of Age gives 330 seconds.
        Assert.Equal(TimeSpan.FromSeconds(330), status!.Age);
        Assert.True(status.IsStale(now, status.ToleranceFor(TimeSpan.FromMinutes(5))));
        // A tolerance equal to the 330-second age does not count as stale, so only age beyond the
        // tolerance does.
        Assert.False(status.IsStale(now, TimeSpan.FromSeconds(330)));
        // With Last-Modified later than Date and no Age header, no age is reported.
        Assert.Null((await ServerStatusService.FetchAsync(new HttpClient(new StatusHandler(now, now.AddMinutes(1), null)), "http://127.0.0.1:1"))!.Age);
    }

    private static (string Exe, string Published) Launchers(ReleaseFixture r, string current, string next, string version)
    {
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(r.Temp, "app")).FullName, "CrimsonLauncher");
        File.WriteAllText(exe, current);
        var build = Path.Combine(Directory.CreateDirectory(Path.Combine(r.Temp, "build")).FullName, "CrimsonLauncher");
        File.WriteAllText(build, next);
        var info = ReleaseHost.PublishLauncher(build, r.OutDir, r.Key.Private, version);
        return (exe, Path.Combine(r.OutDir, info.Url));
    }

    private static Task<SelfUpdateResult> Check(ReleaseFixture r, string exe, string running = "0.1.0")
        => new SelfUpdater(new HttpClient(), r.Url, r.Key.Public).CheckAndApplyAsync(Version.Parse(running), exe, default);

    /// <summary>Answers status.json with the given Date, Last-Modified and Age headers.</summary>
    private sealed class StatusHandler(DateTimeOffset date, DateTimeOffset lastModified, int? ageSeconds) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"online":true,"intervalSeconds":60}""", Encoding.UTF8),
            };
            response.Headers.Date = date;
            response.Content.Headers.LastModified = lastModified;
            if (ageSeconds is { } age) response.Headers.Age = TimeSpan.FromSeconds(age);
            return Task.FromResult(response);
        }
    }
}
