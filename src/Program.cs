using System;
using System.Threading;

namespace Quamera
{
    /// <summary>
    /// Единая точка входа: Velopack-хуки → single-instance → WPF.
    /// Порядок критичен: VelopackApp.Build() первой строкой, иначе хуки
    /// установки/обновления не отработают.
    /// </summary>
    public static class Program
    {
        private const string InstanceName = "Quamera.Desktop.SingleInstance";
        private const string ShowSignalName = "Quamera.Desktop.ShowWindow";

        /// <summary>Первый запуск после установки — открываем главное окно сразу.</summary>
        public static bool FirstRun { get; private set; }

        [STAThread]
        public static void Main(string[] args)
        {
            // Must run before anything else: during install and update the hooks run and the
            // process exits here.
            Velopack.VelopackApp.Build()
                .OnAfterInstallFastCallback(_ => StartMenu.Install())
                .OnAfterUpdateFastCallback(_ => StartMenu.Install())
                .OnBeforeUninstallFastCallback(_ => StartMenu.Uninstall())
                .OnFirstRun(_ => FirstRun = true)
                .Run();

            // Ярлык «в браузере»: открыть web-кабинет и выйти, не трогая запись
            if (Array.Exists(args, a => a == StartMenu.OpenWebArg))
            {
                // The browser shortcut exits before the single-instance check, so it works while
                // the app is running.
                SystemIntegration.OpenUrl(Config.LkBase + "/");
                return;
            }

            // Второй запуск: будим работающий процесс сигналом и уходим.
            using var mutex = new Mutex(true, InstanceName, out bool created);
            if (!created)
            {
                // Wakes the running instance; OpenExisting fails if that process has not created
                // the event yet or has exited.
                try { EventWaitHandle.OpenExisting(ShowSignalName).Set(); }
                catch { /* процесс только что умер — ничего страшного */ }
                return;
            }

            // AutoReset: each Set wakes the watcher once, so several launches each bring the
            // window forward.
            using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName);

            var app = new App();
            var watcher = new Thread(() =>
            {
                // Background thread: it blocks forever and must not keep the process alive after
                // the UI exits.
                while (showSignal.WaitOne())
                    app.Dispatcher.BeginInvoke(new Action(() => app.ShowMainWindow()));
            }) { IsBackground = true, Name = "show-signal" };
            watcher.Start();

            app.InitializeComponent();
            app.Run();
        }
    }
}
