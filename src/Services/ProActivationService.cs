/*
 * Sends a PRO activation key to the licence server named in appconfig.json and turns its answer
 * into a ProActivationResult. The launcher makes no key, keeps none and unlocks nothing itself: the
 * licence server's answer is all there is.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class ProActivationService
{
    private readonly AppConfiguration _configuration;
    private readonly HttpClient _httpClient;

    public ProActivationService(AppConfiguration configuration, HttpClient? httpClient = null)
    {
        _configuration = configuration;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// An unreachable server, a failed reply or an unreadable answer all come back as a refusal.
    /// </summary>
    public async Task<ProActivationResult> ActivateAsync(string activationKey)
    {
        if (string.IsNullOrWhiteSpace(_configuration.LicenseServerUrl))
        {
            return new ProActivationResult { Ok = false, Message = "라이선스 서버 주소가 설정되어 있지 않습니다." };
        }

        try
        {
            using var response = await _httpClient.PostAsync(
                _configuration.LicenseServerUrl,
                new StringContent(JsonSerializer.Serialize(new { key = activationKey, machine = Environment.MachineName }), Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
            {
                return new ProActivationResult { Ok = false, Message = $"라이선스 서버 응답 오류: HTTP {(int)response.StatusCode}" };
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = document.RootElement;
            return new ProActivationResult
            {
                Ok = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
                Message = root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
                    ? message.GetString() ?? string.Empty
                    : string.Empty
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return new ProActivationResult { Ok = false, Message = "라이선스 서버에 연결할 수 없습니다: " + ex.Message };
        }
    }
}
