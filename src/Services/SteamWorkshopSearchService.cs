/*
 * Turns a search box entry into workshop item details for one app. SearchAsync treats an
 * 8-to-20-digit number, or a URL with an id= parameter, as an exact item. Otherwise it scrapes
 * item IDs from the links on the workshop browse page. Either way, all IDs go in one POST to the
 * published-file details endpoint, whose JSON is filtered and mapped into SteamWorkshopSearchItem
 * objects. Results keep the order in which the IDs were found. Network failures and non-success
 * status codes reach the caller as exceptions.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using DralaTra.Models;

namespace DralaTra.Services;

/// <summary>
/// Looks up Palworld workshop entries by search text or exact ID.
/// Direct workshop URL/ID input bypasses browse discovery and calls Steam's
/// published-file details endpoint directly; this keeps exact-ID installs
/// resolvable even if Steam's browse page layout changes.
/// </summary>
public sealed partial class SteamWorkshopSearchService
{
    private const string PalworldAppId = "1623730";
    private const string BrowseEndpoint = "https://steamcommunity.com/workshop/browse/";
    private const string DetailsEndpoint = "https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/";

    /// <summary>
    /// One client is shared by every call so connections are reused; its 20-second timeout and
    /// default headers are set once in CreateHttpClient unless the caller hands in its own client.
    /// </summary>
    private readonly HttpClient _httpClient;

    public SteamWorkshopSearchService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? CreateHttpClient();
    }

    [GeneratedRegex("steamcommunity\\.com/sharedfiles/filedetails/\\?id=(?<id>\\d{8,20})", RegexOptions.IgnoreCase)]
    private static partial Regex WorkshopLinkRegex();

    [GeneratedRegex("^\\d{8,20}$")]
    private static partial Regex WorkshopIdRegex();

    /// <summary>
    /// Requires id= to be a whole query parameter, so fileid=12345678 or id=12345678x does not
    /// match.
    /// </summary>
    [GeneratedRegex(@"(?:\?|&)id=(?<id>\d{8,20})(?:&|$)", RegexOptions.IgnoreCase)]
    private static partial Regex WorkshopUrlIdRegex();

    public async Task<IReadOnlyList<SteamWorkshopSearchItem>> SearchAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        query = query.Trim();
        if (string.IsNullOrWhiteSpace(query))
            return [];

        var directId = ExtractDirectWorkshopId(query);
        IReadOnlyList<string> workshopIds = string.IsNullOrWhiteSpace(directId)
            ? await SearchWorkshopIdsAsync(query, cancellationToken)
            : [directId];

        if (workshopIds.Count == 0)
            return [];

        var details = await GetDetailsAsync(workshopIds, cancellationToken);
        // The lookup restores the ID order. For IDs [A, B, C] where the details call returns B and
        // A, the result is [A, B], because C was filtered out or not found.
        var byId = details.ToDictionary(item => item.WorkshopId, StringComparer.Ordinal);
        return workshopIds
            .Where(byId.ContainsKey)
            .Select(id => byId[id])
            .ToArray();
    }

    private static string ExtractDirectWorkshopId(string query)
    {
        if (WorkshopIdRegex().IsMatch(query))
            return query;

        var match = WorkshopUrlIdRegex().Match(query);
        return match.Success ? match.Groups["id"].Value : string.Empty;
    }

    private async Task<IReadOnlyList<string>> SearchWorkshopIdsAsync(
        string query,
        CancellationToken cancellationToken)
    {
        var url = $"{BrowseEndpoint}?appid={PalworldAppId}" +
                  $"&searchtext={Uri.EscapeDataString(query)}" +
                  "&browsesort=textsearch&section=readytouseitems&numperpage=30";

        using var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var html = await response.Content.ReadAsStringAsync(cancellationToken);

        // An item can be linked several times on the page; Distinct keeps each ID at its first
        // position, and Take caps the list at the requested page size of 30.
        return WorkshopLinkRegex().Matches(html)
            .Select(match => match.Groups["id"].Value)
            .Distinct(StringComparer.Ordinal)
            .Take(30)
            .ToArray();
    }

    public async Task<IReadOnlyList<SteamWorkshopSearchItem>> GetDetailsAsync(
        IReadOnlyList<string> workshopIds,
        CancellationToken cancellationToken)
    {
        // Builds the indexed form the endpoint reads. For IDs A and B it sends itemcount=2,
        // publishedfileids[0]=A and publishedfileids[1]=B.
        var form = new List<KeyValuePair<string, string>>
        {
            new("itemcount", workshopIds.Count.ToString(CultureInfo.InvariantCulture))
        };
        for (var index = 0; index < workshopIds.Count; index++)
            form.Add(new KeyValuePair<string, string>($"publishedfileids[{index}]", workshopIds[index]));

        using var content = new FormUrlEncodedContent(form);
        using var response = await _httpClient.PostAsync(DetailsEndpoint, content, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(responseStream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        // A body without an array at response.publishedfiledetails is treated as no matches rather
        // than as an error.
        if (!root.TryGetProperty("response", out var apiResponse) ||
            !apiResponse.TryGetProperty("publishedfiledetails", out var details) ||
            details.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var results = new List<SteamWorkshopSearchItem>();
        foreach (var item in details.EnumerateArray())
        {
            // Steam's endpoint uses result=1 for a found entry and
            // consumer_app_id=1623730 for Palworld. Filter both so unrelated
            // entries cannot be mistaken for mods on another Steam app.
            if (ReadInt64(item, "result") != 1 || ReadString(item, "consumer_app_id") != PalworldAppId)
                continue;

            var workshopId = ReadString(item, "publishedfileid");
            var title = ReadString(item, "title").Trim();
            // Entries lacking an ID or a non-blank title are skipped, so every returned item has
            // both.
            if (string.IsNullOrWhiteSpace(workshopId) || string.IsNullOrWhiteSpace(title))
                continue;

            // A missing, unparsable or zero time_updated leaves UpdatedAt null instead of the Unix
            // epoch.
            var updated = ReadInt64(item, "time_updated");
            results.Add(new SteamWorkshopSearchItem
            {
                WorkshopId = workshopId,
                Title = title,
                Description = NormalizeDescription(ReadString(item, "description")),
                PreviewUrl = ReadString(item, "preview_url"),
                AuthorSteamId = ReadString(item, "creator"),
                FileSize = ReadInt64(item, "file_size"),
                UpdatedAt = updated > 0 ? DateTimeOffset.FromUnixTimeSeconds(updated) : null,
                Tags = ReadTags(item)
            });
        }

        return results;
    }

    /// <summary>
    /// Numbers are returned as their raw JSON text, so a numeric consumer_app_id still equals the
    /// string constant. Missing keys, nulls and other kinds give an empty string.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return string.Empty;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Reads both JSON numbers and numeric strings. Anything else, including a number outside the
    /// long range, yields 0.
    /// </summary>
    private static long ReadInt64(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return 0;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var numeric))
            return numeric;

        return value.ValueKind == JsonValueKind.String &&
               long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric)
            ? numeric
            : 0;
    }

    /// <summary>
    /// Each tag is an object whose tag property holds the text. Blank entries are dropped, and of
    /// tags differing only in case the first spelling is kept.
    /// </summary>
    private static IReadOnlyList<string> ReadTags(JsonElement element)
    {
        if (!element.TryGetProperty("tags", out var tags) || tags.ValueKind != JsonValueKind.Array)
            return [];

        return tags.EnumerateArray()
            .Select(tag => ReadString(tag, "tag").Trim())
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string NormalizeDescription(string description)
    {
        // Collapses line breaks and runs of whitespace into single spaces, then caps the result at
        // 220 characters: a 300-character description becomes its first 217 characters plus three
        // dots.
        var normalized = Regex.Replace(description, @"\s+", " ").Trim();
        return normalized.Length <= 220
            ? normalized
            : normalized[..217] + "...";
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        // These headers go on every request. Accept-Language prefers Korean, then English, which
        // can affect the language of the scraped browse page and returned text.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("T2PalWorldLauncher/1.1");
        client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("ko-KR,ko;q=0.9,en;q=0.7");
        return client;
    }
}
