/*
 * Runs the main page after sign-in. It loads the profiles, their server state and the latest news,
 * and starts the selected profile's game. PlayAsync checks the files, downloads the missing ones
 * with progress, builds the Java start info from the stored settings and runs the process,
 * updating Headline, Description and ProgressValue at each stage. Errors from loading and playing
 * go through HandleAccessError, which turns a ban into the ban card and an unauthorized reply into
 * a logout; any other error shows the error bar. GameLaunched on the main view model reports the
 * game's start and end.
 */
using System.Diagnostics;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using Gml.Client;
using Gml.Client.GameLoader;
using Gml.Dto.Profile;
using Gml.Dto.User;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Interfaces.View.ModalInfo;
using ReactiveUI;

namespace Gml.Launcher.ViewModels.Pages;

public class OverviewPageViewModel : PageViewModelBase, IModalInfoVM
{
    private bool _isBanned;
    private string _reasonText = "";
    private string _banTimeText = "";
    private string? _lastNewsTitle;
    private string? _lastNewsContent;
    private string? _lastNewsUrl;
    private bool _isProcessing;
    private string _headline = "";
    private string _description = "";
    private int _progressValue;
    private bool _hasProgress;
    private bool _hasError;
    private string _errorMessage = "";

    public OverviewPageViewModel(MainWindowViewModel mainViewModel, UserAuthReadDto user) : base(mainViewModel)
    {
        User = user;
        OpenCommand = ReactiveCommand.Create<string?>(Open);
        GoToUrlCommand = ReactiveCommand.Create<string?>(Open);
        GoProfileCommand = ReactiveCommand.Create(() => Open("https://site.example/profile"));
        LogoutCommand = ReactiveCommand.CreateFromTask(LogoutAsync);
        // The command is enabled only while the list has a selected profile, which is why the ! on
        // SelectedProfile holds when it runs.
        GoModsCommand = ReactiveCommand.Create(() =>
            MainViewModel.Navigate(new ModsPageViewModel(MainViewModel, ListViewModel.SelectedProfile!, User)),
            ListViewModel.WhenAnyValue(list => list.HasSelectedProfile));
        GoSettingsCommand = ReactiveCommand.Create(() => MainViewModel.Navigate(new SettingsPageViewModel(MainViewModel)));
        PlayCommand = ReactiveCommand.CreateFromTask(PlayAsync);
        CloseErrorCommand = ReactiveCommand.Create(() => { HasError = false; ErrorMessage = ""; });
        // Started last, so every command and ListViewModel exist before loading fills them.
        Loaded = LoadAsync();
    }

    public UserAuthReadDto User { get; }

    public ProfilesListViewModel ListViewModel { get; } = new();

    /// <summary>
    /// Completes once the profiles, their servers and the news are loaded.
    /// </summary>
    public Task Loaded { get; }

    public bool IsBanned { get => _isBanned; set => this.RaiseAndSetIfChanged(ref _isBanned, value); }

    public string ReasonText { get => _reasonText; set => this.RaiseAndSetIfChanged(ref _reasonText, value); }

    public string BanTimeText { get => _banTimeText; set => this.RaiseAndSetIfChanged(ref _banTimeText, value); }

    public string? LastNewsTitle { get => _lastNewsTitle; set => this.RaiseAndSetIfChanged(ref _lastNewsTitle, value); }

    public string? LastNewsContent { get => _lastNewsContent; set => this.RaiseAndSetIfChanged(ref _lastNewsContent, value); }

    public string? LastNewsUrl { get => _lastNewsUrl; set => this.RaiseAndSetIfChanged(ref _lastNewsUrl, value); }

    public bool IsProcessing { get => _isProcessing; set => this.RaiseAndSetIfChanged(ref _isProcessing, value); }

    public string Headline { get => _headline; set => this.RaiseAndSetIfChanged(ref _headline, value); }

    public string Description { get => _description; set => this.RaiseAndSetIfChanged(ref _description, value); }

    public int ProgressValue { get => _progressValue; set => this.RaiseAndSetIfChanged(ref _progressValue, value); }

    public bool HasProgress { get => _hasProgress; set => this.RaiseAndSetIfChanged(ref _hasProgress, value); }

    public bool HasError { get => _hasError; set => this.RaiseAndSetIfChanged(ref _hasError, value); }

