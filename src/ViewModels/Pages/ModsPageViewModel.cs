/*
 * Lists a profile's optional mods with the player's on/off choices and keeps those choices in
 * storage under one key per profile. LoadAsync reads the stored choices, the mods' details and the
 * mod list, and builds _allMods once. ShowMods then filters _allMods by SelectedCategory into the
 * bound Mods collection. Each toggle rewrites the whole choice map, which the overview page reads
 * through LoadChoicesAsync when it starts the game.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using Gml.Dto.Mods;
using Gml.Dto.Profile;
using Gml.Dto.User;
using Gml.Launcher.Core.Services;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels.Pages;

public class ModsPageViewModel : PageViewModelBase
{
    private readonly ProfileReadDto _profile;
    private readonly UserAuthReadDto _user;
    private List<ExternalModReadDto> _allMods = [];
    private string? _selectedCategory;
    private bool _isEmpty;

    public ModsPageViewModel(MainWindowViewModel mainViewModel, ProfileReadDto profile, UserAuthReadDto user)
        : base(mainViewModel)
    {
        _profile = profile;
        _user = user;
        GoBackCommand = ReactiveCommand.Create(() => { MainViewModel.Router.NavigateBack.Execute().Subscribe(); });
        OpenLinkCommand = ReactiveCommand.Create<string?>(Open);
        SelectCategoryCommand = ReactiveCommand.Create<string?>(category =>
        {
            SelectedCategory = category;
            ShowMods();
        });
        ToggleModCommand = ReactiveCommand.CreateFromTask<ExternalModReadDto>(ToggleModAsync);
        Loaded = LoadAsync();
    }

    public ObservableCollection<ExternalModReadDto> Mods { get; } = new();

    /// <summary>
    /// Titles and descriptions by file name.
    /// </summary>
    public Dictionary<string, ModsDetailsInfoDto> OptionalModsDetails { get; private set; } = new();

    public string? SelectedCategory { get => _selectedCategory; set => this.RaiseAndSetIfChanged(ref _selectedCategory, value); }

    public bool IsEmpty { get => _isEmpty; set => this.RaiseAndSetIfChanged(ref _isEmpty, value); }

    public Task Loaded { get; }

    public ReactiveCommand<Unit, Unit> GoBackCommand { get; }

    public ReactiveCommand<string?, Unit> OpenLinkCommand { get; }

    public ReactiveCommand<string?, Unit> SelectCategoryCommand { get; }

    public ReactiveCommand<ExternalModReadDto, Unit> ToggleModCommand { get; }

    /// <summary>
    /// The player's choices for a profile's optional mods, by file name; a mod without one is off.
    /// </summary>
    public static async Task<Dictionary<string, bool>> LoadChoicesAsync(IStorageService storage, string profileName)
    {
        // An absent entry comes back as null, so a profile that was never toggled yields an empty
        // map and every mod reads as off.
        return await storage.GetAsync<Dictionary<string, bool>>(ChoicesKey(profileName)) ?? new();
    }

    /// <summary>
    /// For example, profile "Main" keeps its choices under "OptionalMods:Main".
    /// </summary>
    private static string ChoicesKey(string profileName) => "OptionalMods:" + profileName;

    private async Task LoadAsync()
    {
        try
        {
            var api = MainViewModel.ApiClient;
            var choices = await LoadChoicesAsync(MainViewModel.Storage, _profile.Name);
            // A repeated Key makes ToDictionary throw, and the catch below reports that like a
            // network failure.
            OptionalModsDetails = (await api.GetModsDetailsAsync(_profile.Name, _user.AccessToken))
                .ToDictionary(detail => detail.Key);
            // Each file name is the mod name plus ".jar". The overview page checks the same key
            // when it starts the game.
            _allMods = (await api.GetOptionalModsAsync(_profile.Name, _user.AccessToken))
                .Select(mod => new ExternalModReadDto
                {
                    Name = mod.Name,
                    FileName = mod.Name + ".jar",
                    IsEnabled = choices.GetValueOrDefault(mod.Name + ".jar")
                })
                .ToList();
        }
        catch (Exception exception)
        {
            Console.WriteLine("Optional mods could not be read: " + exception.Message);
            MainViewModel.Manager.CreateMessage(true, "#D03E3E",
                    Locator.Current.GetService<ILocalizationService>()!.GetString("Error"), exception.Message)
                .Dismiss().WithDelay(TimeSpan.FromSeconds(3d)).Queue();
            // On failure ShowMods is not run, so Mods stays empty and IsEmpty stays false.
            return;
        }

        ShowMods();
    }

    private void ShowMods()
    {
        Mods.Clear();
        // A null category keeps every mod. Otherwise a name must begin with the category in
        // parentheses: category "Graphics" keeps "(Graphics) Shaders".
        foreach (var mod in _allMods.Where(mod => SelectedCategory is null || mod.Name.StartsWith($"({SelectedCategory})")))
        {
            Mods.Add(mod);
        }

        IsEmpty = Mods.Count == 0;
    }

    private async Task ToggleModAsync(ExternalModReadDto mod)
    {
        // The choices are reread from storage rather than cached. The map written back holds every
        // stored entry, with only this mod's entry set to its current IsEnabled.
        var choices = await LoadChoicesAsync(MainViewModel.Storage, _profile.Name);
        choices[mod.FileName] = mod.IsEnabled;
        await MainViewModel.Storage.SetAsync(ChoicesKey(_profile.Name), choices);
    }
}
