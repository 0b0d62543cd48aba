/*
 * One Steam Workshop entry found by a search or an exact id, as the published-file details
 * endpoint describes it.
 */
namespace DralaTra.Models;

public sealed class SteamWorkshopSearchItem
{
    public string WorkshopId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string PreviewUrl { get; init; } = string.Empty;
    public string AuthorSteamId { get; init; } = string.Empty;
    public long FileSize { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
}
