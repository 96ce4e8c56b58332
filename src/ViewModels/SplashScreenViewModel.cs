using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Gml.Client;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels;

public class SplashScreenViewModel : ReactiveObject
{
    private static readonly string[] Quotes =
    [
        "Королевство строится по одному блоку.",
        "Каждое утро начинается с новой шахты.",
        "Корона тяжела, но кирка тяжелее."
    ];

    private readonly IStorageService _storage;
    private readonly GmlApiClient _apiClient;
    private string _status = "";
    private string _quote = "";
    private bool _isIndeterminate = true;
    private double _progress;

    public SplashScreenViewModel(IStorageService? storage = null, GmlApiClient? apiClient = null)
    {
        _storage = storage ?? Locator.Current.GetService<IStorageService>()!;
        _apiClient = apiClient ?? Locator.Current.GetService<GmlApiClient>()!;
    }

    public string Status { get => _status; set => this.RaiseAndSetIfChanged(ref _status, value); }

    public string Quote { get => _quote; set => this.RaiseAndSetIfChanged(ref _quote, value); }

    public bool IsIndeterminate { get => _isIndeterminate; set => this.RaiseAndSetIfChanged(ref _isIndeterminate, value); }

    public double Progress { get => _progress; set => this.RaiseAndSetIfChanged(ref _progress, value); }

    /// <summary>
    /// Applies the stored language, then installs a newer launcher when the backend offers one and
    /// closes this one.
    /// </summary>
    public async Task InitializeAsync()
    {
        var settings = await _storage.GetAsync<SettingsInfo>(SettingsPageViewModel.SettingsKey);
        // With no stored settings, as on first run, the splash screen uses Russian.
        UiText.SetLanguage(new CultureInfo(settings?.Language ?? "ru"));
        // Next(Length) returns an index from 0 to Length - 1, so every quote can be picked.
        Quote = UiText.Translate(Quotes[Random.Shared.Next(Quotes.Length)]);
        Status = UiText.Translate("Проверка обновлений");

        try
        {
            var executable = Environment.ProcessPath!;
            // Progress<T> captures the synchronization context current at creation and posts
            // reports there. The first report turns the bar from indeterminate to determinate.
            var progress = new Progress<double>(value =>
            {
                IsIndeterminate = false;
                Progress = value;
            });
            var update = await LauncherUpdater.DownloadUpdateAsync(_apiClient,
                typeof(SplashScreenViewModel).Assembly.GetName().Version!, Path.GetDirectoryName(executable)!, progress);
            // A null result leaves startup going on as if no update existed.
            if (update != null)
            {
                Status = UiText.Translate("Установка обновления");
                LauncherUpdater.StartUpdateWorker(update, executable);
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
                // Returning here skips the "Загрузка" status, because this launcher is shutting
                // down.
                return;
            }
        }
        catch (Exception exception)
        {
            // A failed check must not keep the launcher from starting.
            Console.WriteLine("Update check failed: " + exception.Message);
        }

        // Reached when no update was found and also after a failed check.
        Status = UiText.Translate("Загрузка");
    }
}
