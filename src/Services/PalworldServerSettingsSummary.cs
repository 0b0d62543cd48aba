/*
 * Immutable summary of a server's name, player limit, access flags, public address and remote
 * console settings.
 */
namespace DralaTra.Services;

public sealed record PalworldServerSettingsSummary(
    string ServerName,
    int MaxPlayers,
    bool HasPassword,
    bool HasAdminPassword,
    bool IsPvp,
    string Difficulty,
    string PublicIp,
    int PublicPort,
    bool RconEnabled,
    int RconPort);
