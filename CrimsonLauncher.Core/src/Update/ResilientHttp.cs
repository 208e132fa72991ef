using System.Net;
using System.Net.Sockets;
using CrimsonLauncher.Core.Diagnostics;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// Connect step for the launcher's handler: every address DNS gives for a host is tried in turn,
/// each within <see cref="PerAddressTimeout"/>, so one dead address (a broken IPv6 route) does
/// not fail the request.
/// </summary>
public static class ResilientHttp
{
    public static readonly TimeSpan PerAddressTimeout = TimeSpan.FromSeconds(5);

    /// <param name="baseUrl">The release origin, named in the log when a host can't be reached.</param>
    /// <param name="supportsPerHostLimit">
    /// Whether the handler's per-host connection limit applies; when false the limit is lifted.
    /// </param>
    public static void ConfigureConnect(SocketsHttpHandler handler, string baseUrl, bool supportsPerHostLimit)
    {
        if (!supportsPerHostLimit) handler.MaxConnectionsPerServer = int.MaxValue;

        handler.ConnectCallback = async (context, ct) =>
        {
            var endPoint = context.DnsEndPoint;
            var addresses = await Dns.GetHostAddressesAsync(endPoint.Host, ct).ConfigureAwait(false);
            Exception? last = null;
            foreach (var address in addresses)
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attempt.CancelAfter(PerAddressTimeout);
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(address, endPoint.Port), attempt.Token).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested && ex is SocketException or OperationCanceledException)
                {
                    socket.Dispose();
                    last = ex is SocketException ? ex : new TimeoutException($"connect to {address} timed out", ex);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }

            LauncherLog.Note($"could not connect to {endPoint.Host}:{endPoint.Port} on any of {addresses.Length} address(es) (release origin {baseUrl})");
            throw last ?? new SocketException((int)SocketError.HostNotFound);
        };
    }
}
