/*
 * Drives the launcher's prepare, repair and launch jobs end to end against a release served on the
 * loopback interface. It checks what gets downloaded, what ends up in the install root, and which
 * refusal exceptions come out. Each test builds a fresh ReleaseFixture, publishes the game folder
 * and runs one or more controllers. It then inspects the download count taken from progress
 * reports, the installed file contents and the saved install state. Reports pile up in the fixture
 * across passes, so a test clears them before any pass whose download count it measures.
 */
using System.Text;
using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Manifest;
using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.Tests;

/// <summary>The launcher's jobs through LauncherController against the stand-in host.</summary>
[Collection("Global")]
public class LauncherJobTests
{
    [Fact]
    public async Task Install_then_update_fetches_only_what_changed_and_deletes_what_was_dropped()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        r.Publish();
        await r.Controller().PrepareAsync(r.Progress(), default);
        Assert.Equal("core-v1", r.Installed("data/core.pak"));
        // The first install fetches all three published files: bin/client.sh, data/core.pak and
        // data/extra.pak.
        Assert.Equal(3, r.Downloaded);

        r.Write("data/core.pak", "core-v2");
        // Removing extra.pak from the game folder before republishing leaves it out of the 1.1.0
        // manifest, so the update has to delete the installed copy.
        File.Delete(Path.Combine(r.GameDir, "data/extra.pak"));
        var v2 = r.Publish("1.1.0");
        // Without this, the manifest cache left by the first pass is still fresh and the new
        // manifest would not be fetched, as the last test in this class shows.
        File.Delete(Path.Combine(r.Root, ".crimson/manifest.cache"));
        r.Reports.Clear();
        await r.Controller().PrepareAsync(r.Progress(), default);

