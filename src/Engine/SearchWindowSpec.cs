/*
 * Immutable record describing one search window: slot, date, time range, minimum hours, city and
 * target zones.
 */
using System.Collections.Generic;

namespace PhoenixUltra3.Windows.Engine
{
    public sealed record SearchWindowSpec(int Slot, string CountryCode, string Date, string Start, string End,
        bool AnyHour, double MinHours, string CityId, HashSet<string> ZoneIds, Dictionary<string, string> ZoneNamesById,
        string TimeZone, bool SpansNextDay = false);
}
