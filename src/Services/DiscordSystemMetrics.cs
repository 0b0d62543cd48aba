/*
 * The server process's share of the machine at one moment, shown on the Discord status board.
 */
namespace DralaTra.Services;

public sealed record DiscordSystemMetrics(double CpuUsagePercent, double MemoryUsageMb);
