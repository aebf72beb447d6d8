using System;

namespace Quamera;

/// <summary>
/// Адреса сервера и кабинета, канал обновлений и версия приложения. Адреса и канал можно
/// переопределить в settings.json (<see cref="AppSettings"/>).
/// </summary>
public static class Config
{
    public static string ApiBase => LocalStore.Settings.ApiBase ?? "https://api.recorder-site.example";

    /// <summary>The web cabinet.</summary>
    public static string LkBase => LocalStore.Settings.LkBase ?? "https://app.recorder-site.example";

    public static string UpdateChannel => LocalStore.Settings.UpdateChannel ?? "stable";

    /// <summary>The assembly version in three parts, for example "1.0.0".</summary>
    public static string AppVersion { get; } =
        typeof(Config).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string VelopackFeedUrl => ApiBase + "/updates/velopack";

    /// <summary>The cabinet's page where the signed-in person confirms the pairing code.</summary>
    public static Uri ConnectUrl(string code) => new(LkBase + "/connect?code=" + Uri.EscapeDataString(code));
}
