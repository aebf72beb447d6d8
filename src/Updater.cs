/*
 * Tries a Velopack self-update from Config.VelopackFeedUrl, reporting download progress as an
 * integer percentage. It returns true only once the update is downloaded and the restart has been
 * requested. In every other case it opens fallbackUrl and returns false: when the app is not
 * installed through Velopack, when no update is found, or when any exception occurs.
 */
using Velopack;
using Velopack.Sources;

namespace Quamera;

/// <summary>
/// Самообновление через Velopack. Если приложение установлено не через Velopack или обновиться
/// не удалось, открывается страница загрузки новой версии.
/// </summary>
public static class Updater
{
    public static async Task<bool> InstallAsync(string fallbackUrl, Action<int>? progress)
    {
        try
        {
            var source = new SimpleWebSource(Config.VelopackFeedUrl);
            var mgr = new UpdateManager(source);

            if (!mgr.IsInstalled)
            {
                SystemIntegration.OpenUrl(fallbackUrl);
                return false;
            }

            // ConfigureAwait(false) means the code after this point may not resume on the caller's
            // thread.
            var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null)
            {
                SystemIntegration.OpenUrl(fallbackUrl);
                return false;
            }

            await mgr.DownloadUpdatesAsync(info, progress).ConfigureAwait(false);
            mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
            return true;
        }
        catch
        {
            SystemIntegration.OpenUrl(fallbackUrl);
            return false;
        }
    }
}
