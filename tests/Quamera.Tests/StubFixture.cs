using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Quamera;
using QuameraServer;
using Xunit;

// Config and LocalStore are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quamera.Tests;

internal static class TempLocalAppData
{
    /// <summary>LocalStore keeps its folder under LocalApplicationData; here that is a fresh temporary folder.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Directory.CreateTempSubdirectory("quamera-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}

/// <summary>The replacement server on a free local port, with the app's settings pointed at it.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    private readonly WebApplication _app = Stub.Create(["--urls", "http://127.0.0.1:0", "--email", "anna@example.com",
        "--Logging:LogLevel:Default", "Warning"]);

    public string BaseUrl { get; private set; } = "";
    public StubState State => _app.Services.GetRequiredService<StubState>();
    public QuameraApi Api { get; } = new();

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
        LocalStore.Settings.ApiBase = BaseUrl;
        LocalStore.Settings.LkBase = BaseUrl;
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>Pairs as the app does, the browser's confirmation standing in for the person.</summary>
    public async Task<string> PairAsync()
    {
        var start = await Api.PairStartAsync(LocalStore.DeviceId, "Ноутбук");
        using var http = new HttpClient();
        (await http.GetAsync(Config.ConnectUrl(start.Code))).EnsureSuccessStatusCode();
        return (await Api.PairStatusAsync(start.Code)).DeviceToken!;
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
