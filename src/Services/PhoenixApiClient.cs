using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace PhoenixUltra3.Windows.Services;

/// <summary>
/// Client of the program's own service. A non-2xx answer throws with the body as sent.
/// </summary>
public sealed class PhoenixApiClient
{
    private readonly HttpClient _http;
    private string? _accessToken;

    public PhoenixApiClient(string? baseUrl = null)
    {
        var address = baseUrl ?? Environment.GetEnvironmentVariable("APP_API_URL") ?? "http://localhost:5080/";
        _http = new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/") };
    }

    public async Task<LoginResponse> LoginAsync(string email, string password, string installationId)
    {
        var session = await SendAsync<LoginResponse>(HttpMethod.Post, "api/auth/login",
            new { email, password, installation_id = installationId });
        _accessToken = session.AccessToken;
        return session;
    }

    public Task<WindowsReleaseInfo> WindowsReleaseAsync() => SendAsync<WindowsReleaseInfo>(HttpMethod.Get, "api/releases/windows");

    public Task<MaintenanceInfo> MaintenanceAsync() => SendAsync<MaintenanceInfo>(HttpMethod.Get, "api/maintenance");

    public Task<ConfigurationEnvelope> ConfigurationsAsync() => SendAsync<ConfigurationEnvelope>(HttpMethod.Get, "api/configurations");

    public Task SaveConfigurationAsync(int slot, object configuration) => SendAsync(HttpMethod.Put, $"api/configurations/{slot}", configuration);

    public Task<CaptureEnvelope> CapturesAsync() => SendAsync<CaptureEnvelope>(HttpMethod.Get, "api/captures");

    public Task ClearCapturesAsync() => SendAsync(HttpMethod.Delete, "api/captures");

    public Task<TelegramSettings> TelegramAsync() => SendAsync<TelegramSettings>(HttpMethod.Get, "api/telegram");

    public Task SaveTelegramAsync(bool active, string? telegramId) =>
        SendAsync(HttpMethod.Put, "api/telegram", new { active, telegram_id = telegramId });

    public Task TestTelegramAsync() => SendAsync(HttpMethod.Post, "api/telegram/test");

    public Task<RiderRuntime> RiderRuntimeAsync() => SendAsync<RiderRuntime>(HttpMethod.Get, "api/rider/runtime");

    public Task<HeartbeatResponse> HeartbeatAsync(string installationId, IEnumerable<int> slots) =>
        SendAsync<HeartbeatResponse>(HttpMethod.Post, "api/heartbeat", new { installation_id = installationId, slots });

    public Task<CapturePermitResult> CapturePermitAsync(int slot, string shiftId) =>
        SendAsync<CapturePermitResult>(HttpMethod.Post, "api/captures/permit", new { window_slot = slot, shift_id = shiftId });

    public Task<CaptureItem> RegisterCaptureAsync(object capture) => SendAsync<CaptureItem>(HttpMethod.Post, "api/captures", capture);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var text = await SendAsync(method, path, body);
        return System.Text.Json.JsonSerializer.Deserialize<T>(text)
            ?? throw new InvalidOperationException("Respuesta vacía del servicio.");
    }

    private async Task<string> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (_accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(text);
        return text;
    }
}
