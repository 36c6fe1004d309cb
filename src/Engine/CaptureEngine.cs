using System.Net.Http;
using System.Text.Json;
using PhoenixUltra3.Windows.Services;

namespace PhoenixUltra3.Windows.Engine;

/// <summary>
/// Hunts each started ventana on its own; events are raised from background threads.
/// </summary>
public sealed class CaptureEngine
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private readonly PhoenixApiClient _api;
    private readonly LocalCredentialStore _credentialStore;
    private readonly string _accountEmail;
    private readonly string _installationId;
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;
    private Task _run = Task.CompletedTask;
    private string? _serverStop;

    public CaptureEngine(PhoenixApiClient api, LocalCredentialStore credentialStore, string accountEmail, string installationId)
    {
        _api = api;
        _credentialStore = credentialStore;
        _accountEmail = accountEmail;
        _installationId = installationId;
    }

    public bool Running { get; private set; }

    public event Action<int, string, string>? WindowStatusChanged;
    public event Action<string>? GeneralStatusChanged;
    public event Action? CapturesChanged;

    public void Start(IEnumerable<int> slots)
    {
        lock (_gate)
        {
            if (Running) throw new InvalidOperationException("La búsqueda ya está en marcha.");
            Running = true;
            _serverStop = null;
            var cancellation = _cancellation = new CancellationTokenSource();
            var list = slots.ToList();
            _run = Task.Run(() => RunAsync(list, cancellation));
        }
    }

    public async Task StopAsync(string reason)
    {
        if (!Running) return;
        _cancellation?.Cancel();
        await _run;
        Finish(reason);
    }

    private async Task RunAsync(List<int> slots, CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        try
        {
            var runtime = await _api.RiderRuntimeAsync();
            var configurations = (await _api.ConfigurationsAsync()).Items.ToDictionary(item => item.Slot, item => item.Payload);
            using var heartbeatStop = CancellationTokenSource.CreateLinkedTokenSource(token);
            var heartbeat = HeartbeatAsync(slots, cancellation, heartbeatStop.Token);
            await Task.WhenAll(slots.Select(slot => HuntAsync(slot, runtime, configurations.GetValueOrDefault(slot), token)));
            heartbeatStop.Cancel();
            await heartbeat;
        }
        catch (Exception error)
        {
            Finish("Búsqueda detenida: " + error.Message);
            return;
        }
        if (_serverStop is { } reason) Finish(reason);
        else if (!token.IsCancellationRequested) Finish("Búsqueda detenida: todas las ventanas terminaron.");
    }

    private async Task HeartbeatAsync(List<int> slots, CancellationTokenSource cancellation, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var beat = await _api.HeartbeatAsync(_installationId, slots);
                foreach (var command in beat.Commands)
                {
                    if (command.Kind == "stop")
                    {
                        StopFromServer(cancellation, "Búsqueda detenida: " + (command.Message ?? "orden del servicio."));
                        return;
                    }
                    if (command.Kind == "message" && command.Message is { } message) GeneralStatusChanged?.Invoke(message);
                }
                if (beat.Maintenance.Active)
                {
                    StopFromServer(cancellation, "Búsqueda detenida: " + beat.Maintenance.Message);
                    return;
                }
            }
            catch (Exception)
            {
                // A failed heartbeat is sent again at the next interval.
            }
            try { await Task.Delay(HeartbeatInterval, token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task HuntAsync(int slot, RiderRuntime runtime, JsonElement payload, CancellationToken token)
    {
        RiderSession? session = null;
        try
        {
            Status(slot, "preparing", "Preparando ventana");
            if (payload.ValueKind != JsonValueKind.Object)
            {
                Status(slot, "error", "La ventana no tiene configuración guardada.");
                return;
            }
            var credentials = _credentialStore.Load(_accountEmail, slot);
            if (credentials is null)
            {
                Status(slot, "error", "Falta la cuenta Rider de la ventana: vuelve a guardarla.");
                return;
            }
            var spec = Spec(slot, payload);
            session = await RiderZoneDetector.SignInAsync(runtime, Text(payload, "base_url"),
                credentials.Email, credentials.Password, _installationId);
            var consecutiveLimits = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                Status(slot, "hunting", $"Buscando turnos del {spec.Date}");
                var scan = await ScanAsync(session.Http, spec, token);
                if (scan.Matched.Count > 0)
                {
                    var shift = scan.Matched[0];
                    var permit = await _api.CapturePermitAsync(slot, shift.Id);
                    if (!permit.Allowed && permit.RetryAfterMs <= 0)
                    {
                        Status(slot, "error", "El servicio no permite capturar en esta ventana.");
                        return;
                    }
                    if (!permit.Allowed)
                    {
                        Status(slot, "cooldown", "Esperando permiso del servicio para capturar.");
                        await Task.Delay(permit.RetryAfterMs, token);
                        continue;
                    }
                    if (await TakeAsync(session.Http, shift, spec, token))
                    {
                        Status(slot, "captured", await RegisterAsync(slot, credentials.Email, shift, spec));
                        return;
                    }
                }
                if (scan.NormalStatus == 429 || scan.SwapsStatus == 429)
                {
                    consecutiveLimits++;
                    var retryAfter = TimeSpan.FromSeconds(Math.Max(scan.NormalRetryAfterSeconds ?? 0, scan.SwapsRetryAfterSeconds ?? 0));
                    var wait = PollTimingPolicy.NextDelay(429, consecutiveLimits)!.Value;
                    if (retryAfter > wait) wait = retryAfter;
                    Status(slot, "cooldown", $"Rider limitó las consultas; reintento en {wait.TotalSeconds:0} s");
                    await Task.Delay(wait, token);
                    continue;
                }
                var delay = PollTimingPolicy.NextDelay(scan.NormalStatus, consecutiveLimits);
                if (delay is null || PollTimingPolicy.NextDelay(scan.SwapsStatus, consecutiveLimits) is null)
                {
                    Status(slot, "error", $"Rider respondió {scan.NormalStatus} a los turnos y {scan.SwapsStatus} a los intercambios.");
                    return;
                }
                consecutiveLimits = 0;
                await Task.Delay(delay.Value, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Status(slot, "stopped", "Ventana detenida");
        }
        catch (Exception error)
        {
            Status(slot, "error", error.Message);
        }
        finally
        {
            session?.Http.Dispose();
        }
    }

    private static async Task<SearchScanResult> ScanAsync(HttpClient http, SearchWindowSpec spec, CancellationToken token)
    {
        var normal = await ReadAsync(http, $"shifts/available?date={spec.Date}", token);
        var swaps = await ReadAsync(http, $"swaps?date={spec.Date}", token);
        var raw = ShiftSearch.Normal(normal.Payload, spec.ZoneNamesById)
            .Concat(ShiftSearch.Swaps(swaps.Payload, spec.ZoneNamesById)).ToList();
        var (matched, rejected) = ShiftSearch.Filter(raw, spec);
        return new SearchScanResult(spec.Slot, raw.Count, matched, normal.Status, swaps.Status, rejected, raw,
            normal.RetryAfterSeconds, swaps.RetryAfterSeconds);
    }

    /// <summary>
    /// Assigns a normal shift or accepts a swap; an unconfirmed answer still counts when the shift
    /// is among the rider's assigned ones.
    /// </summary>
    private static async Task<bool> TakeAsync(HttpClient http, RiderShift shift, SearchWindowSpec spec, CancellationToken token)
    {
        var path = shift.Type == "swap" ? $"swaps/{shift.Id}/accept" : $"shifts/{shift.Id}/assign";
        using var response = await http.PostAsync(path, null, token);
        var assignment = new AssignmentResult((int)response.StatusCode, "POST " + path, await response.Content.ReadAsStringAsync(token));
        if (assignment.Confirmed) return true;
        var read = await ReadAsync(http, $"shifts/assigned?date={spec.Date}", token);
        var assigned = new AssignedShiftsResult(read.Status, ShiftSearch.Assigned(read.Payload, spec.ZoneNamesById), read.RetryAfterSeconds);
        return assigned.Shifts.Any(item => item.Id == shift.Id);
    }

    private async Task<string> RegisterAsync(int slot, string riderEmail, RiderShift shift, SearchWindowSpec spec)
    {
        var zone = ShiftSearch.FindTimeZone(spec.TimeZone);
        var start = ShiftSearch.ParseDateTime(shift.Start, zone)!.Value;
        var end = ShiftSearch.ParseDateTime(shift.End, zone)!.Value;
        var length = end - start;
        var schedule = $"{start:HH:mm} – {end:HH:mm}";
        var date = start.ToString("yyyy-MM-dd");
        await _api.RegisterCaptureAsync(new
        {
            window_slot = slot,
            rider_email = riderEmail,
            kind = shift.Type,
            shift_date = date,
            schedule,
            zone_name = shift.ZoneName,
            duration_text = length.Minutes == 0 ? $"{(int)length.TotalHours} h" : $"{(int)length.TotalHours} h {length.Minutes} min"
        });
        CapturesChanged?.Invoke();
        return $"Turno capturado: {date} {schedule} en {shift.ZoneName}";
    }

    private static async Task<(int Status, JsonElement Payload, int? RetryAfterSeconds)> ReadAsync(HttpClient http, string path, CancellationToken token)
    {
        using var response = await http.GetAsync(path, token);
        var text = await response.Content.ReadAsStringAsync(token);
        var payload = response.IsSuccessStatusCode && text.Length > 0 ? JsonSerializer.Deserialize<JsonElement>(text) : default;
        return ((int)response.StatusCode, payload, (int?)response.Headers.RetryAfter?.Delta?.TotalSeconds);
    }

    private static SearchWindowSpec Spec(int slot, JsonElement payload)
    {
        var names = new Dictionary<string, string>();
        if (payload.TryGetProperty("zonas_catalog", out var catalog) && catalog.ValueKind == JsonValueKind.Array)
            foreach (var zone in catalog.EnumerateArray()) names[Text(zone, "id")] = Text(zone, "name");
        var zoneIds = payload.TryGetProperty("zonas_ids", out var ids) && ids.ValueKind == JsonValueKind.Array
            ? ids.EnumerateArray().Select(id => id.ToString()).ToHashSet()
            : [];
        return new SearchWindowSpec(slot, Text(payload, "country_code"), Text(payload, "fecha"), Text(payload, "inicio", "00:00"),
            Text(payload, "fin", "23:59"), payload.TryGetProperty("cualquier_hora", out var anyHour) && anyHour.ValueKind == JsonValueKind.True,
            double.Parse(Text(payload, "minHs", "4"), System.Globalization.CultureInfo.InvariantCulture),
            Text(payload, "city_id"), zoneIds, names, Text(payload, "time_zone"));
    }

    private static string Text(JsonElement root, string property, string fallback = "") =>
        root.TryGetProperty(property, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : fallback;

    private void StopFromServer(CancellationTokenSource cancellation, string reason)
    {
        _serverStop = reason;
        cancellation.Cancel();
    }

    private void Finish(string message)
    {
        lock (_gate)
        {
            if (!Running) return;
            Running = false;
        }
        GeneralStatusChanged?.Invoke(message);
    }

    private void Status(int slot, string phase, string detail) => WindowStatusChanged?.Invoke(slot, phase, detail);
}
