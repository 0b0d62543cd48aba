/*
 * Keeps a local copy of each Workshop item's preview image, so the mod list can show thumbnails
 * without asking Steam again. Images already on disk are reused; the rest are looked up through
 * the published-file details endpoint and downloaded once. Network failures only leave an item
 * without a thumbnail.
 */
using System.IO;
using System.Net.Http;

namespace DralaTra.Services;

public sealed class SteamWorkshopThumbnailService
{
    private readonly HttpClient _httpClient;
    private readonly SteamWorkshopSearchService _searchService;
    private readonly string _cacheFolder;

    public SteamWorkshopThumbnailService(HttpClient? httpClient = null, string? cacheFolder = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _searchService = new SteamWorkshopSearchService(_httpClient);
        _cacheFolder = cacheFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DralaTra",
            "Thumbnails");
    }

    /// <summary>
    /// Maps each id to its image file, for the ids that have one; it never throws for the network.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetThumbnailPathsAsync(IEnumerable<string> workshopIds)
    {
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        var missing = new List<string>();
        foreach (var id in workshopIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
        {
            var path = Path.Combine(_cacheFolder, id + ".jpg");
            if (File.Exists(path))
            {
                paths[id] = path;
            }
            else
            {
                missing.Add(id);
            }
        }

        if (missing.Count == 0)
        {
            return paths;
        }

        try
        {
            Directory.CreateDirectory(_cacheFolder);
            foreach (var item in await _searchService.GetDetailsAsync(missing, CancellationToken.None))
            {
                if (string.IsNullOrWhiteSpace(item.PreviewUrl))
                {
                    continue;
                }

                try
                {
                    var path = Path.Combine(_cacheFolder, item.WorkshopId + ".jpg");
                    await File.WriteAllBytesAsync(path, await _httpClient.GetByteArrayAsync(item.PreviewUrl));
                    paths[item.WorkshopId] = path;
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UriFormatException or InvalidOperationException)
                {
                    // 미리보기 이미지 하나를 받지 못해도 나머지 MOD 목록은 그대로 표시합니다.
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Steam에 연결할 수 없으면 이미 받아 둔 이미지만 사용합니다.
        }

        return paths;
    }
}
