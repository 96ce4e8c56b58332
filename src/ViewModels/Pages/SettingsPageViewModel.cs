using System.Globalization;
using System.Reactive;
using System.Runtime.CompilerServices;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// Each settable property writes into _settings, raises its own change, and saves the whole
/// SettingsInfo under SettingsKey.
/// </summary>
public class SettingsPageViewModel : PageViewModelBase
{
    /// <summary>
    /// SplashScreenViewModel reads settings under this key at startup, so renaming it hides the
    /// stored language from the splash screen.
    /// </summary>
    public const string SettingsKey = "Settings";
    public const string InstallationDirectoryKey = "InstallationDirectory";

    /// <summary>
    /// Bindings read these defaults until LoadAsync replaces the object.
    /// </summary>
    private SettingsInfo _settings = new();
    private string? _installationFolder;

    public SettingsPageViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
    {
        LocalizationService = Locator.Current.GetService<ILocalizationService>()!;
        GoBackCommand = ReactiveCommand.Create(() => { MainViewModel.Router.NavigateBack.Execute().Subscribe(); });
        OpenLinkCommand = ReactiveCommand.Create<string?>(Open);
        // Loading starts in the constructor; callers that need stored values must await Loaded.
        Loaded = LoadAsync();
    }

    public ILocalizationService LocalizationService { get; }

    public Task Loaded { get; }

    /// <summary>
    /// The physical memory in megabytes.
    /// </summary>
    public static int TotalMemory => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024);

    /// <summary>
    /// The memory the launcher gives the game when the player lets it choose.
    /// </summary>
    public static int DynamicRamValue => Math.Clamp(TotalMemory / 2, 1024, 8192);

    /// <summary>
    /// The lower bound matches DynamicRamValue's floor. For example, 16 GB gives TotalMemory 16384,
    /// a dynamic value of 8192, and a slider running from 1024 to 16384.
    /// </summary>
    public int MinRamValue => 1024;

    public int MaxRamValue => TotalMemory;

    /// <summary>
    /// The slider moves in 512 MB steps.
    /// </summary>
    public int RamTickValue => 512;

    public int RamValue
    {
        get => _settings.RamValue;
        set
        {
            Update(() => _settings.RamValue = value);
            // RamValueView is derived from RamValue, so Update's notification alone would leave it
            // stale.
            this.RaisePropertyChanged(nameof(RamValueView));
        }
    }

    public string RamValueView => RamValue.ToString();

    public bool IsDynamicRamValue { get => _settings.IsDynamicRamValue; set => Update(() => _settings.IsDynamicRamValue = value); }

    /// <summary>
    /// JavaGraphicsPreference's own condition for the system's GPU preferences.
    /// </summary>
    public bool CanPreferDiscreteGpu => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);

    public bool PreferDiscreteGpu { get => _settings.PreferDiscreteGpu; set => Update(() => _settings.PreferDiscreteGpu = value); }

    public bool UseIpv4 { get => _settings.UseIpv4ForMinecraft; set => Update(() => _settings.UseIpv4ForMinecraft = value); }

    public bool LogJavaGc { get => _settings.LogJavaGc; set => Update(() => _settings.LogJavaGc = value); }

    public bool IsFullScreen { get => _settings.IsFullScreen; set => Update(() => _settings.IsFullScreen = value); }

    public int WindowWidth { get => _settings.WindowWidth; set => Update(() => _settings.WindowWidth = value); }

    public int WindowHeight { get => _settings.WindowHeight; set => Update(() => _settings.WindowHeight = value); }

    /// <summary>
    /// The culture names "ru" and "en" are what _settings.Language stores and what SelectedLanguage
    /// compares against.
    /// </summary>
    public List<LanguageModel> AvailableLanguages { get; } =
    [
        new("Русский", CultureInfo.GetCultureInfo("ru")),
        new("English", CultureInfo.GetCultureInfo("en"))
    ];

    public LanguageModel? SelectedLanguage
    {
        // A stored name with no entry here, or none at all, yields null, so no language shows as
        // selected.
        get => AvailableLanguages.Find(language => language.Culture.Name == _settings.Language);
        set
        {
            // A null selection is ignored, so clearing the list's selection keeps the stored
            // language.
            if (value is null)
            {
                return;
            }

            // The UI language switches before the value is saved.
            UiText.SetLanguage(value.Culture);
            Update(() => _settings.Language = value.Culture.Name);
        }
    }

    /// <summary>
    /// The game folder; the view sets it before it calls ChangeFolder.
    /// </summary>
    public string? InstallationFolder
    {
        get => _installationFolder;
        set => this.RaiseAndSetIfChanged(ref _installationFolder, value);
    }

    public ReactiveCommand<Unit, Unit> GoBackCommand { get; }

    public ReactiveCommand<string?, Unit> OpenLinkCommand { get; }

    public static async Task<SettingsInfo> LoadSettingsAsync(IStorageService storage)
    {
        // A missing entry, as on first run, gives a fresh SettingsInfo with its defaults.
        return await storage.GetAsync<SettingsInfo>(SettingsKey) ?? new SettingsInfo();
    }

    /// <summary>
    /// The stored game folder; without one, the old launcher's folder, else one inside the
    /// installation directory.
    /// </summary>
    public static async Task<string> GetInstallationFolderAsync(IStorageService storage)
    {
        // Order of preference: the stored folder, then a folder the old launcher left, then "game"
        // under the installation directory.
        return await storage.GetAsync<string>(InstallationDirectoryKey)
               ?? LegacyGameLocation.Find(LegacyLauncherBridge.InstallationDirectory)
               ?? Path.Combine(LegacyLauncherBridge.InstallationDirectory, "game");
    }

    public Task ChangeFolder()
    {
        // Only this call saves the folder; setting InstallationFolder alone changes nothing in
        // storage.
        return MainViewModel.Storage.SetAsync(InstallationDirectoryKey, InstallationFolder);
    }

    private async Task LoadAsync()
    {
        // Settings load before the folder. The single notification below then refreshes both.
        _settings = await LoadSettingsAsync(MainViewModel.Storage);
        InstallationFolder = await GetInstallationFolderAsync(MainViewModel.Storage);
        // Every bound value is read again.
        this.RaisePropertyChanged(string.Empty);
    }

    /// <summary>
    /// CallerMemberName gives the calling property's name, for example "UseIpv4" rather than the
    /// SettingsInfo member "UseIpv4ForMinecraft", so the view hears about the bound property.
    /// </summary>
    private void Update(Action change, [CallerMemberName] string? property = null)
    {
        change();
        this.RaisePropertyChanged(property);
        MainViewModel.Storage.SetAsync(SettingsKey, _settings);
    }
}
