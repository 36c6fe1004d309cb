// Stand-in for the delivery rider platform (stubs/), under rider/{country}/: riders and cities with
// their starting points, in memory, filled by the tests' own calls. A request without the runtime's
// headers is answered 400.
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace PhoenixUltra3.Stubs;

public sealed class RiderStub
{
    /// <summary>
    /// The headers that the service's runtime hands out and that every request must carry.
    /// </summary>
    public static readonly Dictionary<string, string> RuntimeHeaders = new() { ["X-Rider-Client"] = "rider-app/5" };

    private readonly ConcurrentDictionary<string, Platform> _countries = new(StringComparer.OrdinalIgnoreCase);

    public void AddCity(string country, string cityId, string cityName, params (string Id, string Name)[] startingPoints)
    {
        var platform = In(country);
        lock (platform) platform.Cities[cityId] = new City(cityId, cityName, startingPoints.ToList());
    }

    public void AddRider(string country, string email, string password, string cityId)
    {
        var platform = In(country);
        lock (platform) platform.Riders[email] = new Rider(email, password, cityId);
    }

    public void Map(WebApplication app)
    {
        var country = app.MapGroup("rider/{country}").AddEndpointFilter(async (context, next) =>
            RuntimeHeaders.All(header => context.HttpContext.Request.Headers[header.Key] == header.Value)
                ? await next(context)
                : Message(400, "Cliente no reconocido."));
        country.MapPost("auth/login", (string country, LoginRequest request) =>
        {
            var platform = In(country);
            lock (platform)
            {
                if (!platform.Riders.TryGetValue(request.Email, out var rider) || rider.Password != request.Password)
                    return Message(401, "Correo o contraseña incorrectos.");
                var token = Guid.NewGuid().ToString("N");
                platform.Sessions[token] = rider;
                return Results.Json(new { access_token = token, city_id = rider.CityId, city_name = platform.Cities[rider.CityId].Name });
            }
        });

        var signedIn = country.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var platform = In((string)context.HttpContext.Request.RouteValues["country"]!);
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            lock (platform)
                if (!header.StartsWith("Bearer ") || !platform.Sessions.ContainsKey(header["Bearer ".Length..]))
                    return Message(401, "Sesión vencida.");
            return await next(context);
        });
        signedIn.MapGet("cities/{cityId}/starting_points", (string country, string cityId) =>
        {
            var platform = In(country);
            lock (platform)
                return platform.Cities.TryGetValue(cityId, out var city)
                    ? Results.Json(new
                    {
                        items = city.StartingPoints.Select(point => new { id = point.Id, name = point.Name, city_id = city.Id, geo_zone_name = city.Name })
                    })
                    : Message(404, "Ciudad desconocida.");
        });
    }

    private Platform In(string country) => _countries.GetOrAdd(country, _ => new Platform());

    private static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

    private sealed class Platform
    {
        public Dictionary<string, Rider> Riders { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, City> Cities { get; } = [];
        public Dictionary<string, Rider> Sessions { get; } = [];
    }

    private sealed record Rider(string Email, string Password, string CityId);

    private sealed record City(string Id, string Name, List<(string Id, string Name)> StartingPoints);

    private sealed record LoginRequest(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("device_id")] string DeviceId);
}
