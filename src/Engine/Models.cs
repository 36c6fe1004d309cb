/*
 * Immutable records that carry shift listings, one scan's results per slot, and the outcome of an
 * assignment request.
 */
using System.Collections.Generic;

namespace PhoenixUltra3.Windows.Engine
{
    public sealed record RiderShift(string Type, string Id, string Start, string End, string ZoneId, string ZoneName);

    public sealed record SearchScanResult(int Slot, int Seen, List<RiderShift> Matched, int NormalStatus,
        int SwapsStatus, Dictionary<string, int> Rejected, List<RiderShift> Raw,
        int? NormalRetryAfterSeconds = null, int? SwapsRetryAfterSeconds = null);

    public sealed record AssignmentResult(int Status, string Method, string Body)
    {
        /// <summary>
        /// Only statuses 200, 201, 202 and 204 count as confirmed; 203 or any other code gives
        /// false.
        /// </summary>
        public bool Confirmed => Status is (>= 200 and <= 202) or 204;
    }
}
