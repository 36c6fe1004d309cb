using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhoenixUltra3.Windows.Services;

public sealed record CountryOption(string Code, string Name, string BaseUrl, string TimeZone);

public sealed record ZoneOption(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("city_id")] string CityId,
    [property: JsonPropertyName("geo_zone_name")] string GeoZoneName);

public sealed record ZoneDetectionResult(string CountryCode, string CountryName, string BaseUrl, string TimeZone,
    string CityId, string CityName, List<ZoneOption> Zones);

/// <summary>
/// A signed-in rider; every request of Http carries the runtime's headers and the rider's token.
/// </summary>
public sealed record RiderSession(HttpClient Http, string CityId, string CityName);

public sealed record RiderLogin(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("city_id")] string CityId,
    [property: JsonPropertyName("city_name")] string CityName);

public sealed record StartingPointsEnvelope(
    [property: JsonPropertyName("items")] List<ZoneOption> Items);

public sealed class RiderZoneDetector
{
    private static readonly string RiderApiUrl =
        (Environment.GetEnvironmentVariable("RIDER_API_URL") ?? "http://localhost:5080/rider/").TrimEnd('/') + "/";

    public static IReadOnlyList<CountryOption> Countries { get; } =
    [
        new("uy", "Uruguay", RiderApiUrl + "uy", "America/Montevideo"),
        new("ar", "Argentina", RiderApiUrl + "ar", "America/Argentina/Buenos_Aires"),
        new("cl", "Chile", RiderApiUrl + "cl", "America/Santiago"),
        new("pe", "Perú", RiderApiUrl + "pe", "America/Lima"),
    ];

    public async Task<ZoneDetectionResult> DetectAsync(RiderRuntime runtime, CountryOption country, string email, string password, string installationId)
    {
        var session = await SignInAsync(runtime, country.BaseUrl, email, password, installationId);
        using var http = session.Http;
        using var response = await http.GetAsync($"cities/{session.CityId}/starting_points");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Rider respondió {(int)response.StatusCode} al listar las zonas de {session.CityName}.");
        var zones = (await response.Content.ReadFromJsonAsync<StartingPointsEnvelope>())?.Items ?? [];
        if (zones.Count == 0)
            throw new InvalidOperationException($"{session.CityName} no tiene zonas disponibles.");
        return new ZoneDetectionResult(country.Code, country.Name, country.BaseUrl, country.TimeZone,
            session.CityId, session.CityName, zones);
    }

    /// <summary>
    /// Signs in at the country's BaseUrl; the capture engine uses the same sign-in.
    /// </summary>
    public static async Task<RiderSession> SignInAsync(RiderRuntime runtime, string baseUrl, string email, string password, string installationId)
    {
        var http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        foreach (var header in runtime.Headers) http.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
        using var response = await http.PostAsJsonAsync("auth/login", new { email, password, device_id = installationId });
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            http.Dispose();
            throw new InvalidOperationException("Rider rechazó el inicio de sesión: " + PlatformMessage(body, (int)response.StatusCode));
        }
        var login = JsonSerializer.Deserialize<RiderLogin>(body)!;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        return new RiderSession(http, login.CityId, login.CityName);
    }

    private static string PlatformMessage(string body, int status)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("message", out var message)) return message.ToString();
        }
        catch (JsonException)
        {
        }
        return $"respuesta {status}.";
    }
}
