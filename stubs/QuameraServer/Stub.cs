// Stand-in for the app's server and its web cabinet, for trying the app and for the tests. It keeps
// one account in memory and answers the server contract the app speaks (pairing, account,
// subscription, recording sessions, heartbeat, updates, notices). It transcribes nothing: an
// uploaded chunk only adds its length to the account's used minutes.
//
//   --urls http://127.0.0.1:5080   where it listens
//   --email you@example.com        the account that the cabinet's confirm page links codes to
//   --latest 1.1.0                 the newest app version (none: every version is the newest)
//   --mandatory true               that version must be installed
//   --notices path.json            the notices to answer (default: notices.json beside it)
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuameraServer;

/// <summary>What the stand-in keeps: one account, its devices, pairing codes and sessions.</summary>
public sealed class StubState
{
    public string Email { get; init; } = "user@example.com";
    public string? LatestVersion { get; set; }
    public bool Mandatory { get; set; }
    public string NoticesPath { get; init; } = "notices.json";

    /// <summary>As a billing stand-in it answers the free plan; only a test's own call sets another.</summary>
    public string PlanName { get; private set; } = "Бесплатный";
    /// <summary>The plan's allowance in minutes; null is a plan without a cap.</summary>
    public double? AllowanceMinutes { get; private set; } = 30;
    public DateTimeOffset PeriodEnd { get; } = new(DateTime.UtcNow.Date.AddDays(30), TimeSpan.Zero);
    public double UsedSeconds { get; internal set; }

    /// <summary>Devices linked to the account, by their token.</summary>
    public Dictionary<string, Device> Devices { get; } = new();
    internal Dictionary<string, PairCode> Codes { get; } = new();
    internal Dictionary<long, bool> SessionEnded { get; } = new();
    internal long LastSessionId;
    internal readonly object Lock = new();

    public void SetPlan(string name, double? allowanceMinutes)
    {
        lock (Lock) { PlanName = name; AllowanceMinutes = allowanceMinutes; }
    }
}

public sealed class Device(string deviceId, string deviceName)
{
    public string DeviceId { get; } = deviceId;
    public string DeviceName { get; } = deviceName;
    public string? AppVersion { get; set; }
    public string RecordingState { get; set; } = "idle";
}

internal sealed class PairCode(string deviceId, string deviceName, DateTimeOffset expires)
{
    public string DeviceId { get; } = deviceId;
    public string DeviceName { get; } = deviceName;
    public DateTimeOffset Expires { get; } = expires;
    public string? Token { get; set; }
    public bool TokenSent { get; set; }
}

internal sealed record PairRequest(string? DeviceId, string? DeviceName, string? Platform);
internal sealed record HeartbeatRequest(string? AppVersion, string? RecordingState);

public static class Stub
{
    private const int CodeLifetimeSeconds = 600;
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var cfg = builder.Configuration;
        var state = new StubState
        {
            Email = cfg["email"] ?? "user@example.com",
            LatestVersion = cfg["latest"],
            Mandatory = cfg.GetValue<bool>("mandatory"),
            NoticesPath = cfg["notices"] ?? Path.Combine(AppContext.BaseDirectory, "notices.json"),
        };
        builder.Services.AddSingleton(state);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();
        // Every error answers {"detail": "…"}: thrown ones, and empty ones such as an unknown path.
        app.UseExceptionHandler(e => e.Run(ctx =>
            ctx.Response.WriteAsJsonAsync(new { detail = "Внутренняя ошибка сервера." })));
        app.UseStatusCodePages(ctx => ctx.HttpContext.Response.WriteAsJsonAsync(new
        {
            detail = ctx.HttpContext.Response.StatusCode == 404 ? "Не найдено." : "Неверный запрос.",
        }));

        Device? DeviceOf(HttpRequest r)
        {
            var token = r.Headers["X-Device-Token"].ToString();
            lock (state.Lock) return state.Devices.GetValueOrDefault(token);
        }
        IResult NotLinked() => Fail(401, "Устройство не подключено к аккаунту. Подключите его заново.");

        // ---------- pairing and the cabinet's confirm page ----------

        app.MapPost("/auth/pair/start", (PairRequest req) =>
        {
            var code = RandomNumberGenerator.GetString(CodeAlphabet, 8);
            lock (state.Lock)
                state.Codes[code] = new PairCode(req.DeviceId ?? "", req.DeviceName ?? "",
                    DateTimeOffset.UtcNow.AddSeconds(CodeLifetimeSeconds));
            return Results.Json(new { Code = code, ExpiresIn = CodeLifetimeSeconds });
        });

        app.MapGet("/auth/pair/status/{code}", (string code) =>
        {
            lock (state.Lock)
            {
                if (!state.Codes.TryGetValue(code, out var p)) return Fail(404, "Код подключения не найден.");
                // The token goes out on the first "linked" answer only.
                string? token = null;
                if (p.Token != null && !p.TokenSent) { token = p.Token; p.TokenSent = true; }
                var status = p.Token != null ? "linked" : DateTimeOffset.UtcNow > p.Expires ? "expired" : "pending";
                return Results.Json(new { Status = status, DeviceToken = token });
            }
        });