    public string ErrorMessage { get => _errorMessage; set => this.RaiseAndSetIfChanged(ref _errorMessage, value); }

    public ICommand OpenCommand { get; }

    public ReactiveCommand<string?, Unit> GoToUrlCommand { get; }

    public ReactiveCommand<Unit, Unit> GoProfileCommand { get; }

    public ReactiveCommand<Unit, Unit> LogoutCommand { get; }

    public ReactiveCommand<Unit, Unit> GoModsCommand { get; }

    public ReactiveCommand<Unit, Unit> GoSettingsCommand { get; }

    public ReactiveCommand<Unit, Unit> PlayCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseErrorCommand { get; }

    private async Task LoadAsync()
    {
        try
        {
            foreach (var profile in await MainViewModel.ApiClient.GetProfilesAsync(User.AccessToken))
            {
                ListViewModel.Profiles.Add(profile);
            }

            // An empty profile list leaves the selection null, so PlayAsync returns at once.
            ListViewModel.SelectedProfile = ListViewModel.Profiles.FirstOrDefault();
            // Each later selection asks for the servers' state again.
            ListViewModel.ProfileChanged.Skip(1).Subscribe(async _ => await RefreshServersAsync());
            // The first selection is refreshed here directly, because the subscription above
            // ignores the first notice it receives.
            await RefreshServersAsync();
        }
        catch (Exception exception)
        {
            if (!HandleAccessError(exception))
            {
                ShowError(exception);
            }
        }

        // A separate try block, so the news still loads when the profiles fail.
        try
        {
            var news = await SiteNewsService.LatestAsync();
            LastNewsTitle = news?.Title;
            LastNewsContent = news?.Description;
            LastNewsUrl = news?.Url;
        }
        catch (Exception exception)
        {
            Console.WriteLine("News could not be read: " + exception.Message);
        }
    }

