/*
 * Keeps the desktop app's settings as indented JSON and its device token encrypted with DPAPI for
 * the current user, both in a folder under local application data. Settings are read from disk on
 * first access and cached, and later changes reach the file only when SaveSettings writes the
 * whole cached object. DeviceId creates and saves an id the first time it is read. Token reads and
 * deletes swallow errors, returning null or doing nothing, while settings and token writes let
 * exceptions reach the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quamera
{
    /// <summary>
    /// Локальное состояние десктопа: настройки, device_id и токен.
    /// Токен шифруется DPAPI (защита на уровне учётной записи пользователя)
    /// и хранится в файле в %LOCALAPPDATA%.
    /// </summary>
    public sealed class AppSettings
    {
        public string? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public string? ApiBase { get; set; }
        public string? LkBase { get; set; }
        public string? UpdateChannel { get; set; }
        // Закрытые пользователем объявления.
        public System.Collections.Generic.List<string> DismissedNotices { get; set; } = new();
    }

    public static class LocalStore
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quamera");

        private static readonly string SettingsPath = Path.Combine(Dir, "settings.json");
        private static readonly string TokenPath    = Path.Combine(Dir, "device.token");

        // Энтропия DPAPI: слабая защита от чтения токена другим приложением той же учётки.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
            "quamera-desktop-device-token");

        private static AppSettings? _settings;
        /// <summary>
        /// Loaded on first read; every later read returns the same instance, so edits made through
        /// it persist only after SaveSettings.
        /// </summary>
        public static AppSettings Settings => _settings ??= LoadSettings();

        private static AppSettings LoadSettings()
        {
            try
            {
                // A file holding the JSON literal null deserializes to null, hence the fallback to
                // a fresh instance.
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<AppSettings>(
                               File.ReadAllText(SettingsPath)) ?? new AppSettings();
            }
            catch { /* повреждённый файл настроек — дефолты */ }
            return new AppSettings();
        }

        public static void SaveSettings()
        {
            // The folder may not exist before the first save; the call does nothing if it already
            // exists.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(SettingsPath,
                JsonSerializer.Serialize(Settings,
                    new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Стабильный ID устройства, генерится при первом запуске.</summary>
        public static string DeviceId
        {
            get
            {
                if (string.IsNullOrEmpty(Settings.DeviceId))
                {
                    // The "N" format gives 32 hex digits without dashes; the first 12 are taken
                    // and upper-cased, so an id looks like "WIN-" plus 12 characters, 16 in all.
                    Settings.DeviceId = "WIN-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
                    // Saved at once so the same id is returned on every later run.
                    SaveSettings();
                }
                return Settings.DeviceId!;
            }
        }

        /// <summary>Имя устройства для сопряжения.</summary>
        public static string DeviceName
        {
            get
            {
                // An empty or whitespace-only stored name falls back to the machine name.
                if (!string.IsNullOrWhiteSpace(Settings.DeviceName)) return Settings.DeviceName!;
                return Environment.MachineName;
            }
        }

        // ---------- Device token (DPAPI-encrypted) ----------

        /// <summary>Чтение токена с расшифровкой.</summary>
        public static string? LoadToken()
        {
            try
            {
                if (!File.Exists(TokenPath)) return null;
                var blob = File.ReadAllBytes(TokenPath);
                // Decryption needs the same entropy and the same Windows user; a mismatch or a
                // damaged file throws, which the catch turns into null.
                var raw  = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return null; }
        }

        /// <summary>Шифрование и запись токена.</summary>
        public static void SaveToken(string token)
        {
            Directory.CreateDirectory(Dir);
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(token),
                Entropy, DataProtectionScope.CurrentUser);
            // Replaces any previous token file.
            File.WriteAllBytes(TokenPath, enc);
        }

        public static void DeleteToken()
        {
            // Any error here is swallowed, so callers can treat deletion as best effort.
            try { File.Delete(TokenPath); } catch { }
        }
    }
}
