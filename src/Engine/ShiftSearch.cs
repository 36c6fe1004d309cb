/*
 * Turns shift lists from JSON payloads into RiderShift records, then filters them against a search
 * window. Assigned, Normal and Swaps find the object array with Items and build each record in
 * Parse, which reads fields through Nested's ordered fallback paths. Swaps first drops rows whose
 * status reads as closed. Filter reads each shift's times in the spec's time zone and counts each
 * rejection under a reason label. It also resolves a zone id for each shift and returns the
 * accepted ones sorted by start.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PhoenixUltra3.Windows.Engine;

public sealed record AssignedShiftsResult(int Status, List<RiderShift> Shifts, int? RetryAfterSeconds = null);

public static class ShiftSearch
{
    public static List<RiderShift> Assigned(JsonElement payload, IReadOnlyDictionary<string,string> namesById) =>
        Items(payload, "content", "items", "shifts").Select(item => Parse(item, "assigned", namesById)).Where(item => item is not null).Cast<RiderShift>().ToList();

    public static List<RiderShift> Normal(JsonElement payload, IReadOnlyDictionary<string,string> namesById) =>
        Items(payload, "content", "items", "shifts").Select(item => Parse(item, "normal", namesById)).Where(item => item is not null).Cast<RiderShift>().ToList();

    /// <summary>
    /// Swap rows are also looked up under a "swaps" key, and closed ones are removed before Parse
    /// because the status check reads the raw JSON.
    /// </summary>
    public static List<RiderShift> Swaps(JsonElement payload, IReadOnlyDictionary<string,string> namesById) =>
        Items(payload, "content", "items", "swaps", "shifts").Where(item => !ClosedSwap(item)).Select(item => Parse(item, "swap", namesById))
            .Where(item => item is not null).Cast<RiderShift>().ToList();

    public static (List<RiderShift> Shifts, Dictionary<string, int> Rejected) Filter(IEnumerable<RiderShift> shifts, SearchWindowSpec spec) {
        var zone = FindTimeZone(spec.TimeZone);
        var day = DateOnly.ParseExact(spec.Date, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None);
        var start = TimeOnly.ParseExact(spec.Start, "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None);
        var end = TimeOnly.ParseExact(spec.End, "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None);
        var windowStart = AtZone(day, start, zone);
        // The end rolls onto the next day when SpansNextDay is set or the end is not after the
        // start. For example, 22:00 to 02:00 ends at 02:00 on the following day, and equal start
        // and end times give a 24-hour window.
        var windowEnd = AtZone(spec.SpansNextDay || end <= start ? day.AddDays(1) : day, end, zone);
        var rejected = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var accepted = new List<(RiderShift Shift, DateTimeOffset Start)>();
        foreach (var row in shifts) {
            var shiftStart = ParseDateTime(row.Start, zone);
            var shiftEnd = ParseDateTime(row.End, zone);
            // "fecha" covers unparseable times and shifts with zero or negative length.
            if (shiftStart is null || shiftEnd is null || shiftEnd <= shiftStart)
            { Reject(rejected, "fecha"); continue; }
            // With AnyHour the window is ignored, and the shift's start date, already converted
            // into the zone, must equal the requested day instead.
            if (spec.AnyHour && DateOnly.FromDateTime(shiftStart.Value.DateTime) != day)
            { Reject(rejected, "día"); continue; }
            // The 0.001-minute slack absorbs rounding. With MinHours 4 the limit is 240 minutes,
            // and a 239.9995-minute shift still passes.
            if ((shiftEnd.Value - shiftStart.Value).TotalMinutes + 0.001 < spec.MinHours * 60)
            { Reject(rejected, "duración"); continue; }
            // The whole shift must lie inside the window, and both boundaries are inclusive.
            if (!spec.AnyHour && (shiftStart < windowStart || shiftEnd > windowEnd))
            { Reject(rejected, "horario"); continue; }
            // An unresolved zone comes back as "", so the row is rejected unless ZoneIds contains
            // an empty id.
            var zoneId = ResolvedZoneId(row, spec);
            if (!spec.ZoneIds.Contains(zoneId))
            { Reject(rejected, "zona"); continue; }
            // The with expression builds a new record carrying the resolved id. ZoneName is filled
            // from the spec only when the row's own name is blank.
            accepted.Add((row with {
                ZoneId = zoneId,
                ZoneName = string.IsNullOrWhiteSpace(row.ZoneName)
                    && spec.ZoneNamesById.TryGetValue(zoneId, out var zoneName)
                        ? zoneName : row.ZoneName
            }, shiftStart.Value));
        }
        // OrderBy is stable, so shifts with equal starts keep their input order.
        return (accepted.OrderBy(item => item.Start).Select(item => item.Shift).ToList(), rejected);
    }

    /// <summary>
    /// A trailing Z, or a ±hh:mm suffix in the last six characters, marks an explicit offset, and
    /// the time is then converted into the zone. For example, 10:00+02:00 becomes 09:00+01:00 in a
    /// UTC+1 zone. Any other text is read as wall-clock time in the zone, with that zone's offset
    /// at that moment.
    /// </summary>
    public static DateTimeOffset? ParseDateTime(string value, TimeZoneInfo zone) {
        var text = value.Trim();
        var hasOffset = text.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
            || (text.Length >= 6 && (text[^6] is '+' or '-') && text[^3] == ':');
        if (hasOffset && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var offset))
            return TimeZoneInfo.ConvertTime(offset, zone);
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var local)) return null;
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }
    public static TimeZoneInfo FindTimeZone(string id) {
        // Any failure to find the id, including an unknown or malformed one, falls back to UTC
        // without reporting it.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { return TimeZoneInfo.Utc; }
    }

    private static DateTimeOffset AtZone(DateOnly date, TimeOnly time, TimeZoneInfo zone) {
        var local = date.ToDateTime(time, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }
    /// <summary>
    /// A missing key counts from zero, so the first rejection for a reason stores 1.
    /// </summary>
    private static void Reject(Dictionary<string,int> values, string reason) => values[reason] = values.GetValueOrDefault(reason) + 1;
    private static string ResolvedZoneId(RiderShift shift, SearchWindowSpec spec) {
        if (!string.IsNullOrWhiteSpace(shift.ZoneId)) return shift.ZoneId;
        var wanted = Normalize(shift.ZoneName);
        if (string.IsNullOrWhiteSpace(wanted)) return "";
        // The first spec entry whose normalized name matches wins. With no match, the default
        // pair's null Key turns into "".
        return spec.ZoneNamesById.FirstOrDefault(item => Normalize(item.Value) == wanted).Key ?? "";
    }
    /// <summary>
    /// The text is decomposed, combining marks are dropped, letters and digits are lowercased, and
    /// every other character becomes a space. Runs of spaces then collapse to one. For example,
    /// "Málaga - Centro" becomes "malaga centro".
    /// </summary>
    private static string Normalize(string value) {
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var result = new StringBuilder();
        foreach (var character in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                result.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
        return string.Join(' ', result.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
    private static RiderShift? Parse(JsonElement item, string type, IReadOnlyDictionary<string,string> namesById) {
        // Swap rows try shift_id before id. Other rows try id first, and both then share the same
        // fallback list.
        var id = Nested(item,
            type == "swap"
                ? new[] { "shift_id" }
                : new[] { "id" },
            new[] { "shiftId" },
            new[] { "shift_id" }, new[] { "id" }, new[] { "shift", "id" });
        var start = Nested(item, new[] { "start_at" }, new[] { "startAt" }, new[] { "start" }, new[] { "shift", "start_at" }, new[] { "shift", "startAt" }, new[] { "shift", "start" });
        var end = Nested(item, new[] { "end_at" }, new[] { "endAt" }, new[] { "end" }, new[] { "shift", "end_at" }, new[] { "shift", "endAt" }, new[] { "shift", "end" });
        // A row without an id, start or end yields null and is filtered out by the callers.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end)) return null;
        var zone = Nested(item, new[] { "starting_point_id" }, new[] { "startingPointId" }, new[] { "starting_point", "id" }, new[] { "startingPoint", "id" },
            new[] { "shift", "starting_point_id" }, new[] { "shift", "startingPointId" }, new[] { "shift", "starting_point", "id" }, new[] { "shift", "startingPoint", "id" });
        var name = Nested(item, new[] { "starting_point_name" }, new[] { "startingPointName" }, new[] { "starting_point", "name" }, new[] { "startingPoint", "name" },
            new[] { "shift", "starting_point_name" }, new[] { "shift", "startingPointName" }, new[] { "shift", "starting_point", "name" }, new[] { "shift", "startingPoint", "name" });
        // A miss in TryGetValue sets name to null, which the ?? "" below turns back into an empty
        // string.
        if (string.IsNullOrWhiteSpace(name)) namesById.TryGetValue(zone, out name);
        return new RiderShift(type, id, start, end, zone, name ?? "");
    }
    private static bool ClosedSwap(JsonElement item) {
        // Nested never returns null, so lowercasing is safe here and makes every status check
        // case-insensitive.
        var status = Nested(item,
            new[] { "status" }, new[] { "state" }, new[] { "swap_status" }, new[] { "swapStatus" },
            new[] { "request_status" }, new[] { "requestStatus" }, new[] { "swap", "status" },
            new[] { "swap", "state" }, new[] { "shift", "status" }, new[] { "shift", "state" }).ToLowerInvariant();
        // A blank status counts as open, and a status containing "pending" is closed only when it
        // says "not pending" or "not_pending".
        return !string.IsNullOrWhiteSpace(status)
            && !(status.Contains("pending") && !status.Contains("not pending") && !status.Contains("not_pending"))
            && new[] { "accepted", "assigned", "cancel", "rejected", "expired", "closed", "completed", "finished", "not pending", "not_pending" }.Any(status.Contains);
    }
    /// <summary>
    /// A top-level array is used directly. Otherwise the first listed key that holds an array is
    /// used, and non-object elements are dropped in both cases.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement payload, params string[] keys) {
        if (payload.ValueKind == JsonValueKind.Array)
            return payload.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList();
        if (payload.ValueKind == JsonValueKind.Object) {
            foreach (var key in keys)
                if (payload.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array)
                    return value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList();
        }
        return Array.Empty<JsonElement>();
    }
    /// <summary>
    /// Paths are tried in order, and each one walks only through objects. The first value that is
    /// not null or blank is returned trimmed, so numeric ids come back as their raw text, and ""
    /// means nothing was found.
    /// </summary>
    private static string Nested(JsonElement root, params string[][] paths) {
        foreach (var path in paths) {
            var value = root; var found = true;
            foreach (var key in path) if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out value)) { found = false; break; }
            if (found && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined && !string.IsNullOrWhiteSpace(value.ToString())) return value.ToString()!.Trim();
        }
        return "";
    }
}
