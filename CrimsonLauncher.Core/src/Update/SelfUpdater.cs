/*
 * Replaces the launcher executable with a newer build published under a base URL.
 * CheckAndApplyAsync fetches launcher-version.json and its detached signature, verifies the
 * signature with the configured public key, parses the descriptor and asks SelfUpdateDecision
 * whether to act. It then resolves the download URL and checks the payload's SHA-256 against the
 * descriptor. The verified payload is written to a .new.exe staging file, and the swap renames the
 * running executable to .old.exe. If the final rename fails, RestoreOrRescueAsync tries to leave a
 * launcher at the install path, and CleanupOldExe later removes the side files.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CrimsonLauncher.Core.Crypto;
using CrimsonLauncher.Core.Diagnostics;
using CrimsonLauncher.Core.Manifest;

namespace CrimsonLauncher.Core.Update;

public enum SelfUpdateStatus
{
    UpToDate,
    Updated,
    Skipped,
}

/// <summary>
/// NewVersion carries the current version for UpToDate and the new one for Updated; Skipped results
/// leave it null and put the reason in Error.
/// </summary>
public readonly record struct SelfUpdateResult(
    SelfUpdateStatus Status,
    string? NewVersion,
    string? Error);

public sealed class SelfUpdater
{
    readonly HttpClient _http;
    readonly string _baseUrl;
    readonly string _publicKeyBase64;

    public SelfUpdater(HttpClient http, string baseUrl, string publicKeyBase64)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
        _publicKeyBase64 = publicKeyBase64;
    }

    static string OldPathFor(string exePath) => exePath + ".old.exe";

    // Prefer restoring the old file when the install path is vacant.
    // Otherwise copy the verified staged payload onto that vacant path.
    static async Task<bool> RestoreOrRescueAsync(string old, string staging, string target)
    {
        // Up to five rounds, with delays of 200, 400, 600, 800 and 1000 ms (about 3 seconds in
        // all); the last delay comes before the final existence check.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (File.Exists(target)) return true;
            try
            {
                File.Move(old, target);
                return true;
            }
            catch
            {
                // Still blocked; fall through to the rescue copy.
            }

            // The staged copy lands beside the target first, so the target name only ever receives
            // a complete file through a rename.
            var rescue = target + ".rescue";
            try
            {
                File.Copy(staging, rescue, overwrite: true);
                if (new FileInfo(rescue).Length == new FileInfo(staging).Length)
                {
                    File.Move(rescue, target);
                    return true;
                }
            }
            catch
            {
                // Retried after the delay below.
            }
            finally
            {
                // After a successful rename the side file is gone; otherwise this removes a
                // partial or short copy before the next round.
                try { if (File.Exists(rescue)) File.Delete(rescue); }
                catch { }
            }

            await Task.Delay(200 * (attempt + 1)).ConfigureAwait(false);
        }

        return File.Exists(target);
    }

    /// <summary>
    /// Deletes the staging and rescue side files quietly, since they may still be locked; a failure
    /// to delete .old.exe is logged instead.
    /// </summary>
    public static void CleanupOldExe(string exePath)
    {
        foreach (var p in new[] { exePath + ".rescue", exePath + ".new.exe" })
        {
            try { if (File.Exists(p)) File.Delete(p); }
            catch { /* still in use this run */ }
        }

        var old = OldPathFor(exePath);
        try { if (File.Exists(old)) File.Delete(old); }
        catch (Exception cleanupException)
        {
            LauncherLog.Error("could not remove the previous launcher", cleanupException, null);
        }
    }

    /// <summary>
    /// Steps run in order: fetch and verify the descriptor, decide, resolve the URL, download and
    /// hash, stage, swap. From the download onward, every exception becomes Skipped.
    /// </summary>
    public async Task<SelfUpdateResult> CheckAndApplyAsync(Version currentVersion, string currentExePath, CancellationToken ct)
    {
        // Transport and descriptor format errors, and an invalid descriptor
        // signature, skip the self-update.
        LauncherUpdateInfo info;
        try
        {
            var descriptorBytes = await _http.GetByteArrayAsync($"{_baseUrl}/launcher-version.json", ct).ConfigureAwait(false);
            var descriptorSignature = (await _http.GetStringAsync($"{_baseUrl}/launcher-version.json.sig", ct).ConfigureAwait(false)).Trim();
            // Verification runs on the exact bytes that Parse reads next, so the parsed descriptor
            // is the signed one.
            if (!ManifestSignature.Verify(descriptorBytes, descriptorSignature, _publicKeyBase64))
                return new SelfUpdateResult(SelfUpdateStatus.Skipped, null, "descriptor signature invalid");
            info = LauncherUpdateInfo.Parse(descriptorBytes);
        }
        catch (Exception descriptorException)
            when (descriptorException is HttpRequestException or IOException or FormatException or InvalidDataException)
        {
            // Other exception types, cancellation among them, propagate to the caller from this
            // stage.
            return new SelfUpdateResult(SelfUpdateStatus.Skipped, null, descriptorException.Message);
        }

        // The executable is hashed only when NeedsLocalHash asks for it; otherwise Decide receives
        // null for the local hash.
        var localHash = SelfUpdateDecision.NeedsLocalHash(currentVersion, info.Version)
            ? await ExeHashCache.GetAsync(currentExePath, ct).ConfigureAwait(false)
            : null;
        if (SelfUpdateDecision.Decide(currentVersion, info.Version, info.Sha256, localHash) == SelfUpdateAction.None)
            return new SelfUpdateResult(SelfUpdateStatus.UpToDate, currentVersion.ToString(), null);

        var latest = Version.Parse(info.Version);
        var staging = currentExePath + ".new.exe";

        string downloadUrl;
        // Anything that does not parse as an absolute URI is handled as a path under the base URL.
        if (Uri.TryCreate(info.Url, UriKind.Absolute, out _))
        {
            // An absolute launcher URL must pass the base URL policy.
            if (!BaseUrlPolicy.IsAllowed(info.Url))
                return new SelfUpdateResult(SelfUpdateStatus.Skipped, null,
                    "the descriptor points the new launcher at a URL that is not https");
            downloadUrl = info.Url;
        }
        else
        {
            // A relative URL is resolved under the base URL: only a leading
            // slash is stripped, and it must be a safe relative path.
            var rel = info.Url.TrimStart('/');
            // Percent-encoded paths are refused outright.
            if (rel.Contains('%', StringComparison.Ordinal))
                return new SelfUpdateResult(SelfUpdateStatus.Skipped, null,
                    "the descriptor's launcher URL is percent-encoded, which this layout never needs");
            if (!ManifestPathPolicy.IsSafeRelativePath(rel))
                return new SelfUpdateResult(SelfUpdateStatus.Skipped, null,
                    "the descriptor's launcher URL is not a usable relative path: " + ManifestPathPolicy.RefusalReason(rel));
            downloadUrl = $"{_baseUrl}/{rel}";
        }

        try
        {
            var bytes = await _http.GetByteArrayAsync(downloadUrl, ct).ConfigureAwait(false);
            var actual = Hashing.Sha256Bytes(bytes);
            if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                return new SelfUpdateResult(SelfUpdateStatus.Skipped, null,
                    $"new launcher hash mismatch (expected {info.Sha256}, got {actual})");

            // Written only after the hash matched, so the staging file is what
            // RestoreOrRescueAsync can copy from.
            await File.WriteAllBytesAsync(staging, bytes, ct).ConfigureAwait(false);

            var old = OldPathFor(currentExePath);
            // File.Move without overwrite throws when the destination exists, so a leftover
            // .old.exe is removed first.
            if (File.Exists(old)) File.Delete(old);

            File.Move(currentExePath, old);
            try
            {
                File.Move(staging, currentExePath);
            }
            catch
            {
                // Runs before the outer catch deletes the staging file, which the rescue copy
                // still needs.
                if (!await RestoreOrRescueAsync(old, staging, currentExePath).ConfigureAwait(false))
                {
                    LauncherLog.Error(
                        "self-update left no launcher at the install path",
                        null,
                        currentExePath);
                }
                // Rethrown so the outer catch removes the staging file and reports Skipped, even
                // if the rescue put the new launcher in place.
                throw;
            }

            return new SelfUpdateResult(SelfUpdateStatus.Updated, latest.ToString(), null);
        }
        catch (Exception ex)
        {
            try { if (File.Exists(staging)) File.Delete(staging); }
            catch { }
            return new SelfUpdateResult(SelfUpdateStatus.Skipped, null, ex.Message);
        }
    }
}
