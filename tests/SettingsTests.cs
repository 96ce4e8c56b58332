/*
 * Checks that settings page values and the chosen game folder are written to storage and come back
 * in a fresh SettingsPageViewModel. It also checks that picking a language changes bound UiText
 * immediately and is remembered. The last test covers how LegacyGameLocation.Find chooses a game
 * folder from an older installation root.
 */
using System.Globalization;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task SettingsAndGameFolderAreKeptForTheNextVisit()
    {
        using var env = await Env.StartAsync("player:player123");
        await (await env.OverviewAsync()).GoSettingsCommand.Execute();
        var settings = env.Page<SettingsPageViewModel>();
        await settings.Loaded;
        // The starting folder is the environment's game directory, so the change below is a real
        // move.
        Assert.Equal(env.Game, settings.InstallationFolder);
        (settings.UseIpv4, settings.LogJavaGc, settings.RamValue, settings.IsDynamicRamValue) = (true, true, 3072, false);
        (settings.IsFullScreen, settings.WindowWidth, settings.WindowHeight) = (true, 1500, 900);
        settings.InstallationFolder = env["games"];
        // Assigning InstallationFolder alone is not enough; ChangeFolder commits it, and the
        // assertion below reads the stored InstallationDirectory key.
        await settings.ChangeFolder();

        var again = new SettingsPageViewModel(env.Main);
        await again.Loaded;
        // RamValueView is the text form of RamValue, so 3072 must come back as "3072".
        Assert.Equal((true, true, 3072, "3072", false), (again.UseIpv4, again.LogJavaGc, again.RamValue, again.RamValueView, again.IsDynamicRamValue));
        Assert.Equal((true, 1500, 900, env["games"]), (again.IsFullScreen, again.WindowWidth, again.WindowHeight, again.InstallationFolder));
        Assert.Equal(env["games"], await env.Storage.GetAsync<string>("InstallationDirectory"));
    }

    [AvaloniaFact]
    public async Task LanguageChangesEveryTextAtOnce()
    {
        using var env = await Env.StartAsync();
        var settings = new SettingsPageViewModel(env.Main);
        await settings.Loaded;
        var text = new TextBlock();
        // The UiText markup extension is bound directly with a null service provider, the same way
        // XAML would bind it.
        text.Bind(TextBlock.TextProperty, (IBinding)new UiText("Войти").ProvideValue(null!));
        Assert.Equal(("Войти", "Войти"), (text.Text, UiText.Translate("Войти")));
        try
        {
            settings.SelectedLanguage = settings.AvailableLanguages.Single(language => language.Name == "English");
            // RunJobs lets the binding update arrive before the TextBlock is read.
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(("Sign in", "Sign in"), (text.Text, UiText.Translate("Войти")));
            var again = new SettingsPageViewModel(env.Main);
            await again.Loaded;
            Assert.Equal("English", again.SelectedLanguage?.Name);
        }
        finally
        {
            // UiText's language is static, so it is set back to Russian even if an assertion
            // fails, keeping other tests unaffected.
            UiText.SetLanguage(CultureInfo.GetCultureInfo("ru"));
        }
    }

    [Theory]
    [InlineData(true, true, false, "stored")]
    [InlineData(true, false, true, "root")]
    [InlineData(false, false, false, null)]
    public async Task LegacyGameFolderIsFound(bool database, bool folderExists, bool gameData, string? expected)
    {
        using var temp = new Temp();
        var stored = temp["old games"];
        if (folderExists) Directory.CreateDirectory(stored);
        if (gameData) Directory.CreateDirectory(temp["game data"]);
        if (database) await new StorageService(temp.Dir).SetAsync("InstallationDirectory", stored);
        // There are three cases. If a stored folder exists, its path wins. If it is missing but a
        // "game data" folder is in the root, the root is returned. With neither, Find returns
        // null.
        Assert.Equal(expected switch { "stored" => stored, "root" => temp.Dir, _ => null }, LegacyGameLocation.Find(temp.Dir));
    }
}
