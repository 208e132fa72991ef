/*
 * Pins core rules with xUnit, using inputs built inline. Covered are manifest path refusal and
 * resolution, the self-update decision table, the update planner's choices, sequence freshness,
 * mirror index refusals, and round-trip and tamper checks for CobjFormat and ManifestSignature.
 * Only the planner test touches the disk, in a temp folder; the rest are pure calls.
 */
using System.Security.Cryptography;
using System.Text;
using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Manifest;
using CrimsonLauncher.Core.Update;

namespace CrimsonLauncher.Tests;

public class CoreRulesTests
{
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("\\abs")]
    [InlineData("C:/x")]
    [InlineData("a/../../b")]
    [InlineData("a\\..\\b")]
    public void ManifestPathPolicy_refuses_paths_that_leave_the_root(string path)
    {
        // All three entry points must agree: not safe, a reason is given, and resolving throws.
        Assert.False(ManifestPathPolicy.IsSafeRelativePath(path));
        Assert.NotNull(ManifestPathPolicy.RefusalReason(path));
        Assert.Throws<ManifestPathRejectedException>(() => ManifestPathPolicy.ResolveUnder("/tmp/root", path));
    }

    [Fact]
    public void ManifestPathPolicy_resolves_both_separators_inside_the_root()
    {
        var root = Path.GetFullPath(Path.GetTempPath());
        // Backslash and slash both separate folders, so both styles resolve to the same path under
        // the root.
        Assert.Equal(Path.Combine(root, "bin", "data", "x.pak"), ManifestPathPolicy.ResolveUnder(root, "bin\\data/x.pak"));
        // "..x" is an ordinary name, not a parent step, so it is accepted.
        Assert.Null(ManifestPathPolicy.RefusalReason("bin/..x/y"));
    }

    [Theory]
    [InlineData("0.2.0", null, SelfUpdateAction.NewerVersion)]
    [InlineData("0.0.9", null, SelfUpdateAction.None)]
    [InlineData("not-a-version", null, SelfUpdateAction.None)]
    [InlineData("0.1.0", null, SelfUpdateAction.None)]
    [InlineData("0.1.0", "AA", SelfUpdateAction.None)]
    [InlineData("0.1.0", "bb", SelfUpdateAction.SameVersionDifferentBuild)]
    public void SelfUpdateDecision_branches(string published, string? localHash, SelfUpdateAction expected)
    {
        var current = new Version(0, 1, 0, 0);
        Assert.Equal(published == "0.1.0", SelfUpdateDecision.NeedsLocalHash(current, published));
        Assert.Equal(expected, SelfUpdateDecision.Decide(current, published, "aa", localHash));
    }

    [Fact]
    public void UpdatePlanner_downloads_changed_and_missing_deletes_dropped_keeps_install_only()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "same.bin"), "x");
        File.WriteAllText(Path.Combine(root, "user.ini"), "mine");
        var manifest = new ReleaseManifest
        {
            Files =
            [
                new ManifestFile { Path = "same.bin", Sha256 = "11", Size = 1 },
                new ManifestFile { Path = "changed.bin", Sha256 = "22", Size = 10 },
                new ManifestFile { Path = "user.ini", Sha256 = "33", Size = 4, InstallOnly = true },
                new ManifestFile { Path = "new.ini", Sha256 = "44", Size = 5, InstallOnly = true },
            ],
        };
        // Each entry covers one case. same.bin's recorded hash matches, so it is skipped.
        // changed.bin differs, so it is downloaded. user.ini is install-only and present on disk,
        // so it is kept despite the new hash. new.ini is install-only but missing, so it is
        // downloaded. gone.bin is only in the state, so it is deleted.
        var state = new InstallState { Files = { ["same.bin"] = "11", ["changed.bin"] = "00", ["gone.bin"] = "55" } };

        var plan = UpdatePlanner.Build(manifest, state, root);

        Assert.Equal(["changed.bin", "new.ini"], plan.ToDownload.Select(f => f.Path));
        Assert.Equal(["gone.bin"], plan.ToDelete);
        // Only the two downloads count toward the total: 10 + 5 = 15.
        Assert.Equal(15, plan.BytesToDownload);
        Assert.False(plan.IsUpToDate);
    }

    [Fact]
    public void ManifestFreshness_rollback_and_next_sequence()
    {
        Assert.False(ManifestFreshness.IsRollback(null, null));
        Assert.False(ManifestFreshness.IsRollback(500, 500));
        Assert.True(ManifestFreshness.IsRollback(499, 500));
        Assert.True(ManifestFreshness.IsRollback(null, 500));
        // As these examples show, the next sequence is the larger of previous + 1 and the given
        // time. 500 with 100 gives 501, and 500 with 900 gives 900.
        Assert.Equal(501, ManifestFreshness.NextSequence(500, 100));
        Assert.Equal(900, ManifestFreshness.NextSequence(500, 900));
    }

    [Theory]
    [InlineData("missing", "v1", "a.bin", 0, 10, 10)]
    [InlineData("h", "v1/x", "a.bin", 0, 10, 10)]
    [InlineData("h", "v1", "a..bin", 0, 10, 10)]
    [InlineData("h", "v1", "a.bin", -1, 10, 10)]
    [InlineData("h", "v1", "a.bin", 0, 0, 10)]
    [InlineData("h", "v1", "a.bin", 0, 10, 11)]
    public void MirrorIndex_Resolve_refusals(string lookup, string tag, string asset, long offset, long length, long size)
    {
        var index = MirrorIndex.Parse(Encoding.UTF8.GetBytes(
            $$"""{"sequence":1,"objects":{"H":{"tag":"{{tag}}","asset":"{{asset}}","offset":{{offset}},"length":{{length}} } } }"""));
        // Each row breaks one rule: an unknown hash, a slash in the tag, ".." in the asset, a
        // negative offset, a zero length, or a length different from the expected size.
        Assert.Throws<MirrorIndexRejectedException>(() => index.Resolve(lookup, size));
        // A valid entry in JSON without "sequence" still parses and resolves to its offset.
        Assert.Equal(5, MirrorIndex.Parse(Encoding.UTF8.GetBytes(
            """{"objects":{"h":{"tag":"v1","asset":"a.bin","offset":5,"length":10}}}""")).Resolve("h", 10).Offset);
    }

    [Fact]
    public void Cobj_round_trips_and_detects_tampering()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var blob = CobjFormat.Encrypt("payload"u8, key);
        // Encryption is deterministic for the same key and input.
        Assert.Equal(blob, CobjFormat.Encrypt("payload"u8, key));
        Assert.Equal("payload"u8.ToArray(), CobjFormat.Decrypt(blob, key));
        blob[^1] ^= 1;
        // A flipped last byte fails as a cryptographic error. A changed first byte fails as bad
        // format.
        Assert.ThrowsAny<CryptographicException>(() => CobjFormat.Decrypt(blob, key));
        blob[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => CobjFormat.Decrypt(blob, key));
    }

    [Fact]
    public void ManifestSignature_round_trips_and_detects_tampering()
    {
        var (pub, priv) = ManifestSignature.GenerateKeyPair();
        var bytes = Encoding.UTF8.GetBytes("""{"version":"1"}""");
        var sig = ManifestSignature.Sign(bytes, priv);
        Assert.True(ManifestSignature.Verify(bytes, sig, pub));
        bytes[^2] = (byte)'2';
        Assert.False(ManifestSignature.Verify(bytes, sig, pub));
        // Malformed signature text gives false rather than throwing. So does a signature checked
        // against a different key.
        Assert.False(ManifestSignature.Verify(bytes, "not base64!", pub));
        Assert.False(ManifestSignature.Verify(bytes, sig, ManifestSignature.GenerateKeyPair().PublicKeyBase64));
    }
}
