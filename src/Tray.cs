using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Quamera;

/// <summary>
/// Иконка в трее + маленький всплывающий попап рядом с ней. Большое окно настроек живёт
/// отдельно (<see cref="MainWindow"/>); попап нужен только чтобы была видна иконка и был бы
/// быстрый доступ ("старт записи", без открытия полного окна настроек).
/// </summary>
public sealed class Tray : IDisposable
{
    /// <summary>
    /// Tray holds the icon, the blink timer and one popup that is reused; Dispose hides the icon,
    /// stops the timer, stops following the state and closes the popup.
    /// </summary>
    private readonly App _app;
    private readonly WinForms.NotifyIcon _icon;
    private readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly Icon _idle = Load("tray_idle.ico");
    private readonly Icon _recOn = Load("tray_rec_on.ico");
    private readonly Icon _recOff = Load("tray_rec_off.ico");
    private bool _blinkState;
    private TrayPopup? _popup;
    /// <summary>
    /// MinValue lets the very first click open the popup, because the 300 ms check in TogglePopup
    /// passes at once.
    /// </summary>
    private DateTime _popupClosedAt = DateTime.MinValue;

    public Tray(App app)
    {
        _app = app;

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Открыть Quamera", null, (_, _) => _app.ShowMainWindow());
        menu.Items.Add("Личный кабинет", null, (_, _) => AppState.Shared.OpenLk());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Закрыть Quamera", null, (_, _) => _app.Quit());

        _icon = new WinForms.NotifyIcon
        {
            Icon = _idle,
            Text = "Quamera",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // ЛКМ — показать попап, ПКМ — стандартное контекстное меню.
        _icon.MouseClick += (_, e) =>
        {
            // Only the left button toggles the popup; the right button shows the context menu
            // through ContextMenuStrip.
            if (e.Button == WinForms.MouseButtons.Left) TogglePopup();
        };

        _blink.Tick += (_, _) =>
        {
            _blinkState = !_blinkState;
            // The icon swaps every 700 ms between the two recording icons.
            _icon.Icon = _blinkState ? _recOn : _recOff;
        };

        AppState.Shared.PropertyChanged += OnState;
        // The state is applied once here so that the icon is already right if recording started
        // before the tray was built.
        OnState(null, new PropertyChangedEventArgs(nameof(AppState.Phase)));
    }

    private static Icon Load(string name)
    {
        // A missing resource throws here, inside a field initializer, so the tray cannot be built
        // without the three icons.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
        return new Icon(stream, 32, 32);
    }

    private void OnState(object? sender, PropertyChangedEventArgs e)
    {
        // Every other property change is ignored, so the blink timer is never restarted while a
        // recording is going on.
        if (e.PropertyName != nameof(AppState.Phase)) return;

        if (AppState.Shared.Phase == Phase.Recording)
        {
            _icon.Text = "Quamera — идёт запись";
            // Each recording begins on the "on" icon, whatever state an earlier blink left behind.
            _blinkState = true;
            _icon.Icon = _recOn;
            _blink.Start();
        }
        else
        {
            _blink.Stop();
            _icon.Icon = _idle;
            _icon.Text = "Quamera";
        }
    }

    private void TogglePopup()
    {
        // Клик мимо попапа закрывает его (Deactivated). Клик по иконке тоже деактивирует попап,
        // так что без этой проверки он тут же открылся бы заново.
        // Если попап только что закрылся по deactivate, этот клик значит "закрыть", а не "открыть".
        if ((DateTime.Now - _popupClosedAt).TotalMilliseconds < 300) return;

        if (_popup is { IsVisible: true })
        {
            _popup.Hide();
            return;
        }

        if (_popup is null)
        {
            _popup = new TrayPopup(_app);
            // The handler is wired only once, when the popup is created; later opens reuse the
            // same window and the same handler.
            _popup.Deactivated += (_, _) =>
            {
                _popup.Hide();
                // This stamp is what lets the next icon click within 300 ms act as "close" and not
                // reopen the popup.
                _popupClosedAt = DateTime.Now;
            };
        }
        _popup.ShowNearTray();
    }

    public void Dispose()
    {
        AppState.Shared.PropertyChanged -= OnState;
        _blink.Stop();
        _icon.Visible = false;
        _icon.Dispose();
        // Close is used, not Hide, so the popup window goes away with the tray.
        _popup?.Close();
    }
}

/// <summary>Самодельная кнопка-команда (у WPF её нет без NuGet-пакета).</summary>
public sealed class RelayCommand(Action run) : System.Windows.Input.ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}
