/*
 * Renders the settings screen from the shared AppState object: account, subscription usage, update
 * status, microphone access, autostart and the last error. While the view is loaded it listens to
 * state changes, redraws everything on each change, and re-fetches billing once a minute. On load
 * it also requests billing, an update check and permission status, then renders once. Button
 * handlers pass user actions back to AppState or open system settings and dialogs. SignedOutView
 * only forwards its OK click to a callback supplied by its creator.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Quamera.Views;

/// <summary>
/// Экран «Настройки»: подписка с полосой расхода, большая кнопка обновления, выход.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Shared state object; handlers are attached on Loaded and detached on Unloaded, so the view
    /// reacts only while it is on screen.
    /// </summary>
    private readonly AppState _s = AppState.Shared;
    /// <summary>
    /// The tick handler is attached once in the constructor; Start and Stop on load and unload
    /// decide whether it fires.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refresh =
        new() { Interval = TimeSpan.FromMinutes(1) };

    public SettingsView()
    {
        InitializeComponent();
        // A named local function gives one delegate instance, so the same handler added on Loaded
        // can be removed on Unloaded; any property change redraws the whole view.
        void onChange(object? _, System.ComponentModel.PropertyChangedEventArgs __) => Render();
        Loaded += (_, _) =>
        {
            _s.PropertyChanged += onChange;
            // Billing is refreshed with force on every load, while the update check on load is not
            // forced.
            _s.RefreshBilling(force: true);
            _s.CheckForUpdates(force: false);
            _s.RefreshPermissions();
            _refresh.Start();
            Render();
        };
        Unloaded += (_, _) =>
        {
            _s.PropertyChanged -= onChange;
            _refresh.Stop();
        };
        _refresh.Tick += (_, _) => _s.RefreshBilling(force: true);
    }

    /// <summary>
    /// FindResource throws if the key is missing, and the cast fails if the resource is not a
    /// Brush.
    /// </summary>
    private Brush Res(string k) => (Brush)FindResource(k);

    private void Render()
    {
        EmailText.Text = _s.AccountEmail ?? "…";
        DeviceText.Text = _s.DeviceName;
        StateText.Text = _s.Phase == Phase.Recording ? "Идёт запись" : "Подключён";

        // When Billing is null this block is skipped and the subscription fields keep whatever
        // they last showed.
        if (_s.Billing is { } b)
        {
            PlanName.Text = b.Plan.Name;
            PeriodText.Text = "обновится " + b.PeriodEndText;
            UsageBar.Value = b.UsageFraction;
            UsageBar.Foreground = Res(b.IsLow ? "Warn" : "Accent");
            UsageText.Text = b.UsageText;
            LowText.Visibility = b.IsLow ? Visibility.Visible : Visibility.Collapsed;
            // Math.Floor rounds down, so 12.7 remaining minutes reads as 12; zero or negative
            // switches to the "minutes are over" message.
            LowText.Text = b.Usage.RemainingMinutes <= 0
                ? "Минуты расшифровки закончились. Записи сохраняются целиком и расшифруются после продления подписки."
                : $"Осталось {Math.Floor(b.Usage.RemainingMinutes)} мин расшифровки.";
            SubCard.BorderBrush = Res(b.IsLow ? "Warn" : "Border");
        }

        VersionText.Text = Config.AppVersion;
        if (_s.Update is { } u)
        {
            UpdateButton.Style = (Style)FindResource("AccentButton");
            UpdateButton.Padding = new Thickness(12, 5, 12, 5);
            UpdateButton.FontSize = 12;
            // While a download is in progress the button shows the percentage and is disabled
            // until UpdateProgress returns to null.
            UpdateButton.Content = _s.UpdateProgress is int p
                ? $"Скачиваем… {p}%"
                : (u.Mandatory ? $"Обновить до {u.Version} (обязательно)" : $"Обновить до {u.Version}");
            UpdateButton.IsEnabled = _s.UpdateProgress is null;
            UpdateButton.Background = u.Mandatory ? Res("Danger") : Res("Accent");
            UpdateNote.Visibility = Visibility.Collapsed;
        }
        else
        {
            UpdateButton.Style = (Style)FindResource("GhostButton");
            // Clearing the local values set in the update branch lets the GhostButton style supply
            // padding, font size and background again.
            UpdateButton.ClearValue(Control.PaddingProperty);
            UpdateButton.ClearValue(Control.FontSizeProperty);
            UpdateButton.ClearValue(Control.BackgroundProperty);
            UpdateButton.Content = _s.CheckingUpdates ? "Проверяем…" : "Проверить…";
            UpdateButton.IsEnabled = !_s.CheckingUpdates;
            // The "latest version" note needs a finished check: a stored check time and no check
            // running.
            if (_s.LastUpdateCheck is { } check && !_s.CheckingUpdates)
            {
                UpdateNote.Text = $"У вас последняя версия · проверено {check:HH:mm}";
                UpdateNote.Visibility = Visibility.Visible;
            }
            else UpdateNote.Visibility = Visibility.Collapsed;
        }
        AboutCard.BorderBrush = Res(_s.UpdateRequired ? "Danger" : "Border");

        // ── «Доступ к звуку» ──
        MicOk.Visibility = _s.MicAllowed ? Visibility.Visible : Visibility.Collapsed;
        MicButton.Visibility = _s.MicAllowed ? Visibility.Collapsed : Visibility.Visible;
        PermWarn.Visibility = _s.MicAllowed ? Visibility.Collapsed : Visibility.Visible;
        PermCard.BorderBrush = _s.MicAllowed ? Res("Border") : Res("Warn");
        PermCard.BorderThickness = new Thickness(_s.MicAllowed ? 1 : 2);

        AutostartSwitch.IsChecked = _s.LaunchAtLogin;
        ErrorText.Text = _s.LastError ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(_s.LastError) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Lk_Click(object sender, RoutedEventArgs e) => _s.OpenLk();
    private void Subscription_Click(object sender, RoutedEventArgs e) => _s.OpenLk("subscription");
    private void Mic_Click(object sender, RoutedEventArgs e) => SystemIntegration.OpenMicrophoneSettings();
    private void Autostart_Click(object sender, RoutedEventArgs e) => _s.SetLaunchAtLogin(AutostartSwitch.IsChecked == true);
    private void Changelog_Click(object sender, RoutedEventArgs e) =>
        new ChangelogWindow { Owner = Window.GetWindow(this) }.ShowDialog();

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        // The same button installs an available update or, when none is known, forces a new check.
        if (_s.Update != null) _s.InstallUpdate();
        else _s.CheckForUpdates(force: true);
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Cancel is the default button, so only an explicit OK signs the user out.
        if (MessageBox.Show(Window.GetWindow(this),
                "Записи останутся в кабинете. Чтобы снова записывать с этого компьютера, понадобится подтверждение в браузере.",
                "Выйти из аккаунта?", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.OK)
            _s.SignOut();
    }
}

public partial class SignedOutView : UserControl
{
    private readonly Action _ok;
    /// <summary>
    /// The callback is stored before InitializeComponent and is invoked on each OK click.
    /// </summary>
    public SignedOutView(Action ok) { _ok = ok; InitializeComponent(); }
    private void Ok_Click(object sender, RoutedEventArgs e) => _ok();
}
