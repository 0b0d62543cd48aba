/*
 * One online player, with a name and a player id.
 */
namespace DralaTra.Models;

public sealed record WebUiPlayerInfo(
    string Name,
    string PlayerId);
