/*
 * The Steam account SteamCMD logs in with to download a Workshop item; the Guard code may be empty.
 */
namespace DralaTra.Models;

public sealed record SteamWorkshopCredentials(string UserName, string Password, string GuardCode);
