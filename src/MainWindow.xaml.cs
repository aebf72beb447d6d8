/*
 * Shows one view at a time chosen from the shared AppState. It maps Phase and SignedOutNotice to a
 * key and builds a new view only when that key changes. It also asks DWM for a dark title bar once
 * the native window exists and rechecks permissions on each activation.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Quamera.Views;

namespace Quamera
{
    public partial class MainWindow : Window
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private readonly AppState _s = AppState.Shared;
        private string? _current;

        public MainWindow()
        {
            InitializeComponent();
            // The window handle exists only from SourceInitialized onward; in the constructor it
            // would still be zero.
            SourceInitialized += (_, _) => UseDarkTitleBar();
            _s.PropertyChanged += OnState;
            // The shared state outlives this window, so the handler is removed to stop a closed
            // window from re-rendering.
            Closed += (_, _) => _s.PropertyChanged -= OnState;
            // Разрешения могли поменяться, пока окно было неактивно — перечитываем.
            Activated += (_, _) => _s.RefreshPermissions();
            Render();
        }

        private void OnState(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(AppState.Phase) or nameof(AppState.SignedOutNotice))
                Render();
        }

        private void Render()
        {
            var key = _s.Phase switch
            {
                Phase.Unpaired => _s.SignedOutNotice ? "signedout" : "welcome",
                Phase.Pairing  => "pairing",
                _              => "settings",
            };
            // Rebuilding the same view would discard its current state.
            if (key == _current) return;
            _current = key;
            Host.Content = key switch
            {
                "welcome"   => new WelcomeView(),
                "pairing"   => new PairingView(),
                "signedout" => new SignedOutView(() => { _s.SignedOutNotice = false; Close(); }),
                _           => new SettingsView(),
            };
        }

        // Тёмный заголовок окна: атрибут тёмного режима DWM — 20,
        // на старых сборках Windows 10 — 19; если первый не принят, пробуем второй.
        private void UseDarkTitleBar()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            int on = 1;
            // A nonzero HRESULT means the attribute was rejected; 4 is the byte size of the int
            // value.
            if (DwmSetWindowAttribute(hwnd, 20, ref on, 4) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref on, 4);
        }
    }
}
