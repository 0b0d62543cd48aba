/*
 * Downloads a JSON announcement feed and turns it into at most four notice items. LoadAsync
 * fetches the text and rejects anything that does not start like JSON. ParseNotices then accepts a
 * bare array, an object holding a "notices" or "items" array, or a single notice object. Each
 * object goes through ParseNoticeObject, which takes the first present of several alternative
 * field names, matched case-insensitively by TryGetProperty. HTTP failures, timeouts and malformed
 * JSON are not caught here and reach the caller as exceptions.
 */
using System.Net.Http;
using System.Text.Json;

namespace DralaTra.Services;

public sealed class NoticeFeedService
{
	private const string NoticeFeedUrl = "https://notice.example/main/notice.json";

	/// <summary>
	/// One client per service instance; a request running past eight seconds ends in an exception
	/// rather than an empty list.
	/// </summary>
	private readonly HttpClient _httpClient;

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
	};

	public NoticeFeedService(HttpClient? httpClient = null)
	{
		_httpClient = httpClient ?? new HttpClient
		{
			Timeout = TimeSpan.FromSeconds(8),
		};
	}

	public async Task<IReadOnlyList<Models.NoticeItem>> LoadAsync(CancellationToken cancellationToken = default)
	{
		var json = await _httpClient.GetStringAsync(NoticeFeedUrl, cancellationToken);

		// HTML error pages or plain text return an empty list instead of reaching
		// JsonDocument.Parse. Text that starts with a brace but is malformed still throws.
		if (string.IsNullOrWhiteSpace(json) || !(json.TrimStart().StartsWith('{') || json.TrimStart().StartsWith('[')))
		{
			return [];
		}

		var notices = ParseNotices(json);

		// Keeps the first four titled notices in feed order.
		return notices
			.Where(notice => !string.IsNullOrWhiteSpace(notice.Title))
			.Take(4)
			.ToArray();
	}

	private static IReadOnlyList<Models.NoticeItem> ParseNotices(string json)
	{
		using var document = JsonDocument.Parse(json);
		var root = document.RootElement;

		if (root.ValueKind == JsonValueKind.Array)
		{
			return ParseNoticeArray(root);
		}

		if (root.ValueKind == JsonValueKind.Object)
		{
			// "notices" is checked before "items", so when both are arrays "items" is ignored. If
			// neither is an array, the root object itself is read as one notice.
			if (TryGetProperty(root, "notices", out var noticesElement) && noticesElement.ValueKind == JsonValueKind.Array)
			{
				return ParseNoticeArray(noticesElement);
			}

			if (TryGetProperty(root, "items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
			{
				return ParseNoticeArray(itemsElement);
			}

			var singleNotice = ParseNoticeObject(root);
			return singleNotice is null ? [] : [singleNotice];
		}

		return [];
	}

	private static IReadOnlyList<Models.NoticeItem> ParseNoticeArray(JsonElement arrayElement)
	{
		var notices = new List<Models.NoticeItem>();

		// Strings, numbers and other non-object entries are skipped silently.
		foreach (var item in arrayElement.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.Object)
			{
				continue;
			}

			var notice = ParseNoticeObject(item);
			if (notice is not null)
			{
				notices.Add(notice);
			}
		}

		return notices;
	}

	private static Models.NoticeItem? ParseNoticeObject(JsonElement element)
	{
		var title = ReadString(element, "title")
			?? ReadString(element, "subject")
			?? ReadString(element, "name");

		if (string.IsNullOrWhiteSpace(title))
		{
			return null;
		}

		var dateText = ReadString(element, "dateText")
			?? ReadString(element, "date")
			?? ReadString(element, "createdAt")
			?? string.Empty;

		var body = ReadString(element, "body")
			?? ReadString(element, "description")
			?? ReadString(element, "content");

		var level = ReadString(element, "level")
			?? ReadString(element, "type");

		var link = ReadString(element, "link")
			?? ReadString(element, "url");

		return new Models.NoticeItem(
			title.Trim(),
			NormalizeDateText(dateText),
			body,
			level,
			link);
	}

	/// <summary>
	/// A missing date becomes today's local date. Text that parses under the current culture is
	/// re-rendered as year-month-day in its own offset, and anything else is kept trimmed.
	/// </summary>
	private static string NormalizeDateText(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return DateTime.Today.ToString("yyyy-MM-dd");
		}

		if (DateTimeOffset.TryParse(value, out var date))
		{
			return date.ToString("yyyy-MM-dd");
		}

		return value.Trim();
	}

	private static string? ReadString(JsonElement element, string propertyName)
	{
		if (!TryGetProperty(element, propertyName, out var property))
		{
			return null;
		}

		// JSON null counts as absent, so the caller's ?? chain moves on to the next name. Any
		// other kind becomes text, so a number yields its raw digits.
		return property.ValueKind == JsonValueKind.Null
			? null
			: property.ToString();
	}

	/// <summary>
	/// A linear, case-insensitive scan. If two properties differ only in case, the first one in
	/// document order wins.
	/// </summary>
	private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
	{
		foreach (var property in element.EnumerateObject())
		{
			if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
			{
				value = property.Value;
				return true;
			}
		}

		value = default;
		return false;
	}
}
