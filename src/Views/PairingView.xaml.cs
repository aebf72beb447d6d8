/*
 * Shows the pairing code and a live countdown to its expiry. A one-second timer re-renders both
 * values only while the view is loaded: it starts on Loaded and stops on Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Quamera.Views;

public partial class PairingView : UserControl
{
    private readonly AppState _s = AppState.Shared;
    private readonly DispatcherTimer _t = new() { Interval = TimeSpan.FromSeconds(1) };

    public PairingView()
    {
        InitializeComponent();
        _t.Tick += (_, _) => Render();
        Loaded += (_, _) =>
        {
            _t.Start();
            Render();
        };
        Unloaded += (_, _) => _t.Stop();
    }

    private void Render()
    {
        var code = _s.PairingCode;
        // An eight-character code such as "ABCD1234" is shown as "ABCD-1234". A code of any other
        // length is shown unchanged, and a null code shows dots.
        CodeText.Text = code is { Length: 8 } ? code[..4] + "-" + code[4..] : code ?? "········";
        if (_s.PairingExpiresAt is { } exp)
        {
            var left = exp - DateTime.Now;
            // The countdown is clamped so it stops at "0:00" instead of going negative. With 90 s
            // left it shows "1:30".
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            ExpiresText.Text = $"Код действует ещё {(int)left.TotalMinutes}:{left.Seconds:00}";
        }
        else
        {
            ExpiresText.Text = "";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _s.CancelPairing();
    private void Reopen_Click(object sender, RoutedEventArgs e) => _s.OpenConnectPage();
}
