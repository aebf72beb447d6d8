/*
 * Runs QuameraApi against the in-process server from StubFixture and shares that server's
 * StubState, so a test can change the latest version or read the device record the server keeps.
 * Tests in the "stub" collection don't run in parallel with each other but share the same server
 * state, so used minutes and LatestVersion carry over from one test to the next. For that reason
 * usage is checked against a value read first rather than a fixed total.
 */
using System.Net.Sockets;
using Quamera;
using Xunit;

namespace Quamera.Tests;

/// <summary>The app's jobs through QuameraApi against the replacement server.</summary>
[Collection("stub")]
public sealed class ApiTests(StubFixture stub)
{
    private readonly QuameraApi _api = stub.Api;

    [Fact]
    public async Task Pairing_links_the_code_confirmed_in_the_browser_and_gives_the_token_once()
    {
        // The server issues an 8-character code drawn from its alphabet, valid for 600 seconds,
        // and keeps it as pending until the confirm page is opened.
        var start = await _api.PairStartAsync(LocalStore.DeviceId, "Ноутбук");
        Assert.Equal(8, start.Code.Length);
        Assert.Equal(600, start.ExpiresIn);
        Assert.Equal("pending", (await _api.PairStatusAsync(start.Code)).Status);

        // Opening the connect page with a plain HttpClient acts as the signed-in confirmation: on
        // the first visit the server creates the token and the device record.
        using var http = new HttpClient();
        (await http.GetAsync(Config.ConnectUrl(start.Code))).EnsureSuccessStatusCode();

        var linked = await _api.PairStatusAsync(start.Code);
        Assert.Equal("linked", linked.Status);
        Assert.False(string.IsNullOrEmpty(linked.DeviceToken));
        // The server marks the token as sent on the first "linked" answer, so a second poll still
        // reports linked but with no token.
        var again = await _api.PairStatusAsync(start.Code);
        Assert.Equal("linked", again.Status);
        Assert.Null(again.DeviceToken);

        var unknown = await Assert.ThrowsAsync<ApiException>(() => _api.PairStatusAsync("ZZZZZZZZ"));
        Assert.Equal(404, unknown.Status);
    }

    [Fact]
    public async Task Account_answers_the_token_and_refuses_another_with_the_server_detail()
    {
        var token = await stub.PairAsync();
        Assert.Equal("anna@example.com", (await _api.DeviceMeAsync(token)).Email);

        var e = await Assert.ThrowsAsync<ApiException>(() => _api.DeviceMeAsync("not-a-token"));
        Assert.Equal(401, e.Status);
        Assert.Equal("Устройство не подключено к аккаунту. Подключите его заново.", e.Message);
    }

    [Fact]
    public async Task Recording_chunks_upload_to_a_session_and_count_in_the_subscription()
    {
        var token = await stub.PairAsync();
        // Read first because earlier tests may already have uploaded against the same account.
        var before = (await _api.BillingMeAsync(token)).Usage.ProcessedMinutes;

        var session = await _api.CreateSessionAsync(token);
        // 480,000 silent 16-bit samples at 16 kHz are 30 seconds. The server gets that from the
        // header: a data size of 960,000 bytes at a byte rate of 32,000. Two uploads therefore add
        // exactly one minute.
        var halfMinute = WavWriter.Wav(new short[30 * 16000], 16000);
        await _api.UploadChunkAsync(token, session, halfMinute);
        await _api.UploadChunkAsync(token, session, halfMinute);
        await _api.EndSessionAsync(token, session);

        var billing = await _api.BillingMeAsync(token);
        Assert.Equal("Бесплатный", billing.Plan.Name);
        Assert.Equal(before + 1, billing.Usage.ProcessedMinutes, 6);
        // The free plan's allowance is 30 minutes, and remaining is the allowance minus used,
        // floored at 0.
        Assert.Equal(30 - before - 1, billing.Usage.RemainingMinutes, 6);

        // After the end call the session is marked ended, so any further upload gets 409.
        var ended = await Assert.ThrowsAsync<ApiException>(() => _api.UploadChunkAsync(token, session, halfMinute));
        Assert.Equal(409, ended.Status);
    }

    [Fact]
    public async Task Heartbeat_keeps_the_recording_state_and_version_on_the_device()
    {
        var token = await stub.PairAsync();
        await _api.HeartbeatAsync(token, "recording");

        // The server keys devices by token. The assertions expect the heartbeat to carry the app
        // version and the device id given at pairing.
        var device = stub.State.Devices[token];
        Assert.Equal("recording", device.RecordingState);
        Assert.Equal(Config.AppVersion, device.AppVersion);
        Assert.Equal(LocalStore.DeviceId, device.DeviceId);
    }

    [Fact]
    public async Task Updates_offer_a_newer_version_only_and_notices_arrive()
    {
        // Any version above the app's own makes the server offer an update and build its Url from
        // the request's scheme and host.
        stub.State.LatestVersion = "9.1.0";
        stub.State.Mandatory = true;
        var update = await _api.UpdatesLatestAsync(LocalStore.DeviceId);
        Assert.NotNull(update);
        Assert.True(update.UpdateAvailable);
        Assert.True(update.Mandatory);
        Assert.Equal("9.1.0", update.Version);
        Assert.StartsWith(stub.BaseUrl, update.Url);

        // When the latest version equals the app's, the server answers 404, and UpdatesLatestAsync
        // turns that into null.
        stub.State.LatestVersion = Config.AppVersion;
        Assert.Null(await _api.UpdatesLatestAsync(LocalStore.DeviceId));

        var notice = Assert.Single(await _api.NoticesAsync());
        Assert.Equal("welcome-1", notice.Id);
        Assert.Equal("info", notice.Level);
        Assert.True(notice.Dismissible);
    }

    [Fact]
    public async Task A_closed_port_and_gateway_errors_count_as_network_errors_but_429_does_not()
    {
        // Binding port 0 makes the OS pick a free port. Stopping the listener leaves that port
        // closed, so connecting to it is refused.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Config.ApiBase reads the settings on every access, so this redirects the client at once.
        // The finally block restores it so later tests reach the server again.
        LocalStore.Settings.ApiBase = $"http://127.0.0.1:{closedPort}";
        try
        {
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => _api.PairStartAsync("WIN-X", "X"));
            Assert.True(QuameraApi.IsNetworkError(e));
        }
        finally { LocalStore.Settings.ApiBase = stub.BaseUrl; }

        Assert.True(QuameraApi.IsNetworkError(new ApiException(502, "")));
        Assert.True(QuameraApi.IsNetworkError(new ApiException(504, "")));
        Assert.False(QuameraApi.IsNetworkError(new ApiException(429, "")));
    }
}
