/*
 * Finds the addresses players use to reach this machine: the first private IPv4 address of an
 * active network card, and the public address as an outside service sees it.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DralaTra.Services;

public sealed class ServerAddressService
{
    private const string PublicAddressUrl = "https://api.ipify.org";

    private readonly HttpClient _httpClient;

    public ServerAddressService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    /// <summary>
    /// Empty when no network card that is up has an IPv4 address other than loopback.
    /// </summary>
    public string GetPrivateIPv4()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(card => card.OperationalStatus == OperationalStatus.Up && card.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(card => card.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)
            ?.ToString() ?? string.Empty;
    }

    public async Task<string> GetPublicIPv4Async()
    {
        return (await _httpClient.GetStringAsync(PublicAddressUrl)).Trim();
    }
}
