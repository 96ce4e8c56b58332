using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Microsoft.AspNetCore.Builder;
using ReactiveUI;
using Gml.Backend;
using Gml.Client;
using Gml.Dto.User;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;

[assembly: AvaloniaTestApplication(typeof(Gml.Launcher.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Gml.Launcher.Tests;

/// <summary>
/// Named by the assembly-level AvaloniaTestApplication attribute. The headless platform with
/// ReactiveUI lets view models and windows run without a display.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();
}

/// <summary>Counts the requests sent through it; Answer replaces the network when set.</summary>
public sealed class Counter() : DelegatingHandler(new HttpClientHandler())
{
    public int Count;
    public HttpStatusCode? Answer;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Interlocked keeps the count exact when requests are sent from several threads.
        Interlocked.Increment(ref Count);
        // A request answered from Answer never reaches the network but is still counted.
        return Answer is { } code ? Task.FromResult(new HttpResponseMessage(code)) : base.SendAsync(request, token);
    }
}

public class Temp : IDisposable
{
    /// <summary>
    /// Each instance gets its own new directory, and Dispose deletes it with everything inside.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("elrarel-tests-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Dir, relative);

    public virtual void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>The launcher's main window model on a temp storage and game folder, against the backend stand-in.</summary>
public sealed class Env : Temp
{
    /// <summary>
    /// Lazy starts the backend once for the whole run, so every Env shares one host unless a test
    /// passes its own.
    /// </summary>
    private static readonly Lazy<Task<string>> Shared = new(async () => (await StartBackendAsync(DataDir)).Address());

    public static string DataDir => System.IO.Path.Combine(AppContext.BaseDirectory, "data");

    public StorageService Storage { get; private set; } = null!;
    public Counter Requests { get; } = new();
    public Counter StatusRequests { get; } = new();
    public GmlApiClient Client { get; private set; } = null!;
    public ServerStatusService Status { get; private set; } = null!;
    public MainWindowViewModel Main { get; private set; } = null!;
    public string Game => this["game"];

    public static async Task<WebApplication> StartBackendAsync(string data)
    {
        // Port 0 lets the OS pick a free port; Address() reports the one actually bound.
        var app = BackendHost.Create(data, "http://127.0.0.1:0");
        await app.StartAsync();
        return app;
    }

    public static Task<string> SharedHost() => Shared.Value;

    /// <summary>
    /// Binds a free loopback port and releases it at once, so this run has no listener there and
    /// connections to it fail.
    /// </summary>
    public static string ClosedHost()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>A session as the backend issues it for "login:password".</summary>
    public static UserAuthReadDto Session(string credentials) => new()
    {
        Name = credentials.Split(':')[0], Uuid = Guid.Empty.ToString(),
        AccessToken = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(credentials)))
    };

    public static async Task<Env> StartAsync(string? session = null, string? host = null)
    {
        var env = new Env();
        // The game folder is stored before the view model is built, so it starts on the temp
        // folder.
        host ??= await SharedHost();
        env.Storage = new StorageService(env.Dir);
        env.Client = new GmlApiClient(host, env.Requests);
        env.Status = new ServerStatusService(new Uri(host), env.StatusRequests);
        await env.Storage.SetAsync(SettingsPageViewModel.InstallationDirectoryKey, env.Game);
        if (session is not null) await env.Storage.SetAsync(MainWindowViewModel.UserKey, Session(session));
        env.Main = new MainWindowViewModel(env.Storage, env.Client, env.Status);
        // Awaiting Loaded makes sure the first page is on the router before a test inspects it.
        await env.Main.Loaded;
        return env;
    }

    public IRoutableViewModel? Current => Main.Router.GetCurrentViewModel();

    public T Page<T>() => Assert.IsType<T>(Current);

    public async Task<OverviewPageViewModel> OverviewAsync()
    {
        var overview = Page<OverviewPageViewModel>();
        await overview.Loaded;
        return overview;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 250 times, 20 ms apart, about 5 seconds. The final assert turns a timeout
        // into a failure.
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public override void Dispose()
    {
        // The clients are disposed before the base class deletes the directory.
        Client.Dispose();
        Status.Dispose();
        base.Dispose();
    }
}
