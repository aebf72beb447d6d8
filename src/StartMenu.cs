using System;
using System.IO;
using System.Linq;

namespace Quamera
{
    /// <summary>
    /// Пункты меню «Пуск» и ярлык «Quamera в браузере».
    /// Velopack кладёт Quamera.lnk в корень папки Programs; переносим его в подпапку
    /// Quamera и кладём туда же ярлык веб-кабинета.
    /// </summary>
    public static class StartMenu
    {
        public const string OpenWebArg = "--open-web";
        private const string WebShortcut = "Quamera в браузере.lnk";
        private const string MainShortcut = "Quamera.lnk";

        private static string Programs =>
            Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        private static string Folder => Path.Combine(Programs, "Quamera");

        /// <summary>Вызывается хуком установки/обновления.</summary>
        public static void Install()
        {
            try
            {
                Directory.CreateDirectory(Folder);

                var root = Path.Combine(Programs, MainShortcut);
                var moved = Path.Combine(Folder, MainShortcut);
                // If the subfolder already has the shortcut, the root copy is a duplicate from an
                // update and is deleted instead of moved.
                if (File.Exists(root))
                    if (File.Exists(moved)) File.Delete(root); else File.Move(root, moved);

                // ProcessPath can be null; the fallback assumes the executable sits in the app's
                // base directory.
                var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Quamera.exe");
                var ico = Path.Combine(Path.GetDirectoryName(exe)!, "Assets", "web.ico");
                // Recreated on every install and update so the target follows the current
                // executable path.
                CreateLink(Path.Combine(Folder, WebShortcut), exe, OpenWebArg, ico,
                    "Открыть записи Quamera в браузере");
            }
            catch { /* ярлыки — украшение, падение установки из-за них недопустимо */ }
        }

        public static void Uninstall()
        {
            try
            {
                var web = Path.Combine(Folder, WebShortcut);
                if (File.Exists(web)) File.Delete(web);
                // Install moved the main shortcut here, out of the installer's sight.
                var moved = Path.Combine(Folder, MainShortcut);
                if (File.Exists(moved)) File.Delete(moved);
                // Deletes the folder only when empty, leaving it if anything else remains.
                if (Directory.Exists(Folder) && !Directory.EnumerateFileSystemEntries(Folder).Any())
                    Directory.Delete(Folder);
            }
            catch { }
        }

        private static void CreateLink(string path, string target, string args, string icon, string description)
        {
            // Late binding через WScript.Shell: нативный IShellLink на .NET громоздок,
            // а нужных свойств тут немного.
            var type = Type.GetTypeFromProgID("WScript.Shell");
            // Without the WScript.Shell COM class the shortcut is silently skipped.
            if (type is null) return;
            dynamic shell = Activator.CreateInstance(type)!;
            dynamic lnk = shell.CreateShortcut(path);
            lnk.TargetPath = target;
            lnk.Arguments = args;
            lnk.WorkingDirectory = Path.GetDirectoryName(target);
            // ",0" selects the first icon in the file.
            lnk.IconLocation = icon + ",0";
            lnk.Description = description;
            lnk.Save();
        }
    }
}
