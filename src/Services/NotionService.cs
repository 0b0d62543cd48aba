/*
 * Fetches up to six notice pages from a Notion data source and maps their properties into
 * NoticeItem values. GetLatestNoticesAsync first checks the token and data source id, then posts a
 * query sorted newest first by the 작성일 date property and walks the results. Each private helper
 * reads one Notion property type and returns an empty string for anything missing or of the wrong
 * shape, so a single odd page never breaks parsing. Network errors, non-success replies and
 * malformed JSON do surface as exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class NotionService
{
    private const string NotionVersion = "2025-09-03";

    private readonly HttpClient _httpClient;

    public NotionService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        // Timeout is overwritten even on a passed-in client. HttpClient allows this change only
        // before its first request, so a shared client that has already been used makes this
        // constructor throw.
        _httpClient.Timeout = TimeSpan.FromSeconds(10);
    }

    public async Task<IReadOnlyList<NoticeItem>> GetLatestNoticesAsync(AppConfiguration configuration)
    {
        // Missing configuration is not an error: no request is made and callers get an empty list.
        if (!HasNotionConfiguration(configuration))
        {
            return Array.Empty<NoticeItem>();
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"https://api.notion.com/v1/data_sources/{Uri.EscapeDataString(configuration.NotionDataSourceId)}/query");
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + configuration.NotionApiToken);
        request.Headers.TryAddWithoutValidation("Notion-Version", NotionVersion);
        request.Content = new StringContent(
            JsonSerializer.Serialize(new
            {
                page_size = 6,
                sorts = new[]
                {
                    new
                    {
                        property = "작성일",
                        direction = "descending"
                    }
                }
            }),
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
        request.Content.Headers.TryAddWithoutValidation("Notion-Version", NotionVersion);

        using var response = await _httpClient.SendAsync(request);
        var responseText = await response.Content.ReadAsStringAsync();
        // The body is read before the status check but is parsed only on success; a failure throws
        // InvalidDataException carrying the status code and reason phrase.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidDataException($"Notion API 요청 실패: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        using var document = JsonDocument.Parse(responseText);
        if (!document.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<NoticeItem>();
        }

        var notices = new List<NoticeItem>();
        foreach (var page in results.EnumerateArray())
        {
            if (!page.TryGetProperty("properties", out var properties))
            {
                continue;
            }

            var title = Text(properties, "제목");
            // Pages without a non-blank 제목 are dropped; every other field may be empty.
            if (string.IsNullOrWhiteSpace(title))
            {
                continue;
            }

            notices.Add(new NoticeItem(
                Title: title,
                DateText: Date(properties, "작성일"),
                Body: Text(properties, "본문"),
                Level: CleanNoticeLevel(SelectOrStatus(properties, "중요도")),
                Link: Url(properties, "링크")));
        }

        // An empty result is always Array.Empty, never null.
        return notices.Count == 0 ? Array.Empty<NoticeItem>() : notices;
    }

    public static string CleanNoticeLevel(string level)
    {
        // Strips leading ●, ◆ or ■ marks and whitespace, then folds any label containing 긴급 or 중요
        // into 공지. For example, "■ 긴급 " becomes "긴급" and then "공지", while "● 패치" stays "패치".
        var cleaned = level.Trim().TrimStart('●', '◆', '■').Trim();
        return cleaned.Contains("긴급") || cleaned.Contains("중요") ? "공지" : cleaned;
    }

    /// <summary>
    /// Both values must be non-blank, and neither may contain PASTE in any letter case.
    /// </summary>
    public static bool HasNotionConfiguration(AppConfiguration configuration) =>
        !string.IsNullOrWhiteSpace(configuration.NotionApiToken) &&
        !string.IsNullOrWhiteSpace(configuration.NotionDataSourceId) &&
        !configuration.NotionDataSourceId.Contains("PASTE", StringComparison.OrdinalIgnoreCase) &&
        !configuration.NotionApiToken.Contains("PASTE", StringComparison.OrdinalIgnoreCase);

    private static string Text(JsonElement properties, string name)
    {
        if (!properties.TryGetProperty(name, out var property))
        {
            return "";
        }

        // Title arrays are tried before rich_text, so one helper serves both property kinds.
        if (property.TryGetProperty("title", out var titleItems))
        {
            return PlainText(titleItems);
        }

        if (property.TryGetProperty("rich_text", out var richTextItems))
        {
            return PlainText(richTextItems);
        }

        return "";
    }

    private static string Url(JsonElement properties, string name)
    {
        if (!properties.TryGetProperty(name, out var property))
        {
            return "";
        }

        // A string url value wins. A null url, or a link stored as text, falls back to Text, which
        // yields the joined plain text or an empty string.
        if (property.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
        {
            return url.GetString() ?? "";
        }

        return Text(properties, name);
    }

    private static string SelectOrStatus(JsonElement properties, string name)
    {
        if (!properties.TryGetProperty(name, out var property))
        {
            return "";
        }

        if (property.TryGetProperty("select", out var select) &&
            select.ValueKind == JsonValueKind.Object &&
            select.TryGetProperty("name", out var selectName))
        {
            return selectName.GetString() ?? "";
        }

        if (property.TryGetProperty("status", out var status) &&
            status.ValueKind == JsonValueKind.Object &&
            status.TryGetProperty("name", out var statusName))
        {
            return statusName.GetString() ?? "";
        }

        return "";
    }

    private static string Date(JsonElement properties, string name)
    {
        // An unset date arrives as a non-object date value and yields an empty string; only the
        // start string is returned, and any end is ignored.
        if (!properties.TryGetProperty(name, out var property) ||
            !property.TryGetProperty("date", out var dateProperty) ||
            dateProperty.ValueKind != JsonValueKind.Object)
        {
            return "";
        }

        if (dateProperty.TryGetProperty("start", out var start) && start.ValueKind == JsonValueKind.String)
        {
            return start.GetString() ?? "";
        }

        return "";
    }

    private static string PlainText(JsonElement richTextItems)
    {
        if (richTextItems.ValueKind != JsonValueKind.Array)
        {
            return "";
        }

        var parts = new List<string>();
        foreach (var item in richTextItems.EnumerateArray())
        {
            if (item.TryGetProperty("plain_text", out var plainText) && plainText.ValueKind == JsonValueKind.String)
            {
                parts.Add(plainText.GetString() ?? "");
            }
        }

        // Joins every plain_text fragment with no separator and trims the result; items lacking a
        // string plain_text are skipped.
        return string.Join("", parts).Trim();
    }
}
