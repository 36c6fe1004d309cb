// Stand-in for the delivery rider platform (stubs/), under rider/{country}/: riders, cities with
// their starting points, shifts and swaps, in memory, filled by the tests' own calls. A request
// without the runtime's headers is answered 400.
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

    public void AddShift(string country, string cityId, string id, string startAt, string endAt, string startingPointId)
    {
        var platform = In(country);
        lock (platform) platform.Shifts.Add(new Shift(id, cityId, startAt, endAt, startingPointId));
    }

    /// <summary>
    /// Another rider offers the shift; status "pending" lets it be accepted.
    /// </summary>
    public void AddSwap(string country, string cityId, string shiftId, string status, string startAt, string endAt, string startingPointId)
    {
        var platform = In(country);
        lock (platform)
        {
            platform.Shifts.Add(new Shift(shiftId, cityId, startAt, endAt, startingPointId) { Rider = "compañero" });
            platform.Swaps[shiftId] = status;
        }
    }

    /// <summary>
    /// The next reads of shifts or swaps answer 429 with Retry-After.
    /// </summary>
    public void LimitReads(string country, int reads, int retryAfterSeconds)
    {
        var platform = In(country);
        lock (platform) (platform.LimitedReads, platform.RetryAfterSeconds) = (reads, retryAfterSeconds);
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
            Rider? rider = null;
            lock (platform)
                if (header.StartsWith("Bearer ")) platform.Sessions.TryGetValue(header["Bearer ".Length..], out rider);
            if (rider is null) return Message(401, "Sesión vencida.");
            context.HttpContext.Items[nameof(Rider)] = rider;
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
        signedIn.MapGet("shifts/available", (string country, string date, HttpContext context) =>
            Read(country, context, (platform, rider) => new
            {
                content = platform.Shifts.Where(shift => shift.Rider is null && shift.CityId == rider.CityId && shift.StartAt.StartsWith(date))
                    .Select(shift => View(platform, shift))
            }));
        signedIn.MapGet("swaps", (string country, string date, HttpContext context) =>
            Read(country, context, (platform, rider) => new
            {
                swaps = platform.Shifts.Where(shift => platform.Swaps.ContainsKey(shift.Id) && shift.CityId == rider.CityId && shift.StartAt.StartsWith(date))
                    .Select(shift => new
                    {
                        shift_id = shift.Id, status = platform.Swaps[shift.Id],
                        shift = new { start_at = shift.StartAt, end_at = shift.EndAt, starting_point_id = shift.StartingPointId }
                    })
            }));
        signedIn.MapGet("shifts/assigned", (string country, string date, HttpContext context) =>
            Read(country, context, (platform, rider) => new
            {
                shifts = platform.Shifts.Where(shift => shift.Rider == rider.Email && shift.StartAt.StartsWith(date)).Select(shift => View(platform, shift))
            }));
        signedIn.MapPost("shifts/{id}/assign", (string country, string id, HttpContext context) =>
        {
            var platform = In(country);
            lock (platform)
            {
                var shift = platform.Shifts.FirstOrDefault(item => item.Id == id && !platform.Swaps.ContainsKey(item.Id));
                if (shift is null) return Message(404, "Turno desconocido.");
                if (shift.Rider is not null) return Message(409, "El turno ya fue tomado.");
                shift.Rider = Caller(context).Email;
                return Results.Json(View(platform, shift));
            }
        });
        signedIn.MapPost("swaps/{shiftId}/accept", (string country, string shiftId, HttpContext context) =>
        {
            var platform = In(country);
            lock (platform)
            {
                if (!platform.Swaps.TryGetValue(shiftId, out var status)) return Message(404, "Intercambio desconocido.");
                if (status != "pending") return Message(409, "El intercambio ya no está pendiente.");
                platform.Swaps[shiftId] = "accepted";
                platform.Shifts.First(shift => shift.Id == shiftId).Rider = Caller(context).Email;
                return Results.Json(new { shift_id = shiftId, status = "accepted" });
            }
        });
    }

    private IResult Read(string country, HttpContext context, Func<Platform, Rider, object> answer)
    {
        var platform = In(country);
        lock (platform)
        {
            if (platform.LimitedReads > 0)
            {
                platform.LimitedReads--;
                context.Response.Headers.RetryAfter = platform.RetryAfterSeconds.ToString();
                return Message(429, "Demasiadas consultas.");
            }
            return Results.Json(answer(platform, Caller(context)));
        }
    }

    private static object View(Platform platform, Shift shift) => new
    {
        id = shift.Id, start_at = shift.StartAt, end_at = shift.EndAt, starting_point_id = shift.StartingPointId,
        starting_point_name = platform.Cities[shift.CityId].StartingPoints.FirstOrDefault(point => point.Id == shift.StartingPointId).Name ?? ""
    };

    private static Rider Caller(HttpContext context) => (Rider)context.Items[nameof(Rider)]!;

    private Platform In(string country) => _countries.GetOrAdd(country, _ => new Platform());

    private static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

    private sealed class Platform
    {
        public Dictionary<string, Rider> Riders { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, City> Cities { get; } = [];
        public Dictionary<string, Rider> Sessions { get; } = [];
        public List<Shift> Shifts { get; } = [];
        public Dictionary<string, string> Swaps { get; } = [];
        public int LimitedReads { get; set; }
        public int RetryAfterSeconds { get; set; }
    }

    private sealed record Shift(string Id, string CityId, string StartAt, string EndAt, string StartingPointId)
    {
        public string? Rider { get; set; }
    }

    private sealed record Rider(string Email, string Password, string CityId);

    private sealed record City(string Id, string Name, List<(string Id, string Name)> StartingPoints);

    private sealed record LoginRequest(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("device_id")] string DeviceId);
}
