using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CrimsonLauncher.Core.Update;

/// <summary>
/// What the paired server publishes as /status.json next to the launcher.
/// </summary>
public sealed class ServerStatus
{
    /// <summary>Upper clamp on the published interval used when deriving a
    /// tolerance.</summary>
    internal const int MaxIntervalSeconds = 3600;

    /// <summary>Lower bound of the ceiling a tolerance is capped at: the
    /// ceiling is the larger of this and twice the interval.</summary>
    static readonly TimeSpan Ceiling = TimeSpan.FromMinutes(30);

    [JsonPropertyName("online")]
    public bool Online { get; init; }

    [JsonPropertyName("playersOnline")]
    public int PlayersOnline { get; init; }

    /// <summary>
    /// The display label for the server's time zone.
    /// </summary>
    [JsonPropertyName("timeZoneLabel")]
    public string TimeZoneLabel { get; init; } = "server";

    /// <summary>
    /// Signed, in minutes: offset from UTC at publish time. Zero when the file
    /// does not carry it.
    /// </summary>
    [JsonPropertyName("utcOffsetMinutes")]
    public int UtcOffsetMinutes { get; init; }

    /// <summary>The monitored game port.</summary>
    [JsonPropertyName("gamePort")]
    public int GamePort { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("gameHost")]
    public string GameHost { get; init; } = "";

    /// <summary>
    /// When the snapshot was published. Null when the file doesn't carry the
    /// field; freshness then can't be judged from it.
    /// </summary>
    [JsonPropertyName("publishedUtc")]
    public DateTimeOffset? PublishedUtc { get; init; }

    /// <summary>The publisher's own refresh interval, in seconds.</summary>
    [JsonPropertyName("intervalSeconds")]
    public int? IntervalSeconds { get; init; }

    /// <summary>
    /// How old this snapshot is, for an HTTP status.json: the Date response
    /// header less the body's Last-Modified, plus the response's own Age
    /// header when present.
    /// Null for an absent Date or Last-Modified header, or when the result is
    /// not positive.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? Age { get; set; }

    /// <summary>
    /// How old this snapshot can be before it counts as stale. Derived from
    /// the publisher's own interval: 5x its IntervalSeconds (clamped to
    /// MaxIntervalSeconds, 60 when missing or not positive), floored at
    /// <paramref name="floor"/> and capped at the larger of 30 minutes and
    /// twice the interval.
    /// </summary>
    public TimeSpan ToleranceFor(TimeSpan floor)
    {
        // The interval is clamped before it is scaled. A published 120 s gives 600 s; with a
        // 5-minute floor that stays 600 s, under a 30-minute cap, so the tolerance is 10 minutes.
        // A published 7200 s clamps to 3600 s and scales to 5 h, then is cut to the 2 h cap (twice
        // the clamped interval). A missing value gives 5 minutes.
        int interval = IntervalSeconds is > 0
            ? Math.Min(IntervalSeconds.Value, MaxIntervalSeconds)
            : 60;
        var scaled = TimeSpan.FromSeconds(interval) * 5;
        var safe = scaled >= floor ? scaled : floor;
        // The cap is applied after the floor, so a floor above the ceiling is still cut down to
        // the ceiling.
        var ceiling = TimeSpan.FromTicks(Math.Max(Ceiling.Ticks, TimeSpan.FromSeconds(interval).Ticks * 2));
        return safe <= ceiling ? safe : ceiling;
    }

    /// <summary>
    /// An age exactly equal to the tolerance is still fresh; only a strictly greater one is stale.
    /// </summary>
    public bool IsStale(DateTimeOffset now, TimeSpan tolerance) =>
        // Prefer the header-derived Age; without it fall back to PublishedUtc.
        // Neither present: not judged stale.
        Age is { } age
            ? age > tolerance
            : PublishedUtc is { } published && now - published > tolerance;
}

/// <summary>
/// Reads the paired server's own /status.json with a direct, unauthenticated
/// GET. Any request, parse or timeout failure yields null.
/// </summary>
public static class ServerStatusService
{
    /// <param name="baseUrl">
    /// The directory the status file lives in; "/status.json" is joined onto it.
    /// </param>
    public static async Task<ServerStatus?> FetchAsync(
        HttpClient http,
        string baseUrl,
        CancellationToken ct = default)
    {
        // Only these three exception types become null; anything else propagates. HttpClient
        // timeouts and caller cancellation both surface as TaskCanceledException here, so both
        // return null rather than throw.
        try
        {
            using var resp = await http.GetAsync(baseUrl.TrimEnd('/') + "/status.json", ct).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the catch below turns into
            // null.
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            var parsed = JsonSerializer.Deserialize<ServerStatus>(body, Options);
            // Age is only set when the body parsed and both headers are present. Otherwise it
            // stays null, and IsStale falls back to PublishedUtc.
            if (parsed is not null
                && resp.Headers.Date is { } serverDate
                && resp.Content.Headers.LastModified is { } fileLastModified)
            {
                // Date and Last-Modified both come from the server's clock, so
                // their difference doesn't depend on this viewer's clock.
                var elapsed = serverDate - fileLastModified;
                // A cache's Age header adds the time it has held its copy, which the
                // Date/Last-Modified difference does not cover.
                if (resp.Headers.Age is { } reportedAge)
                    elapsed += reportedAge;
                // Date 12:00:10, Last-Modified 12:00:00 and Age 5 give 15 s. A zero or negative
                // result, such as Last-Modified ahead of Date, is dropped to null rather than read
                // as perfectly fresh.
                parsed.Age = elapsed > TimeSpan.Zero ? elapsed : null;
            }
            return parsed;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The file may carry comments and trailing commas; both are tolerated instead of failing the
    /// parse.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
