using System.Globalization;
using System.Net;
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Gml.Dto.Profile;
using Gml.Dto.Servers;
using Gml.Dto.User;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Components;

namespace Gml.Launcher.Tests;

public class OverviewTests
{
    private static object Convert(Avalonia.Data.Converters.IValueConverter converter, object? value, string? parameter = null) =>
        converter.Convert(value, typeof(object), parameter, CultureInfo.InvariantCulture)!;

    [AvaloniaFact]
    public async Task OverviewShowsProfilesServersAndUserAndLogsOut()
    {
        using var env = await Env.StartAsync("player:player123");
        var overview = await env.OverviewAsync();
        var list = overview.ListViewModel;
        Assert.Equal(["Survival", "Magic", "Classic"], list.Profiles.Select(profile => profile.Name));
        Assert.Equal((list.Profiles[0], true), (list.SelectedProfile, list.HasSelectedProfile));
        Assert.Equal("player", overview.User.Name);
        // The Survival servers report 15 players online in total.
        Assert.Equal("15", Convert(new SumServersOnlineConverter(), list.Profiles[0].Servers));
        Assert.Equal("Королевство недоступно", Convert(new ServerAvailabilityConverter(), list.Profiles[2].Servers));

        var changes = new List<ProfileReadDto?>();
        using var subscription = list.ProfileChanged.Subscribe(changes.Add);
        list.SelectedProfile = list.Profiles[1];
        // ProfileChanged replays the current selection to a new subscriber, then emits each
        // change.
        Assert.Equal([list.Profiles[0], list.Profiles[1]], changes);
        // Each selected profile triggers one status request: the initial one plus the change make
        // two.
        await Env.Until(() => env.StatusRequests.Count == 2);

        await overview.LogoutCommand.Execute();
        Assert.Null(await env.Storage.GetAsync<UserAuthReadDto>(MainWindowViewModel.UserKey));
        env.Page<LoginPageViewModel>();
    }

    [AvaloniaTheory]
    [InlineData("griefer:griefer123", "Гриферство на сервере")]
    [InlineData("nobody:nothing", null)]
    public async Task RejectedSessionShowsBanOrGoesBackToLogin(string session, string? reason)
    {
        using var env = await Env.StartAsync(session);
        var overview = await env.OverviewAsync();
        // A banned session shows its reason. An unknown one is not banned, has an empty reason,
        // returns to login and is removed from storage.
        Assert.Equal((reason is not null, reason ?? ""), (overview.IsBanned, overview.ReasonText));
        if (reason is null)
        {
            await Env.Until(() => env.Current is LoginPageViewModel);
            Assert.Null(await env.Storage.GetAsync<UserAuthReadDto>(MainWindowViewModel.UserKey));
        }
    }

    [AvaloniaTheory]
    [InlineData("Survival", "Gif")]
    [InlineData("Magic", "Image")]
    public async Task BackgroundShowsGifOrPicture(string profile, string kind)
    {
        using var env = await Env.StartAsync("player:player123");
        var overview = await env.OverviewAsync();
        var background = new BackgroundComponent();
        AsyncStreamToImageLoader.SetSource(background, overview.ListViewModel.Profiles.Single(p => p.Name == profile).Background);
        await Env.Until(() => background.Classes.Contains(kind));
        // A GIF sets SourceStream and a picture sets Source, never both.
        Assert.Equal((kind == "Gif", kind == "Image"), (background.SourceStream is not null, background.Source is not null));
    }

    [Fact]
    public async Task ServerStatusStopsAskingAfterNotFound()
    {
        var handler = new Counter { Answer = HttpStatusCode.NotFound };
        // Answer short-circuits every request, so the address is never contacted.
        using var status = new ServerStatusService(new Uri("http://127.0.0.1:1"), handler);
        Assert.Null(await status.ReadAsync("token", CancellationToken.None));
        Assert.Null(await status.ReadAsync("token", CancellationToken.None));
        // After a 404 the service stops asking: the second read sends nothing.
        Assert.Equal(1, handler.Count);
    }

    /// <summary>
    /// Tokens separated by spaces. A leading 'x' marks an offline server, and a non-numeric rest
    /// such as "-" means no count. Example: "5 - x7 3" gives 5+3 = 8 from online servers with a
    /// count.
    /// </summary>
    private static List<ServerReadDto> Servers(string spec) => spec.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(server => new ServerReadDto
        {
            IsOnline = server[0] != 'x', Online = int.TryParse(server.TrimStart('x'), out var online) ? online : null
        }).ToList();

    [Theory]
    [InlineData("", "—")]
    [InlineData("x7 -", "—")]
    [InlineData("5 - x7 3", "8")]
    public void PlayersOnlineSumOnlineServersWithACount(string servers, string expected)
    {
        Assert.Equal(expected, Convert(new SumServersOnlineConverter(), Servers(servers)));
    }

    [Theory]
    [InlineData(null, "Не в сети", "#AEB6B8")]
    [InlineData("x x", "Королевство недоступно", "#AA0000")]
    [InlineData("x 1", "Королевство доступно", "#52AC62")]
    public void AvailabilityFollowsTheServers(string? servers, string text, string color)
    {
        var converter = new ServerAvailabilityConverter();
        var value = servers is null ? null : Servers(servers);
        Assert.Equal(text, Convert(converter, value));
        Assert.Equal(Color.Parse(color), ((ISolidColorBrush)Convert(converter, value, "color")).Color);
    }
}
