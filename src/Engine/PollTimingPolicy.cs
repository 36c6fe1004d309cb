/*
 * Chooses the next poll delay from a response status, and returns null for statuses it does not
 * handle.
 */
using System;

namespace PhoenixUltra3.Windows.Engine;

public static class PollTimingPolicy
{
    public static TimeSpan? NextDelay(int status, int consecutiveLimits)
    {
        return status switch
        {
            200 or 204 => TimeSpan.FromMilliseconds(2000),
            429 => TimeSpan.FromSeconds(Math.Min(60 * Math.Pow(2, Math.Clamp(consecutiveLimits - 1, 0, 3)), 300)),
            _ => null
        };
    }
}
