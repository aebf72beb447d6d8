/*
 * Shows a small window near the tray that mirrors the shared AppState: the pairing, recording,
 * subscription limit, update, notice and error sections. Every PropertyChanged event from that
 * state re-runs Render in full. While recording, a one-second clock refreshes only the
 * elapsed-time text. Tray creates one instance, reuses it and calls ShowNearTray each time. The
 * popup hides itself when it loses activation, so closing it with Hide keeps the same instance
 * ready for the next show.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Quamera.Controls;

namespace Quamera;

public partial class TrayPopup : Window
{
    private readonly App _app;
    private readonly AppState _s;
    /// <summary>
    /// Ticks only while RenderRecord sees the Recording phase, and it is stopped in every other
    /// phase.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    public TrayPopup(App app)
    {
        _s = AppState.Shared;
        _app = app;
        InitializeComponent();

        _s.PropertyChanged += (_, _) => Render();
        _clock.Tick += (_, _) => RenderTimer();

        // Ctrl+R goes through ToggleRecord rather than the button, so it still works when the
        // button is disabled; ToggleRecord checks CanRecord itself.
        InputBindings.Add(new KeyBinding(new RelayCommand(ToggleRecord), Key.R, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(Hide), Key.Escape, ModifierKeys.None));

        Render();
    }

    public void ShowNearTray()
    {
        // Asks for fresh billing and update data before showing. Any changes arrive later through
        // PropertyChanged and re-render the open popup.
        _s.RefreshBilling();
        _s.CheckForUpdates();
        Render();
        Show();
        // Forces layout so ActualWidth and ActualHeight hold measured sizes before they are used
        // for positioning.
        UpdateLayout();
        // Привязываем попап к правому нижнему углу рабочей области (над таскбаром),
        // как делает типичный попап трея в Windows.
        var area = SystemParameters.WorkArea;
        // Places the popup 4 px inside the bottom-right corner of the work area, which excludes
        // the taskbar.
        Left = area.Right - ActualWidth - 4;
        Top = area.Bottom - ActualHeight - 4;
        // Activation is needed so that a later click elsewhere raises Deactivated, which Tray uses
        // to hide the popup.
        Activate();
    }

    // ---------- рендер ----------

    private void Render()
    {
        var phase = _s.Phase;

        UnpairedPanel.Visibility = phase == Phase.Unpaired ? Visibility.Visible : Visibility.Collapsed;
        PairingPanel.Visibility = phase == Phase.Pairing ? Visibility.Visible : Visibility.Collapsed;
        RecordPanel.Visibility =
            phase is Phase.Paired or Phase.Recording ? Visibility.Visible : Visibility.Collapsed;
        LkRow.Visibility = _s.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;

        RenderRecord(phase);
        RenderLimits();
        RenderUpdate();
        RenderNotice();
        RenderError();
    }

    private void RenderRecord(Phase phase)
    {
        var recording = phase == Phase.Recording;

        RecordBtn.Recording = recording;
        // The button stays enabled during a recording even when CanRecord is false, so the
        // recording can always be stopped.
        RecordBtn.IsEnabled = recording || _s.CanRecord;
        RecordBtn.Opacity = recording || _s.CanRecord ? 1 : 0.4;

        // While not recording, the UpdateRequired message takes priority over the normal start
        // label.
        RecordLabel.Text = recording
            ? "Идёт запись"
            : _s.UpdateRequired ? "Обновите приложение, чтобы записывать" : "Начать запись";
        RecordLabel.Foreground = (System.Windows.Media.Brush)FindResource(recording ? "TextSecondary" : "Text");
        RecordLabel.FontSize = recording ? 12 : 14;

        TimerText.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        HintText.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;

        if (recording)
        {
            _clock.Start();
            RenderTimer();
        }
        else
        {
            _clock.Stop();
        }
    }

    private void RenderTimer()
    {
        // With no start time, the previous text stays as it was.
        if (_s.RecordingStartedAt is not { } started) return;
        var elapsed = DateTime.Now - started;
        // Elapsed time of 125 s shows as "02:05", and 3725 s shows as "1:02:05".
        TimerText.Text = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss")
            : elapsed.ToString(@"mm\:ss");
    }

    private void RenderLimits()
    {
        var billing = _s.Billing;
        // The panel appears only for a signed-in user whose plan has a processed-minutes limit
        // above zero.
        if (_s.IsSignedIn && billing?.Limits is { ProcessedMinutes: > 0 })
        {
            LimitPanel.Visibility = Visibility.Visible;
            LimitTitle.Text = $"Подписка «{billing.Plan.Name}» · до {billing.PeriodEndText}";
            LimitValue.Text = billing.UsageText;
            LimitBar.Value = billing.UsageFraction;
            LimitBar.Foreground = (System.Windows.Media.Brush)FindResource(billing.IsLow ? "Warn" : "Accent");

            if (billing.IsLow)
            {
                LimitWarn.Visibility = Visibility.Visible;
                // A value of 12.7 remaining minutes is floored and shown as 12. A value of zero or
                // less switches to the exhausted message.
                LimitWarn.Text = billing.Usage.RemainingMinutes <= 0
                    ? "Минуты расшифровки закончились. Запись сохранится целиком, расшифровка продолжится после продления подписки."
                    : $"Осталось {Math.Floor(billing.Usage.RemainingMinutes)} мин расшифровки. Запись сохранится целиком, даже если минуты закончатся.";
            }
            else
            {
                LimitWarn.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            LimitPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void RenderUpdate()
    {
        if (_s.Update is not { } update)
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateBanner.Visibility = Visibility.Visible;
        var mandatory = update.Mandatory;
        // Alpha 31 out of 255 gives a faint tint: red when the update is mandatory, blue when it
        // is optional.
        UpdateBanner.Background = new System.Windows.Media.SolidColorBrush(mandatory
            ? System.Windows.Media.Color.FromArgb(31, 255, 107, 107)
            : System.Windows.Media.Color.FromArgb(31, 168, 197, 255));
        UpdateTitle.Text = mandatory ? "Версия больше не поддерживается" : $"Доступна версия {update.Version}";
        // Download progress, when present, replaces the version text. An optional update with no
        // progress yields an empty string, which collapses the subtitle.
        UpdateSub.Text = _s.UpdateProgress is { } pct
            ? $"Скачиваем… {pct}%"
            : mandatory ? $"Обновитесь до {update.Version}" : "";
        UpdateSub.Visibility = string.IsNullOrEmpty(UpdateSub.Text) ? Visibility.Collapsed : Visibility.Visible;
        // A non-null progress means a download is under way, so the button stays disabled until it
        // clears.
        UpdateButton.IsEnabled = _s.UpdateProgress is null;
    }

    private void RenderNotice()
    {
        if (_s.CurrentNotice is not { } notice)
        {
            NoticeBanner.Visibility = Visibility.Collapsed;
            return;
        }

        NoticeBanner.Visibility = Visibility.Visible;
        // Any level other than "critical" or "warning" falls back to the third colour and glyph.
        var (color, glyph) = notice.Level switch
        {
            "critical" => (System.Windows.Media.Color.FromRgb(255, 107, 107), "\uE7BA"),
            "warning" => (System.Windows.Media.Color.FromRgb(255, 179, 71), "\uE946"),
            _ => (System.Windows.Media.Color.FromRgb(168, 197, 255), "\uE789"),
        };
        NoticeBanner.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(31, color.R, color.G, color.B));
        NoticeIcon.Text = glyph;
        NoticeIcon.Foreground = new System.Windows.Media.SolidColorBrush(color);
        NoticeTitle.Text = notice.Title;
        NoticeBody.Text = notice.Body;
        NoticeBody.Visibility = string.IsNullOrEmpty(notice.Body) ? Visibility.Collapsed : Visibility.Visible;
        // An empty label falls back to a default caption. The link is hidden only when the URL is
        // empty.
        NoticeLink.Content = string.IsNullOrEmpty(notice.LinkLabel) ? "Подробнее" : notice.LinkLabel;
        NoticeLink.Visibility = string.IsNullOrEmpty(notice.LinkUrl) ? Visibility.Collapsed : Visibility.Visible;
        NoticeClose.Visibility = notice.Dismissible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderError()
    {
        ErrorText.Text = _s.LastError ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(_s.LastError) ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---------- действия ----------

    private void ToggleRecord()
    {
        // When not recording and CanRecord is false, this does nothing.
        if (_s.Phase == Phase.Recording) _s.StopRecording();
        else if (_s.CanRecord) _s.StartRecording();
    }

    private void Record_Click(object sender, RoutedEventArgs e) => ToggleRecord();

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The popup hides before the action, so the follow-up page or window is not covered by it.
        Hide();
        _s.Connect();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        _app.ShowMainWindow();
    }

    private void Lk_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        _s.OpenLk();
    }

    /// <summary>
    /// The popup stays open here so the download percentage remains visible in the banner.
    /// </summary>
    private void Update_Click(object sender, RoutedEventArgs e) => _s.InstallUpdate();

    private void NoticeLink_Click(object sender, RoutedEventArgs e)
    {
        // Reads the notice again at click time; if it has been cleared since rendering, the click
        // is ignored.
        if (_s.CurrentNotice is not { } notice) return;
        Hide();
        _s.OpenNotice(notice);
    }

    private void NoticeClose_Click(object sender, RoutedEventArgs e)
    {
        if (_s.CurrentNotice is { } notice) _s.DismissNotice(notice);
    }

    private void Quit_Click(object sender, RoutedEventArgs e) => _app.Quit();
}
