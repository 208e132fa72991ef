using System.Text.Json.Serialization;

namespace CrimsonLauncher.Core.Update;

/// <summary>One panel entry. Title/Body are pt-BR (the canonical content); the _es fields are
/// optional translations shown in Español mode. Visible* pick per the active language, falling
/// back to pt-BR so a missing translation never shows blank.</summary>
public sealed class NewsItem
{
    [JsonPropertyName("date")]
    public string Date { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("body")]
    public string Body { get; init; } = "";

    [JsonPropertyName("title_es")]
    public string? TitleEs { get; init; }

    [JsonPropertyName("body_es")]
    public string? BodyEs { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    /// <summary>
    /// Falls back to Title when EnEspanol is off or the Spanish title is null or whitespace-only.
    /// </summary>
    [JsonIgnore]
    public string TituloVisible => CrimsonLauncher.Core.Localization.Textos.EnEspanol && !string.IsNullOrWhiteSpace(TitleEs) ? TitleEs : Title;

    [JsonIgnore]
    public string CuerpoVisible => CrimsonLauncher.Core.Localization.Textos.EnEspanol && !string.IsNullOrWhiteSpace(BodyEs) ? BodyEs : Body;
}

internal sealed class NewsFeed
{
    [JsonPropertyName("items")]
    public List<NewsItem> Items { get; init; } = new();
}

/// <summary>
/// Fetches the server-hosted news panel content (`news.json`, served from the download
/// root). The feed is not covered by the signed manifest; a failure here degrades to
/// "no panel".
/// </summary>
public static class NewsService
{
    /// <summary>
    /// Comments and trailing commas are tolerated so a hand-edited news.json still parses. Property
    /// names stay case-sensitive.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>
    /// The cap is applied after sorting, so the 20 newest items are the ones kept.
    /// </summary>
    private const int MaxItems = 20;

    /// <summary>
    /// Newest to oldest by `date` string (plain ordinal compare, a stable, locale-free
    /// ordering key for display purposes), at most <see cref="MaxItems"/> items. Returns an
    /// empty list on network or parse failures — the caller treats "no news" exactly like
    /// "news is unavailable."
    /// </summary>
    public static async Task<IReadOnlyList<NewsItem>> FetchAsync(
        HttpClient http, string baseUrl, CancellationToken ct = default)
    {
        try
        {
            // Trimming the slash avoids "//" when baseUrl ends in '/'. Either form yields one
            // "/news.json" suffix.
            var bytes = await http.GetByteArrayAsync(baseUrl.TrimEnd('/') + "/news.json", ct).ConfigureAwait(false);
            var feed = System.Text.Json.JsonSerializer.Deserialize<NewsFeed>(bytes, Options);
            if (feed is null) return Array.Empty<NewsItem>();
            // Ordinal descending order is chronological only for zero-padded, year-first date
            // strings. Empty dates sort last.
            return feed.Items.OrderByDescending(i => i.Date, StringComparer.Ordinal).Take(MaxItems).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            return Array.Empty<NewsItem>();
        }
    }
}