        // Only core.pak changed between the two releases, so exactly one file is fetched and
        // client.sh is left alone.
        Assert.Equal(1, r.Downloaded);
        Assert.Equal("core-v2", r.Installed("data/core.pak"));
        Assert.False(File.Exists(Path.Combine(r.Root, "data/extra.pak")));
        var state = InstallState.Load(Path.Combine(r.Root, ".crimson/installed.json"));
        // Two files remain in the state, client.sh and core.pak, now that extra.pak is dropped.
        Assert.Equal(("1.1.0", v2.Sequence, 2), (state.Version, state.Sequence, state.Files.Count));
    }

    [Fact]
    public async Task Full_pass_rebuilds_state_from_disk_and_fetches_only_the_wrong_file()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        r.Publish();
        await r.Controller().PrepareAsync(r.Progress(), default);
        // Only the file on disk changes and the recorded state does not, so the full pass must
        // find this by checking disk contents.
        File.WriteAllText(Path.Combine(r.Root, "data/extra.pak"), "broken by hand");
        r.Reports.Clear();

        await r.Controller().RepairAsync(r.Progress(), default);

        Assert.Equal(1, r.Downloaded);
        Assert.Equal("extra", r.Installed("data/extra.pak"));
    }

    [Fact]
    public async Task Launch_starts_the_target_in_the_install_root_with_the_token()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        r.Publish();
        var controller = r.Controller();
        await controller.PrepareAsync(r.Progress(), default);

        using var game = controller.Launch();
        await game.WaitForExitAsync();

        // client.sh writes its first argument, the CRIMSON_LAUNCH_TOKEN variable and its working
        // directory to launched.txt. The first two words must be the same 32-character token, and
        // the third must be the install root.
        var words = r.Installed("launched.txt").Split(' ', StringSplitOptions.TrimEntries);
        Assert.Equal(32, words[0].Length);
        Assert.Equal(words[0], words[1]);
        Assert.Equal(Path.GetFullPath(r.Root), words[2]);
    }

    [Fact]
    public async Task Damaged_critical_file_is_fetched_again_and_one_that_stays_damaged_fails()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        r.Write("config/user.ini", "volume=5");
        // config/user.ini is published as install-only, and Publish also lists every install-only
        // file as critical next to data/core.pak.
        r.Publish("1.0.0", "config/user.ini");
        await r.Controller().PrepareAsync(r.Progress(), default);

        File.WriteAllText(Path.Combine(r.Root, "data/core.pak"), "damaged");
        // core.pak is critical and damaged, so this pass fetches it again.
        await r.Controller().PrepareAsync(r.Progress(), default);
        Assert.Equal("core-v1", r.Installed("data/core.pak"));

        // Install-only files are never fetched again, so a damaged critical one stays damaged.
        File.WriteAllText(Path.Combine(r.Root, "config/user.ini"), "volume=9");
        // The edited user.ini is critical but never fetched again, so one file stays damaged and
        // Count reports it.
        var ex = await Assert.ThrowsAsync<IntegrityRepairException>(() => r.Controller().PrepareAsync(r.Progress(), default));
        Assert.Equal(1, ex.Count);
    }

    [Fact]
    public async Task Refusals_end_in_their_sentence_and_write_no_game_file()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        var v1 = r.Publish();
        var lockPath = Path.Combine(r.OutDir, "manifest.lock");
        var v1Bytes = File.ReadAllBytes(lockPath);

        // DeadUrl points at a port with nothing listening, so the manifest request fails to
        // connect.
        var unreachable = await Assert.ThrowsAnyAsync<Exception>(() => r.Controller(ReleaseFixture.DeadUrl()).PrepareAsync(r.Progress(), default));
        Assert.StartsWith("Could not reach the update server.", UpdateFailure.Describe(unreachable));

        // The manifest is checked against an unrelated public key, so its real signature does not
        // verify.
        await Assert.ThrowsAsync<ManifestUntrustedException>(() =>
            r.Controller(publicKey: ManifestSignature.GenerateKeyPair().PublicKeyBase64).PrepareAsync(r.Progress(), default));

        // This manifest is signed with the real key, so only the path check can refuse it. Root is
        // Temp/install, so "../evil.txt" would resolve to Temp/evil.txt.
        var escaping = new ReleaseManifest { Version = "6", LaunchTarget = "x", Files = [new ManifestFile { Path = "../evil.txt", Sha256 = v1.Files[0].Sha256, Size = v1.Files[0].Size }] };
        File.WriteAllBytes(lockPath, escaping.ToUtf8Bytes());
        File.WriteAllText(lockPath + ".sig", ManifestSignature.Sign(escaping.ToUtf8Bytes(), r.Key.Private));
        var rejected = await Assert.ThrowsAsync<ManifestPathRejectedException>(() => r.Controller().PrepareAsync(r.Progress(), default));
        Assert.StartsWith("This update was refused", UpdateFailure.Describe(rejected));
        // After the refusal, anything under the install root must lie inside .crimson; no game
        // file may be written.
        Assert.DoesNotContain(Directory.GetFiles(r.Root, "*", SearchOption.AllDirectories), f => !f.Contains(".crimson"));
        Assert.False(File.Exists(Path.Combine(r.Temp, "evil.txt")));

        // Installed at v2's sequence, the origin then serves v1 again.
        Directory.Delete(r.Root, true);
        File.WriteAllBytes(lockPath, v1Bytes);
        r.Publish("2.0.0");
        await r.Controller().PrepareAsync(r.Progress(), default);
        // v1's bytes are served again with a valid signature, so only their lower sequence shows
        // the rollback.
        File.WriteAllBytes(lockPath, v1Bytes);
        File.WriteAllText(lockPath + ".sig", ManifestSignature.Sign(v1Bytes, r.Key.Private));
        // Dropping the cache makes the controller fetch the replayed v1 manifest instead of
        // reusing the cached 2.0.0 one.
        File.Delete(Path.Combine(r.Root, ".crimson/manifest.cache"));
        await Assert.ThrowsAsync<ManifestRolledBackException>(() => r.Controller().PrepareAsync(r.Progress(), default));
        // The refused rollback leaves the installed state at 2.0.0.
        Assert.Equal("2.0.0", InstallState.Load(Path.Combine(r.Root, ".crimson/installed.json")).Version);
    }

    [Fact]
    public async Task Partial_file_resumes_a_wrong_one_is_dropped_and_a_fresh_cache_skips_the_fetch()
    {
        await using var r = await new ReleaseFixture().ServeAsync();
        r.Write("data/core.pak", new string('c', 100_000));
        var manifest = r.Publish();
        var core = manifest.Files.Single(f => f.Path == "data/core.pak");
        // The partial file's name is the first 32 characters of Hashing.Sha256Bytes over the path,
        // a newline and the expected hash, inside .crimson.
        var partial = Path.Combine(r.Root, ".crimson",
            Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(core.Path + "\n" + core.Sha256))[..32] + ".partial");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);

        // 40,000 'x' characters are not a prefix of the real 'c' content, so resuming from them
        // gives a wrong hash. The pass throws and deletes the partial.
        File.WriteAllText(partial, new string('x', 40_000));
        await Assert.ThrowsAsync<InvalidDataException>(() => r.Controller().PrepareAsync(r.Progress(), default));
        Assert.False(File.Exists(partial));
        // The failed pass may leave another file's whole partial, which is reused without a report.
        foreach (var left in Directory.GetFiles(Path.GetDirectoryName(partial)!, "*.partial")) File.Delete(left);

        // This time the partial is a true 40,000-byte prefix, so only the remaining 60,000 bytes
        // need fetching.
        File.WriteAllText(partial, new string('c', 40_000));
        r.Reports.Clear();
        await r.Controller().PrepareAsync(r.Progress(), default);
        Assert.Equal(new string('c', 100_000), r.Installed("data/core.pak"));
        var last = r.Reports.Last(p => p.Phase == UpdatePhase.Downloading);
        // The last download report falls 40,000 bytes short of its total: the reused prefix is not
        // counted as fetched in this pass.
        Assert.Equal(40_000, last.BytesTotal - last.BytesDone);

        // The manifest cache is fresh, so a dead origin is never asked.
        r.Reports.Clear();
        // The previous pass wrote a fresh manifest cache, so the dead origin is never contacted
        // and the pass still ends UpToDate.
        await r.Controller(ReleaseFixture.DeadUrl()).PrepareAsync(r.Progress(), default);
        Assert.Contains(r.Reports, p => p.Phase == UpdatePhase.UpToDate);
    }
}
