/*
 * Bundles one moment's server status into a single immutable positional record, so each status
 * post reads from a consistent set of values.
 */
using System;
using System.Collections.Generic;

namespace DralaTra.Services;

/// <summary>
/// Positional parameters become init-only properties, so changing a value means making a copy with
/// a with-expression rather than editing this one.
/// </summary>
public sealed record DiscordStatusSnapshot(
    string ServerName,
    string Version,
    string ServerAddress,
    int CurrentPlayerCount,
    int MaxPlayerCount,
    int ServerFps,
    double ServerFrameTime,
    long UptimeSeconds,
    int WorldDays,
    int BaseCampCount,
    DiscordSystemMetrics SystemMetrics,
    IReadOnlyList<PalworldRestPlayer> Players,
    int IntervalMinutes,
    DateTimeOffset CapturedAt);
