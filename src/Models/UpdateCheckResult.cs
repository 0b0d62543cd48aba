/*
 * The outcome of an update check, keeping both build identifiers for display next to the flag.
 */
namespace DralaTra.Models;

public sealed record UpdateCheckResult(
    bool IsUpdateRequired,
    string LocalBuildId,
    string LatestBuildId);
