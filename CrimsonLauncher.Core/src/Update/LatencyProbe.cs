using System.Diagnostics;
using System.Net.Sockets;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Measures how long a TCP handshake to a given host takes — used only to show download
/// location info to the user. This does not pick or switch download servers; it just surfaces
/// the real connect time to a host:port pair.
/// </summary>
public static class LatencyProbe
{
    /// <summary>
    /// Single TCP connect attempt to host:port, returning the wall-clock connect time in ms,
    /// or null on any failure/timeout (never throws — callers treat null as "unreachable").
    /// </summary>
    public static async Task<int?> MeasureAsync(string host, int port, int timeoutMs = 3000, CancellationToken ct = default)
    {
        // Bad input reads the same as an unreachable host, which is null.
        if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535) return null;

        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true,
        };

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Either the caller's token or the timeout aborts the connect, and both end in null.
        timeout.CancelAfter(timeoutMs);

        // The host name is resolved inside ConnectAsync, so the measured time includes name
        // lookup.
        var sw = Stopwatch.StartNew();
        try
        {
            await socket.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            sw.Stop();
            // Truncated to whole milliseconds.
            return (int)sw.ElapsedMilliseconds;
        }
        catch
        {
            // The broad catch includes cancellation, so a cancelled probe returns null instead of
            // throwing.
            return null;
        }
    }

    /// <summary>
    /// Best (lowest) of <paramref name="attempts"/> connect attempts — TCP handshake timing
    /// has real run-to-run jitter, so a single attempt would be misleading in a UI meant to
    /// reflect typical speed rather than one unlucky sample.
    /// </summary>
    public static async Task<int?> MeasureBestAsync(string host, int port, int attempts = 3, int timeoutMs = 3000, CancellationToken ct = default)
    {
        int? best = null;
        for (var i = 0; i < attempts; i++)
        {
            var ms = await MeasureAsync(host, port, timeoutMs, ct).ConfigureAwait(false);
            // Failed attempts never replace a result. For example, 40, null, 35 gives 35, and
            // all-null gives null.
            if (ms is not null && (best is null || ms < best)) best = ms;
            // Stops the remaining attempts once cancelled. When attempts is 0 or less, the result
            // is null.
            if (ct.IsCancellationRequested) break;
        }
        return best;
    }
}
