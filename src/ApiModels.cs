using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quamera;

// Ответы сервера (JSON в snake_case) и ошибка API. Читаются через ReadFromJsonAsync, поэтому
// у каждого составного имени стоит JsonPropertyName.

/// <summary>Ответ на старт сопряжения: код для подтверждения в браузере.</summary>
public sealed class PairStart
{
    public string Code { get; set; } = "";
    /// <summary>Seconds the code stays valid.</summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
}

/// <summary>Статус кода: pending, linked или expired.</summary>
public sealed class PairStatus
{
    public string Status { get; set; } = "";
    /// <summary>Comes with the first "linked" answer only; later polls get null.</summary>
    [JsonPropertyName("device_token")] public string? DeviceToken { get; set; }
}

/// <summary>Профиль устройства.</summary>
public sealed class DeviceMe
{
    public string? Email { get; set; }
}

/// <summary>Подписка: тариф, лимит минут, расход и конец периода.</summary>
public sealed class Billing
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public BillingPlan Plan { get; set; } = new();
    /// <summary>Null for a plan without a cap.</summary>
    public BillingLimits? Limits { get; set; }
    public BillingUsage Usage { get; set; } = new();
    [JsonPropertyName("period_end")] public DateTimeOffset? PeriodEnd { get; set; }

    /// <summary>The period end's local date, for example "14 января".</summary>
    public string PeriodEndText => PeriodEnd?.ToLocalTime().ToString("d MMMM", Ru) ?? "";

    /// <summary>"12 из 300 мин", or "12 мин" without a cap; used minutes are rounded down.</summary>
    public string UsageText => Limits is { } l
        ? $"{Math.Floor(Usage.ProcessedMinutes)} из {l.ProcessedMinutes} мин"
        : $"{Math.Floor(Usage.ProcessedMinutes)} мин";

    /// <summary>Used over allowance within 0..1; 0 without a cap.</summary>
    public double UsageFraction => Limits is { ProcessedMinutes: > 0 } l
        ? Math.Clamp(Usage.ProcessedMinutes / l.ProcessedMinutes, 0, 1)
        : 0;

    /// <summary>A cap exists and at most a tenth of it remains.</summary>
    public bool IsLow => Limits is { } l && Usage.RemainingMinutes <= l.ProcessedMinutes / 10;
}

public sealed class BillingPlan
{
    public string Name { get; set; } = "";
}

public sealed class BillingLimits
{
    /// <summary>The plan's allowance of minutes.</summary>
    [JsonPropertyName("processed_minutes")] public double ProcessedMinutes { get; set; }
}

public sealed class BillingUsage
{
    [JsonPropertyName("processed_minutes")] public double ProcessedMinutes { get; set; }
    [JsonPropertyName("remaining_minutes")] public double RemainingMinutes { get; set; }
}

/// <summary>Манифест обновления; при 404 его нет вовсе.</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("update_available")] public bool UpdateAvailable { get; set; }
    public string Version { get; set; } = "";
    public bool Mandatory { get; set; }
    /// <summary>The page to download the version from.</summary>
    public string Url { get; set; } = "";
}

/// <summary>Объявление: info, warning или critical.</summary>
public sealed class Notice
{
    public string Id { get; set; } = "";
    public string Level { get; set; } = "info";
    public string Title { get; set; } = "";
    public string? Body { get; set; }
    [JsonPropertyName("link_url")] public string? LinkUrl { get; set; }
    [JsonPropertyName("link_label")] public string? LinkLabel { get; set; }
    public bool Dismissible { get; set; }
}

public sealed class NoticeList
{
    public List<Notice> Notices { get; set; } = [];
}

/// <summary>
/// Не-2xx ответ сервера. Message is the body's "detail" when it has one, else the body text,
/// else "HTTP &lt;status&gt;".
/// </summary>
public sealed class ApiException(int status, string body) : Exception(MessageOf(status, body))
{
    public int Status { get; } = status;

    private static string MessageOf(int status, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
                return d.GetString()!;
        }
        catch (JsonException) { /* не JSON — отдаём текст как есть */ }
        return string.IsNullOrWhiteSpace(body) ? $"HTTP {status}" : body;
    }
}