    /// <summary>
    /// Fills each profile's servers from the server status; a failure leaves them as they were.
    /// </summary>
    private async Task RefreshServersAsync()
    {
        try
        {
            var status = await MainViewModel.ServerStatus.ReadAsync(User.AccessToken, CancellationToken.None);
            if (status is null)
            {
                return;
            }

            foreach (var profile in ListViewModel.Profiles)
            {
                // Profiles that the status does not name keep their previous servers.
                if (status.TryGetValue(profile.Name, out var servers))
                {
                    profile.Servers = servers;
                }
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine("Server status could not be read: " + exception.Message);
        }
    }

    private async Task LogoutAsync()
    {
        // Writing null makes the next start open the login page, because that start checks for a
        // stored user.
        await MainViewModel.Storage.SetAsync<UserAuthReadDto?>(MainWindowViewModel.UserKey, null);
        MainViewModel.Navigate(new LoginPageViewModel(MainViewModel), true);
    }

    /// <summary>
    /// A ban shows the ban card; a rejected session goes back to the login page.
    /// </summary>
    private bool HandleAccessError(Exception exception)
    {
        switch (exception)
        {
            // A ban reply fills the same ReasonText and BanTimeText that the login page's ban card
            // shows.
            case GmlApiException { Ban: { } ban }:
                ReasonText = ban.Reason;
                BanTimeText = FormatBanTime(ban);
                IsBanned = true;
                return true;
            case GmlApiException { StatusCode: HttpStatusCode.Unauthorized }:
                // Not awaited, so the caller returns at once while the logout stores null and
                // resets navigation.
                _ = LogoutAsync();
                return true;
            default:
                return false;
        }
    }

    private void ShowError(Exception exception)
    {
        ErrorMessage = exception.Message;
        HasError = true;
    }

    private async Task PlayAsync()
    {
        if (ListViewModel.SelectedProfile is not { } profile)
        {
            return;
        }

        IsProcessing = true;
        // Clears any earlier error and progress, so a new attempt starts with a plain status.
        HasError = false;
        HasProgress = false;
        try
        {
            Headline = UiText.Translate("Проверка файлов");
            Description = profile.Name;
            var settings = await SettingsPageViewModel.LoadSettingsAsync(MainViewModel.Storage);
            var gameFolder = await SettingsPageViewModel.GetInstallationFolderAsync(MainViewModel.Storage);
            var profileFolder = Path.Combine(gameFolder, profile.Name);
            var api = MainViewModel.ApiClient;
            var info = await api.GetProfileInfoAsync(profile.Name, User.AccessToken);
            // Mod names become file names with ".jar", matching the choice keys of the mods page.
            var optionalMods = (await api.GetOptionalModsAsync(profile.Name, User.AccessToken))
                .Select(mod => mod.Name + ".jar").ToHashSet();
            var choices = await ModsPageViewModel.LoadChoicesAsync(MainViewModel.Storage, profile.Name);

            // Files that need fetching are collected first, so their count is known before
            // progress starts.
            var missing = new List<ProfileFileReadDto>();
            foreach (var file in info.Files)
            {
                var path = Path.Combine(profileFolder, file.Directory);
                // The choice is keyed by the bare file name, so "mods/Shaders.jar" is looked up as
                // "Shaders.jar".
                var name = Path.GetFileName(file.Directory);
                // An optional mod that the player has not turned on, or never chose, is deleted if
                // present and is never downloaded. Every other file is queued when
                // GameProcess.IsUpToDate rejects it against its hash.
                if (optionalMods.Contains(name) && !choices.GetValueOrDefault(name))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                else if (!GameProcess.IsUpToDate(path, file.Hash))
                {
                    missing.Add(file);
                }
            }

            Headline = UiText.Translate("Загрузка файлов");
            ProgressValue = 0;
            HasProgress = true;
            for (var index = 0; index < missing.Count; index++)
            {
                Description = $"{index + 1} / {missing.Count}";
                await api.DownloadFileAsync(missing[index], Path.Combine(profileFolder, missing[index].Directory),
                    User.AccessToken);
                // The percentage uses integer math after each file, so three files give 33, 66 and
                // 100. With nothing missing the loop is skipped and the bar stays at 0.
                ProgressValue = (index + 1) * 100 / missing.Count;
            }

            HasProgress = false;
            Headline = UiText.Translate("Запуск игры");
            // With dynamic memory on, the stored RamValue is ignored in favor of the settings
            // page's value.
            var memory = settings.IsDynamicRamValue ? SettingsPageViewModel.DynamicRamValue : settings.RamValue;
            var start = GameProcess.CreateStartInfo(info, profileFolder, new GameStartOptions(memory,
                settings.IsFullScreen, settings.WindowWidth, settings.WindowHeight, User.Name, User.Uuid, User.AccessToken));
            // The settings-based changes go onto the start info and the executable before
            // RunGameAsync starts the process.
            JavaLaunchOptions.Apply(start, settings);
            JavaGraphicsPreference.Configure(start.FileName, gameFolder, settings.PreferDiscreteGpu);
            await RunGameAsync(start, gameFolder);
        }
        catch (Exception exception)
        {
            if (!HandleAccessError(exception))
            {
                ShowError(exception);
            }
        }
        finally
        {
            // Cleared in finally, so the page leaves its busy state after success, error or ban
            // alike.
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Runs the game to its end, keeping its output in diagnostics/game.log.
    /// </summary>
    private async Task RunGameAsync(ProcessStartInfo start, string gameFolder)
    {
        // CreateDirectory also returns an existing folder, so repeated launches reuse it. The log
        // file is overwritten on each run.
        var diagnostics = Directory.CreateDirectory(Path.Combine(gameFolder, "diagnostics"));
        await using var log = new StreamWriter(Path.Combine(diagnostics.FullName, "game.log"));
        using var process = Process.Start(start)!;
        Headline = UiText.Translate("Игра запущена");
        // Sent only after Process.Start returns. The finally below sends false however the wait
        // ends.
        MainViewModel.GameLaunched.OnNext(true);
        try
        {
            // Output and error are drained while waiting for exit, so a full pipe cannot stall the
            // game.
            await Task.WhenAll(CopyAsync(process.StandardOutput), CopyAsync(process.StandardError), process.WaitForExitAsync());
        }
        finally
        {
            MainViewModel.GameLaunched.OnNext(false);
        }

        async Task CopyAsync(StreamReader reader)
        {
            // A null line marks the end of the stream and ends the loop.
            while (await reader.ReadLineAsync() is { } line)
            {
                // Both readers write at the same time, and a StreamWriter is not thread-safe, so
                // each line is written under the lock.
                lock (log)
                {
                    log.WriteLine(line);
                }
            }
        }
    }
}
