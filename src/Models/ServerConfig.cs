/*
 * Start-up settings with built-in defaults; the world size is a plain integer and is not validated
 * here.
 */
namespace DralaTra.Models;

public sealed class ServerConfig
{
    public string AutoStartWorldName { get; set; } = "Romestead World";

    public bool AutoCreateAndLoadWorld { get; set; } = true;

    public int AutoCreateWorldSize { get; set; } = 1;

    public string Password { get; set; } = "change-me";

    public int Port { get; set; } = 8050;

    public int MaxPlayers { get; set; } = 8;

    public bool EnableCheats { get; set; }
}
