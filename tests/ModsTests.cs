using System.Globalization;
using System.Net;
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Gml.Dto.Mods;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Pages;
using Splat;

namespace Gml.Launcher.Tests;

public class ModsTests
{
    /// <summary>
    /// Picks the profile on the overview at the bottom of the stack, then navigates. Single throws
    /// if that profile is missing.
    /// </summary>
    private static async Task<ModsPageViewModel> OpenAsync(Env env, string profile = "Survival")
    {
        var overview = env.Main.Router.NavigationStack.OfType<OverviewPageViewModel>().Single();
        await overview.Loaded;
        overview.ListViewModel.SelectedProfile = overview.ListViewModel.Profiles.Single(p => p.Name == profile);
        await overview.GoModsCommand.Execute();
        var mods = env.Page<ModsPageViewModel>();
        await mods.Loaded;
        return mods;
    }

    private static IEnumerable<string> Names(ModsPageViewModel mods) => mods.Mods.Select(mod => mod.Name);

    [AvaloniaFact]
    public async Task OptionalModsAreListedFilteredAndTheChoiceIsKept()
    {
        using var env = await Env.StartAsync("player:player123");
        var mods = await OpenAsync(env);
        // Names end in "-optional-mod". The suffix is stripped and the list sorted, so backend
        // order doesn't matter.
        Assert.Equal(["(A) Shaders", "(C) Camera", "(G) Sodium", "(I) Minimap", "(O) Misc"],
            Names(mods).Order().Select(name => name.Replace("-optional-mod", "")));
        Assert.All(mods.Mods, mod => Assert.Equal((false, mod.Name + ".jar"), (mod.IsEnabled, mod.FileName)));
        Assert.Equal("(I) Миникарта", mods.OptionalModsDetails["(I) Minimap-optional-mod.jar"].Title);
        // Misc has no details entry, so its texts have to come from the name.
        Assert.False(mods.OptionalModsDetails.ContainsKey("(O) Misc-optional-mod.jar"));

        await mods.SelectCategoryCommand.Execute("G");
        Assert.Equal(("G", false), (mods.SelectedCategory, mods.IsEmpty));
        Assert.Equal(["(G) Sodium-optional-mod"], Names(mods));
        // A null category means all categories, so all five mods come back.
        await mods.SelectCategoryCommand.Execute(null);
        Assert.Equal(5, mods.Mods.Count);

        var minimap = mods.Mods.Single(mod => mod.Name.StartsWith("(I)"));
        minimap.IsEnabled = true;
        // The toggle persists the choice, and reopening the page must show it.
        await mods.ToggleModCommand.Execute(minimap);
        await mods.GoBackCommand.Execute();
        var again = await OpenAsync(env);
        Assert.Equal(["(I) Minimap-optional-mod"], again.Mods.Where(mod => mod.IsEnabled).Select(mod => mod.Name));

        await again.GoBackCommand.Execute();
        Assert.True((await OpenAsync(env, "Classic")).IsEmpty);
    }

    [AvaloniaFact]
    public async Task AFailedReadIsReportedNotShownAsNoMods()
    {
        using var env = await Env.StartAsync("player:player123");
        // The localizer is process-wide. It is unregistered in finally so later tests don't see
        // it.
        Locator.CurrentMutable.RegisterConstant<ILocalizationService>(new ResourceLocalizationService());
        try
        {
            // Every API request now gets 503 without touching the network.
            env.Requests.Answer = HttpStatusCode.ServiceUnavailable;
            var mods = await OpenAsync(env);
            // A failed read must not make the page look like a profile with no mods.
            Assert.False(mods.IsEmpty);
            Assert.Equal("Ошибка", Assert.Single(env.Main.Manager.Messages).Title);
        }
        finally
        {
            Locator.CurrentMutable.UnregisterCurrent(typeof(ILocalizationService));
        }
    }

    [AvaloniaTheory]
    [InlineData("(G) Sodium-optional-mod", true, "Sodium", "Ускоряет отрисовку и поднимает FPS.")]
    [InlineData("(O) Misc-optional-mod", true, "Misc", "Не указано")]
    [InlineData("(G) Sodium-optional-mod", false, "Не указано", "Ускоряет отрисовку и поднимает FPS.")]
    public async Task ModTitleAndDescriptionComeFromDetailsOrTheName(string name, bool external, string title, string description)
    {
        using var env = await Env.StartAsync("player:player123");
        var mods = await OpenAsync(env);
        // A new DTO that is not in the page's list gets no title from details, but its description
        // is still found by name.
        object mod = external ? mods.Mods.Single(mod => mod.Name == name) : new ModReadDto { Name = name };
        var culture = CultureInfo.InvariantCulture;
        Assert.Equal(title, new ModsNameConverter().Convert([mod, mods], typeof(string), null, culture));
        Assert.Equal(description, new ModsDescriptionConverter().Convert([mod, mods], typeof(string), null, culture));
    }

    [Theory]
    [InlineData(null, "all", true)]
    [InlineData("G", "all", false)]
    [InlineData("G", "G", true)]
    public void CategorySelectedTreatsAllAsNoCategory(string? selected, string parameter, bool expected)
    {
        // The "all" parameter matches only a null selection.
        Assert.Equal(expected, new CategorySelectedConverter().Convert(selected, typeof(bool), parameter, CultureInfo.InvariantCulture));
    }
}
