/*
 * Holds the device's pairing, recording, billing, update and notice state as one shared object
 * whose property changes drive data binding through PropertyChanged. Start restores a saved token,
 * and Connect polls the server until a pairing code is linked; both paths start the heartbeat
 * timer and load the account and billing data. During recording, AudioCapture hands WAV chunks to
 * HandleChunk, which queues each upload on one serial task chain. StopRecording drains the last
 * chunk, queues the session end behind it, and blocks CanRecord until that chain step completes.
 * The session id is created lazily by the first chunk upload and is read and cleared by the
 * session-end step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Quamera;

/// <summary>Core app state.</summary>

public sealed class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// The constructor is private, so this is the only instance, and its fields are initialized
    /// when Shared is first read.
    /// </summary>
    public static AppState Shared { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only when the value actually changed, so callers raise derived properties only
    /// on real transitions; the event carries the calling property's name.
    /// </summary>
    bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new(name));
        return true;
    }

    /// <summary>Force a re-render of a derived property (parent state changed underneath it).</summary>
    void Raise(string name) => PropertyChanged?.Invoke(this, new(name));

    readonly QuameraApi _api = new();
    /// <summary>
    /// Captures the dispatcher of the thread that first touches Shared; worker code marshals
    /// UI-bound property writes through it.
    /// </summary>
    readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    Phase _phase;
    string? _lastError;
    DateTime? _recordingStartedAt;
    string? _pairingCode;
    DateTime? _pairingExpiresAt;
    string? _accountEmail;
    bool _signedOutNotice;
    Billing? _billing;
    UpdateManifest? _update;
    bool _checkingUpdates;
    DateTime? _lastUpdateCheck;
    int? _updateProgress;
    string? _token;
    string? _sessionId;
    AudioCapture? _capture;
    bool _draining;
    CancellationTokenSource? _pairingCts;

    /// <summary>
    /// The list is replaced as a whole rather than mutated, so that the Notices setter fires the
    /// change events.
    /// </summary>
    List<Notice> _notices = [];
    public Phase Phase
    {
        get => _phase;
        // IsSignedIn and CanRecord are computed from Phase and have no fields of their own, so a
        // Phase change must raise them as well.
        private set { if (Set(ref _phase, value)) { Raise(nameof(IsSignedIn)); Raise(nameof(CanRecord)); } }
    }
    public bool IsSignedIn => Phase is Phase.Paired or Phase.Recording;
    public string? LastError { get => _lastError; set => Set(ref _lastError, value); }
    public DateTime? RecordingStartedAt { get => _recordingStartedAt; private set => Set(ref _recordingStartedAt, value); }

    public string? PairingCode { get => _pairingCode; private set => Set(ref _pairingCode, value); }
    public DateTime? PairingExpiresAt { get => _pairingExpiresAt; private set => Set(ref _pairingExpiresAt, value); }
    public string? AccountEmail { get => _accountEmail; private set => Set(ref _accountEmail, value); }
    public bool SignedOutNotice { get => _signedOutNotice; set => Set(ref _signedOutNotice, value); }
    public Billing? Billing { get => _billing; private set => Set(ref _billing, value); }
    public UpdateManifest? Update
    {
        get => _update;
        // UpdateRequired and CanRecord depend on Update, so they are re-raised whenever it
        // changes.
        private set { if (Set(ref _update, value)) { Raise(nameof(UpdateRequired)); Raise(nameof(CanRecord)); } }
    }
    public bool UpdateRequired => Update?.Mandatory == true;
    public bool CheckingUpdates { get => _checkingUpdates; private set => Set(ref _checkingUpdates, value); }
    /// <summary>
    /// Has no equality check, so every assignment raises Notices and CurrentNotice.
    /// </summary>
    public List<Notice> Notices { get => _notices; private set { _notices = value; Raise(nameof(Notices)); Raise(nameof(CurrentNotice)); } }
    /// <summary>
    /// Picks the first notice that is either not dismissible or not yet dismissed; for [A
    /// dismissible and dismissed, B] the result is B.
    /// </summary>
    public Notice? CurrentNotice => Notices.FirstOrDefault(n => !n.Dismissible || !LocalStore.Settings.DismissedNotices.Contains(n.Id));
    public DateTime? LastUpdateCheck { get => _lastUpdateCheck; private set => Set(ref _lastUpdateCheck, value); }
    public int? UpdateProgress { get => _updateProgress; private set => Set(ref _updateProgress, value); }
    public bool MicAllowed { get => _micAllowed; private set => Set(ref _micAllowed, value); }
    public bool LaunchAtLogin { get => _launchAtLogin; private set => Set(ref _launchAtLogin, value); }
    /// <summary>
    /// _draining keeps this false after a stop until the queued uploads and the session end have
    /// run.
    /// </summary>
    public bool CanRecord => Phase == Phase.Paired && !UpdateRequired && !_draining;
    public string DeviceName => LocalStore.DeviceName;

    /// <summary>
    /// Field initializers run before the constructor body, so these values are read once when
    /// Shared is created.
    /// </summary>
    bool _micAllowed = SystemIntegration.MicrophoneAllowed;
    bool _launchAtLogin = SystemIntegration.LaunchAtLogin;

    // single serial chain: shutdown must end the session only after every chunk POST attempt finished
    Task _chain = Task.CompletedTask;
    /// <summary>
    /// Guards the read-and-replace of _chain, because chunks can arrive from another thread.
    /// </summary>
    readonly object _chainLock = new();
    /// <summary>Completes when every upload and session end queued so far has finished.</summary>
    public Task Pending => _chain;
    readonly DispatcherTimer _heartbeat = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// MinValue lets the first non-forced billing refresh go through.
    /// </summary>
    DateTime _lastBillingRefresh = DateTime.MinValue;

    AppState()
    {
        _heartbeat.Tick += (_, _) => SendHeartbeat();
        _updateTimer.Tick += (_, _) => CheckForUpdates(force: true); // long-running tray: re-check part-day
    }

    public void Start()
    {
        // A saved token skips pairing and goes straight to Paired.
        _token = LocalStore.LoadToken();
        if (_token != null)
        {
            Phase = Phase.Paired;
            _heartbeat.Start();
            SendHeartbeat();
            LoadAccount();
            RefreshBilling(force: true);
        }
        CheckForUpdates(force: true);
        _updateTimer.Start();
    }

    public async void Connect()
    {
        // Pairing can start only from Unpaired, so a second click while pairing does nothing.
        if (Phase != Phase.Unpaired) return;
        LastError = null;
        SignedOutNotice = false;
        Phase = Phase.Pairing;
        PairingCode = null;

        // Cancels any earlier polling loop, so its later exceptions hit the
        // IsCancellationRequested checks and leave the new attempt alone.
        _pairingCts?.Cancel();
        var cts = _pairingCts = new CancellationTokenSource();
        try
        {
            var start = await _api.PairStartAsync(LocalStore.DeviceId, LocalStore.DeviceName);
            PairingCode = start.Code;
            // ExpiresIn is in seconds, so 300 gives an expiry five minutes from now.
            PairingExpiresAt = DateTime.Now.AddSeconds(start.ExpiresIn);
            OpenConnectPage();

            while (!cts.IsCancellationRequested)
            {
                // Polls every two seconds; a cancellation during the delay surfaces as
                // TaskCanceledException and is caught silently by the filter below.
                await Task.Delay(2000, cts.Token);
                var status = await _api.PairStatusAsync(start.Code);
                if (status.Status == "linked")
                {
                    // A linked status without a token is treated as an error.
                    if (status.DeviceToken == null)
                        throw new InvalidOperationException("Сервер уже выдал токен другому клиенту. Подключите приложение заново.");
                    FinishPairing(status.DeviceToken);
                    return;
                }
                if (status.Status == "expired")
                    throw new InvalidOperationException("Код подтверждения истёк. Нажмите «Войти» ещё раз.");
            }
        }
        catch (TaskCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // stale cancellation continuation arriving after a newer Connect returned — must not wipe its state
            if (cts.IsCancellationRequested) return;
            // On a real failure, shows a readable message and resets to Unpaired so that Connect
            // can be called again.
            LastError = Friendly(ex);
            PairingCode = null;
            PairingExpiresAt = null;
            Phase = Phase.Unpaired;
        }
    }

    public void OpenConnectPage()
    {
        var code = PairingCode;
        if (code != null)
            SystemIntegration.OpenUrl(Config.ConnectUrl(code).ToString());
    }

    public void CancelPairing()
    {
        if (Phase != Phase.Pairing) return;
        _pairingCts?.Cancel();
        PairingCode = null;
        PairingExpiresAt = null;
        Phase = Phase.Unpaired;
    }

    void FinishPairing(string token)
    {
        // The token is persisted before any state changes, so it survives a restart.
        LocalStore.SaveToken(token);
        _token = token;
        PairingCode = null;
        PairingExpiresAt = null;
        Phase = Phase.Paired;
        _heartbeat.Start();
        SendHeartbeat();
        LoadAccount();
        RefreshBilling(force: true);
    }

    public void SignOut()
    {
        // Stopping first lets StopRecording capture the token and queue the final chunk and the
        // session end before the token is cleared below.
        StopRecording();
        _heartbeat.Stop();
        LocalStore.DeleteToken();
        _token = null;
        AccountEmail = null;
        Billing = null;
        Phase = Phase.Unpaired;
        SignedOutNotice = true;
    }

    public void OpenLk(string? tab = null)
    {
        // With tab "x" while paired this yields LkBase + "/?tab=x&device=<id>"; with neither item
        // it yields just LkBase.
        var items = new List<string>();
        if (tab != null) items.Add("tab=" + tab);
        if (_token != null) items.Add("device=" + LocalStore.DeviceId);
        SystemIntegration.OpenUrl(Config.LkBase +
            (items.Count > 0 ? "/?" + string.Join("&", items) : ""));
    }

    async void LoadAccount()
    {
        // Works on a local copy of the token, so a sign-out during the await does not change which
        // token the request uses.
        var tok = _token;
        if (tok == null) return;
        try
        {
            var me = await _api.DeviceMeAsync(tok);
            if (me != null) AccountEmail = me.Email;
        }
        catch { } // cosmetic only — token validity is already confirmed
    }

    /// <summary>
    /// Checks run in order: 429 first, then any status of 500 or above, then network errors, and
    /// otherwise the exception's own message.
    /// </summary>
    static string Friendly(Exception e) => e is ApiException { Status: 429 }
        ? "Слишком много попыток. Повторите через минуту."
        : e is ApiException { Status: >= 500 }
            ? "Сервер Quamera временно недоступен."
            : QuameraApi.IsNetworkError(e)
                ? "Нет связи с сервером Quamera. Проверьте интернет."
                : e.Message;

    public async void RefreshBilling(bool force = false)
    {
        var tok = _token;
        // Unless forced, refreshes at most once a minute; the timestamp is set before the request,
        // so a failed call also counts toward that limit.
        if (tok == null || (!force && DateTime.Now - _lastBillingRefresh < TimeSpan.FromMinutes(1))) return;
        _lastBillingRefresh = DateTime.Now;
        try { Billing = await _api.BillingMeAsync(tok); } catch { }
    }

    public async void CheckForUpdates(bool force = false)
    {
        // A non-forced check is skipped within an hour of the last one, and CheckingUpdates
        // prevents overlapping checks.
        if (!force && LastUpdateCheck is { } last && DateTime.Now - last < TimeSpan.FromHours(1)) return;
        if (CheckingUpdates) return;
        CheckingUpdates = true;
        try
        {
            LastUpdateCheck = DateTime.Now;
            try { Notices = await _api.NoticesAsync(); } catch { } // notices are optional; updates must still be checked
            var m = await _api.UpdatesLatestAsync(LocalStore.DeviceId);
            // Update is cleared when the server reports no available update.
            Update = m is { UpdateAvailable: true } ? m : null;
        }
        catch { }
        finally { CheckingUpdates = false; }
    }

    public void DismissNotice(Notice n)
    {
        if (!n.Dismissible) return;
        // prune tombstones for notices the server no longer sends — else the id set grows unboundedly
        var live = Notices.Select(x => x.Id).ToHashSet();
        var dismissed = LocalStore.Settings.DismissedNotices;
        if (!dismissed.Contains(n.Id)) dismissed.Add(n.Id);
        dismissed.RemoveAll(id => !live.Contains(id));
        LocalStore.SaveSettings();
        Raise(nameof(CurrentNotice));
    }

    public void OpenNotice(Notice n)
    {
        if (!string.IsNullOrEmpty(n.LinkUrl)) SystemIntegration.OpenUrl(n.LinkUrl!);
    }

    public async void InstallUpdate()
    {
        // Returns if there is no update or if an install is already in progress.
        if (Update is not { } m || UpdateProgress.HasValue) return;
        if (Phase == Phase.Recording)
        {
            LastError = "Остановите запись перед обновлением.";
            return;
        }
        UpdateProgress = 0;
        // The progress callback is marshalled onto the UI dispatcher; on failure the progress is
        // cleared so the install can be retried.
        var ok = await Updater.InstallAsync(
            m.Url,
            p => _ui.BeginInvoke(() => UpdateProgress = p));
        if (!ok) UpdateProgress = null;
    }

    public void RefreshPermissions()
    {
        MicAllowed = SystemIntegration.MicrophoneAllowed;
        LaunchAtLogin = SystemIntegration.LaunchAtLogin;
    }

    public void SetLaunchAtLogin(bool on)
    {
        try { SystemIntegration.SetLaunchAtLogin(on); }
        catch (Exception ex) { LastError = "Не удалось изменить автозапуск: " + ex.Message; }
        // Rereads the actual setting after a success or a failure, so the toggle shows the real
        // state.
        LaunchAtLogin = SystemIntegration.LaunchAtLogin;
    }

    public void StartRecording()
    {
        if (_token == null || !CanRecord) return;
        LastError = null;
        // The session id is cleared here; the first chunk upload creates a new one.
        _sessionId = null;

        var capture = new AudioCapture();
        capture.Error += msg => _ui.BeginInvoke(() => LastError = msg);
        // ChunkReady fires once per finished chunk.
        capture.ChunkReady += wav => HandleChunk(wav); // queued at once, so before the session end of StopRecording
        _capture = capture;
        capture.Start();

        Phase = Phase.Recording;
        RecordingStartedAt = DateTime.Now;
        SendHeartbeat();
    }

    public void StopRecording()
    {
        // Only an active recording with a live capture can be stopped; every other case is
        // ignored.
        if (Phase != Phase.Recording || _capture is not { } capture) return;

        var tok = _token;
        Phase = Phase.Paired;
        RecordingStartedAt = null;

        capture.Stop();
        byte[]? drained = capture.DrainRemaining();
        if (drained != null) HandleChunk(drained); // queues before the End below
        capture.Dispose();
        _capture = null;
        // Blocks StartRecording until the old session's chunks and its end have run, since they
        // share _sessionId.
        _draining = true;
        Raise(nameof(CanRecord));

        Enqueue(async () =>
        {
            // Runs after every earlier chunk step, so it sees the session created by the first
            // upload; if none was created, no end call is made.
            var sid = _sessionId;
            if (sid != null && tok != null)
            {
                try { await _api.EndSessionAsync(tok, sid); } catch { }
            }
            _sessionId = null;
        }, after: () =>
        {
            _draining = false;
            Raise(nameof(CanRecord));
            SendHeartbeat();
            // Billing is refreshed three seconds after the session end, on the UI thread.
            _ = Task.Delay(3000).ContinueWith(_ => _ui.BeginInvoke(() => RefreshBilling(force: true)));
        });
    }

    void HandleChunk(byte[] wav)
    {
        var tok = _token;
        if (tok == null) return;
        Enqueue(async () =>
        {
            try
            {
                // The first chunk creates the session; if that fails, the next chunk tries again.
                _sessionId ??= await _api.CreateSessionAsync(tok);
                await _api.UploadChunkAsync(tok, _sessionId, wav);
                await _ui.InvokeAsync(() =>
                {
                    // Clears only the chunk-upload error, leaving other errors in place.
                    if (LastError?.StartsWith("Часть записи") == true) LastError = null;
                });
            }
            catch (Exception ex)
            {
                await _ui.InvokeAsync(() => LastError = "Часть записи не отправлена: " + Friendly(ex));
            }
        });
    }

    /// <summary>UI-dispatcher continuation: read/write LastError only from that thread.</summary>
    void Enqueue(Func<Task> work, Action? after = null)
    {
        lock (_chainLock) // chunks are queued from the capture's timer thread too
        {
            var prev = _chain;
            _chain = Task.Run(async () =>
            {
                // Errors from the previous step and from this work are swallowed, so one failure
                // never stops later steps.
                try { await prev; } catch { }
                try { await work(); } catch { }
                // after runs on the UI thread, which is where the CanRecord and billing updates
                // belong.
                if (after != null) await _ui.InvokeAsync(after);
            });
        }
    }

    async void SendHeartbeat()
    {
        var tok = _token;
        if (tok == null) return;
        // Reports "recording" or "idle" based on the current Phase; failures are ignored until the
        // next 30-second tick.
        try { await _api.HeartbeatAsync(tok, Phase == Phase.Recording ? "recording" : "idle"); } catch { }
    }
}
