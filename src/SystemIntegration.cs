using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Quamera
{
    /// <summary>
    /// Интеграции с ОС: открытие ссылок, автозапуск (реестр Run) и доступ к микрофону.
    ///
    /// Доступ к микрофону на Windows задаётся настройками конфиденциальности;
    /// десктопная программа попадает в ветку NonPackaged. При запрете открывается
    /// страница системных параметров.
    /// </summary>
    public static class SystemIntegration
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "Quamera";
        private const string MicConsent =
            @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

        public static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the default handler; without it Process.Start would
            // try to run it as a file.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* некуда — значит, некуда и сообщать */ }
        }

        public static bool LaunchAtLogin
        {
            get
            {
                using var k = Registry.CurrentUser.OpenSubKey(RunKey);
                // Only a string value counts; an entry of another type reads as not enabled.
                return k?.GetValue(RunValue) is string;
            }
        }

        public static void SetLaunchAtLogin(bool on)
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
                // Кавычки — на случай пробелов в пути.
                k.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --autostart");
            else
                k.DeleteValue(RunValue, false);
        }

        /// <summary>
        /// Есть ли доступ к микрофону: запрет в общей ветке (машина или пользователь)
        /// либо для классических программ (NonPackaged) означает «нет».
        /// </summary>
        public static bool MicrophoneAllowed
        {
            get
            {
                // Deny at machine level overrides the user, so both hives are checked; any other
                // or missing value means allowed.
                foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                    if (string.Equals(Value(root, MicConsent), "Deny", StringComparison.OrdinalIgnoreCase))
                        return false;
                // Desktop programs are also governed by the per-user NonPackaged key, checked
                // after the general ones.
                return !string.Equals(Value(Registry.CurrentUser, $@"{MicConsent}\NonPackaged"),
                    "Deny", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void OpenMicrophoneSettings() => OpenUrl("ms-settings:privacy-microphone");

        internal static string? Value(RegistryKey root, string path)
        {
            using var k = root.OpenSubKey(path);
            return k?.GetValue("Value") as string;
        }

    }
}
