using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhoenixUltra3.Windows;

public sealed record LoginResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("subscription_expires_at")] string SubscriptionExpiresAt,
    [property: JsonPropertyName("allowed_windows")] int AllowedWindows);

public sealed record ConfigurationEnvelope(
    [property: JsonPropertyName("allowed_windows")] int AllowedWindows,
    [property: JsonPropertyName("items")] List<ConfigurationItem> Items);

public sealed record ConfigurationItem(
    [property: JsonPropertyName("slot")] int Slot,
    [property: JsonPropertyName("payload")] JsonElement Payload);

public sealed record CaptureEnvelope(
    [property: JsonPropertyName("items")] List<CaptureItem> Items);

public sealed record CapturePermitResult(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("retry_after_ms")] int RetryAfterMs);

public sealed record CaptureItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("window_slot")] int WindowSlot,
    [property: JsonPropertyName("rider_email")] string RiderEmail,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("shift_date")] string ShiftDate,
    [property: JsonPropertyName("schedule")] string Schedule,
    [property: JsonPropertyName("zone_name")] string ZoneName,
    [property: JsonPropertyName("duration_text")] string DurationText);

public sealed record TelegramSettings(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("telegram_id")] string TelegramId,
    [property: JsonPropertyName("bot_url")] string BotUrl);

public sealed record RiderRuntime(
    [property: JsonPropertyName("headers")] Dictionary<string, string> Headers);