        // Stands in for the signed-in cabinet: whoever opens the page confirms as the one account.
        app.MapGet("/connect", (string? code) =>
        {
            PairCode? p;
            lock (state.Lock)
            {
                if (code == null || !state.Codes.TryGetValue(code, out p)) return Fail(404, "Код подключения не найден.");
                if (p.Token == null)
                {
                    if (DateTimeOffset.UtcNow > p.Expires) return Fail(410, "Код подключения истёк. Запросите новый в приложении.");
                    p.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                    state.Devices[p.Token] = new Device(p.DeviceId, p.DeviceName);
                }
            }
            return Results.Content(
                $"<!doctype html><meta charset=\"utf-8\"><p>Компьютер «{WebUtility.HtmlEncode(p.DeviceName)}» " +
                $"подключён к аккаунту {WebUtility.HtmlEncode(state.Email)}. Можно вернуться в приложение.</p>",
                "text/html; charset=utf-8");
        });

        // ---------- account and subscription ----------

        app.MapGet("/auth/device/me", (HttpRequest r) => DeviceOf(r) is { } d
            ? Results.Json(new { state.Email, d.DeviceId, d.DeviceName })
            : NotLinked());

        app.MapGet("/billing/me", (HttpRequest r) =>
        {
            if (DeviceOf(r) == null) return NotLinked();
            lock (state.Lock)
            {
                var used = state.UsedSeconds / 60;
                var cap = state.AllowanceMinutes;
                return Results.Json(new
                {
                    Plan = new { Name = state.PlanName },
                    Limits = cap is { } c ? new { ProcessedMinutes = c } : null,
                    Usage = cap is { } left
                        ? (object)new { ProcessedMinutes = used, RemainingMinutes = Math.Max(0, left - used) }
                        : new { ProcessedMinutes = used },
                    state.PeriodEnd,
                });
            }
        });

        // ---------- recording sessions ----------

        app.MapPost("/sessions", (HttpRequest r) =>
        {
            if (DeviceOf(r) == null) return NotLinked();
            lock (state.Lock)
            {
                var id = ++state.LastSessionId;
                state.SessionEnded[id] = false;
                return Results.Json(new { SessionId = id });
            }
        });

        app.MapPost("/sessions/{id:long}/upload", async (long id, HttpRequest r) =>
        {
            if (DeviceOf(r) == null) return NotLinked();
            lock (state.Lock)
            {
                if (!state.SessionEnded.TryGetValue(id, out var ended)) return Fail(404, "Сессия записи не найдена.");
                if (ended) return Fail(409, "Сессия записи уже завершена.");
            }
            if (!r.HasFormContentType || (await r.ReadFormAsync()).Files["file"] is not { } file)
                return Fail(400, "Нет файла записи.");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            if (WavSeconds(ms.ToArray()) is not { } seconds) return Fail(400, "Файл записи — не WAV.");
            lock (state.Lock)
            {
                // Checked again: the session may have ended while the file was read.
                if (state.SessionEnded[id]) return Fail(409, "Сессия записи уже завершена.");
                state.UsedSeconds += seconds;
            }
            return Results.NoContent();
        });

        app.MapPost("/sessions/{id:long}/end", (long id, HttpRequest r) =>
        {
            if (DeviceOf(r) == null) return NotLinked();
            lock (state.Lock)
            {
                if (!state.SessionEnded.ContainsKey(id)) return Fail(404, "Сессия записи не найдена.");
                state.SessionEnded[id] = true;
            }
            return Results.NoContent();
        });

        app.MapPost("/devices/heartbeat", (HeartbeatRequest req, HttpRequest r) =>
        {
            if (DeviceOf(r) is not { } d) return NotLinked();
            lock (state.Lock)
            {
                d.AppVersion = req.AppVersion;
                d.RecordingState = req.RecordingState ?? "idle";
            }
            return Results.NoContent();
        });

        // ---------- updates and notices ----------

        app.MapGet("/updates/latest", (string? version, HttpRequest r) =>
        {
            var latest = state.LatestVersion;
            if (latest == null || (Version.TryParse(version, out var current) && current >= Version.Parse(latest)))
                return Fail(404, "У вас последняя версия.");
            return Results.Json(new
            {
                UpdateAvailable = true,
                Version = latest,
                state.Mandatory,
                Url = $"{r.Scheme}://{r.Host}/download",
            });
        });

        app.MapGet("/download", () => Results.Text(
            $"Версия {state.LatestVersion}: установщик эта замена сервера не раздаёт.", "text/plain; charset=utf-8"));

        app.MapGet("/updates/notices", () => File.Exists(state.NoticesPath)
            ? Results.Text(File.ReadAllText(state.NoticesPath), "application/json; charset=utf-8")
            : Results.Json(new { Notices = Array.Empty<object>() }));

        return app;
    }

    private static IResult Fail(int status, string detail) => Results.Json(new { Detail = detail }, statusCode: status);

    /// <summary>Seconds of sound in a WAV, from its header's byte rate and data size; null when it isn't one.</summary>
    internal static double? WavSeconds(byte[] b)
    {
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            return null;
        var byteRate = 0;
        for (var pos = 12; pos + 8 <= b.Length;)
        {
            var id = Encoding.ASCII.GetString(b, pos, 4);
            var size = BitConverter.ToInt32(b, pos + 4);
            if (size < 0) return null;
            if (id == "fmt " && size >= 16) byteRate = BitConverter.ToInt32(b, pos + 16);
            if (id == "data") return byteRate > 0 ? Math.Min(size, b.Length - pos - 8) / (double)byteRate : null;
            var next = pos + 8L + size + (size & 1);
            if (next > b.Length) return null;
            pos = (int)next;
        }
        return null;
    }
}
