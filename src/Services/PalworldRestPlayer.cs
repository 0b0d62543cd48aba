/*
 * What the server's REST API reports: one online player, the server's identity, and its
 * performance figures.
 */
namespace DralaTra.Services;

public sealed record PalworldRestPlayer
{
    public string Name { get; init; } = string.Empty;
    public string AccountName { get; init; } = string.Empty;
    public string PlayerId { get; init; } = string.Empty;
    /// <summary>
    /// The platform id (for example steam_7656...), which kick and ban take.
    /// </summary>
    public string UserId { get; init; } = string.Empty;
    public int Level { get; init; }
    public double Ping { get; init; }
}

public sealed record PalworldRestServerInfo(string ServerName, string Version);

public sealed record PalworldRestMetrics(
    int ServerFps,
    int CurrentPlayerCount,
    double ServerFrameTime,
    int MaxPlayerCount,
    long UptimeSeconds,
    int Days,
    int BaseCampCount);
