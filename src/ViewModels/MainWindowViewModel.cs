using System.Reactive.Linq;
using System.Reactive.Subjects;
using GamerVII.Notification.Avalonia;
using Gml.Client;
using Gml.Dto.User;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels;

public class MainWindowViewModel : ReactiveObject, IScreen
{
    /// <summary>
    /// The storage key of the signed-in user's session.
    /// </summary>
    public const string UserKey = "User";

    /// <summary>
    /// Each dependency left null comes from the Locator.
    /// </summary>
    public MainWindowViewModel(IStorageService? storage, GmlApiClient? apiClient, ServerStatusService? serverStatus)
    {
        Storage = storage ?? Locator.Current.GetService<IStorageService>()!;
        ApiClient = apiClient ?? Locator.Current.GetService<GmlApiClient>()!;
        ServerStatus = serverStatus ?? Locator.Current.GetService<ServerStatusService>()!;
        Loaded = ShowStartPageAsync();
    }

    public RoutingState Router { get; } = new();

    public INotificationMessageManager Manager { get; } = new NotificationMessageManager();

    /// <summary>
    /// True when the game starts, false when it ends.
    /// </summary>
    public Subject<bool> GameLaunched { get; } = new();

    public Subject<bool> OnClosed { get; } = new();

    public IStorageService Storage { get; }

    public GmlApiClient ApiClient { get; }

    public ServerStatusService ServerStatus { get; }

    /// <summary>
    /// Completes once the first page is shown.
    /// </summary>
    public Task Loaded { get; }

    public void Navigate(IRoutableViewModel page, bool reset = false)
    {
        (reset ? Router.NavigateAndReset : Router.Navigate).Execute(page).Subscribe();
    }

    private async Task ShowStartPageAsync()
    {
        var user = await Storage.GetAsync<UserAuthReadDto>(UserKey);
        Navigate(user is null ? new LoginPageViewModel(this) : new OverviewPageViewModel(this, user), true);
    }
}
