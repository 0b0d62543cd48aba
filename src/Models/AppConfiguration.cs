/*
 * Values shipped beside the program in appconfig.json: the Notion notice source and the licence
 * server's address.
 */
namespace DralaTra.Models;

public sealed class AppConfiguration
{
    public string NotionApiToken { get; init; } = string.Empty;
    public string NotionDataSourceId { get; init; } = string.Empty;
    public string LicenseServerUrl { get; init; } = string.Empty;
}
