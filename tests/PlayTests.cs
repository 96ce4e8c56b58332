/*
 * Drives the launcher's play flow through headless Avalonia view models and the test environment.
 * Settings and mod choices are made on their pages, then PlayCommand syncs the profile files,
 * starts the game and pushes true and then false through GameLaunched. MainWindow visibility is
 * checked by pushing values into GameLaunched and draining the UI dispatcher. The remaining tests
 * call JavaLaunchOptions.Apply on a bare ProcessStartInfo, and JavaGraphicsPreference.Configure
 * against an in-memory Preferences dictionary and a temporary folder holding runtime/bin Java
 * executables.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Gml.Dto.Profile;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views;

namespace Gml.Launcher.Tests;

public class PlayTests
{
    [AvaloniaFact]
    public async Task PlayFetchesFilesAppliesModsAndSettingsAndRunsTheGame()
    {
        // Starting with a login:password pair gives a signed-in session, so OverviewAsync can
        // reach the overview page.
        using var env = await Env.StartAsync("player:player123");
        var overview = await env.OverviewAsync();
        var settings = new SettingsPageViewModel(env.Main);
        // Loaded is awaited before any assignment so that values loaded from storage cannot land
        // on top of the test's values.
        await settings.Loaded;
        (settings.UseIpv4, settings.LogJavaGc, settings.IsDynamicRamValue, settings.RamValue) = (true, true, false, 1536);
        (settings.WindowWidth, settings.WindowHeight) = (1111, 666);
        await overview.GoModsCommand.Execute();
        var mods = env.Page<ModsPageViewModel>();
        await mods.Loaded;
        // Single fails unless exactly one mod name starts with "(G)"; that mod is the only
        // optional one switched on.
        var sodium = mods.Mods.Single(mod => mod.Name.StartsWith("(G)"));
        sodium.IsEnabled = true;
        await mods.ToggleModCommand.Execute(sodium);
        // A local copy of a different optional mod is planted in the profile's mods folder. If the
        // served profile has this file, the comparison loop below requires Play to remove it.
        var profile = Path.Combine(env.Game, "Survival");
        Directory.CreateDirectory(Path.Combine(profile, "mods"));
        File.WriteAllText(Path.Combine(profile, "mods", "(C) Camera-optional-mod.jar"), "disabled");
        // Every GameLaunched value is recorded in order, so each run can be checked as a
        // start/stop pair.
        var launched = new List<bool>();
        using var subscription = env.Main.GameLaunched.Subscribe(launched.Add);

        await overview.PlayCommand.Execute();

        Assert.False(overview.HasError, overview.ErrorMessage);
        // A single play gives true when the game starts and false after it ends.
        Assert.Equal([true, false], launched);
        Assert.Equal((100, false), (overview.ProgressValue, overview.IsProcessing));
        var data = Path.Combine(Env.DataDir, "profiles", "Survival");
        foreach (var file in Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories))
        {
            var local = Path.Combine(profile, Path.GetRelativePath(data, file));
            // A file is wanted when it is not an optional mod, or when it is the enabled "(G)"
            // mod. For example, "mods/(C) Camera-optional-mod.jar" contains "-optional-mod" but
            // not "(G)", so it must be absent locally.
            var wanted = !file.Contains("-optional-mod") || file.Contains("(G)");
            Assert.True(wanted == File.Exists(local), local);
            if (wanted) Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(local));
        }

        var log = File.ReadAllLines(Path.Combine(env.Game, "diagnostics", "game.log"));
        // The first log line is skipped. The next three must be the IPv4 switch, the GC switch,
        // and -Xmx built from RamValue 1536, since dynamic RAM is off.
        Assert.Equal(["-Djava.net.preferIPv4Stack=true", "-verbose:gc", "-Xmx1536M"], log.Skip(1).Take(3));
        Assert.Contains("--width 1111 --height 666", string.Join(" ", log));

        var client = Path.Combine(profile, "versions", "1.20.1", "client.jar");
        // The local client.jar is damaged, and a second play must restore it byte for byte from
        // the served copy, so files are rechecked on every play.
        File.WriteAllText(client, "changed");
        await overview.PlayCommand.Execute();
        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "versions", "1.20.1", "client.jar")), File.ReadAllBytes(client));
        // The second run adds its own true/false pair after the first.
        Assert.Equal([true, false, true, false], launched);
    }

    [AvaloniaFact]
    public async Task PlayErrorIsShownUntilClosed()
    {
        using var env = await Env.StartAsync("player:player123");
        var overview = await env.OverviewAsync();
        // This profile name is not on the server, so Play has nothing to resolve.
        overview.ListViewModel.SelectedProfile = new ProfileReadDto { Name = "Removed" };
        await overview.PlayCommand.Execute();
        Assert.Equal((true, "Профиль не найден", false), (overview.HasError, overview.ErrorMessage, overview.IsProcessing));
        // No diagnostics folder exists, which shows the game was never started.
        Assert.False(Directory.Exists(Path.Combine(env.Game, "diagnostics")));
        await overview.CloseErrorCommand.Execute();
        // Closing the error clears the flag and also resets the message to an empty string.
        Assert.Equal((false, ""), (overview.HasError, overview.ErrorMessage));
    }

    [AvaloniaFact]
    public async Task WindowHidesWhileTheGameRuns()
    {
        using var env = await Env.StartAsync();
        var window = new MainWindow { DataContext = env.Main };
        window.Show();
        env.Main.GameLaunched.OnNext(true);
        // RunJobs drains the dispatcher so the window's reaction to GameLaunched has happened
        // before visibility is read.
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
        env.Main.GameLaunched.OnNext(false);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.IsVisible);
        window.Close();
    }

    [Theory]
    [InlineData(true, true, true, "-Djava.net.preferIPv4Stack=true -verbose:gc -Xmx1M Main")]
    [InlineData(false, true, true, "-verbose:gc -Xmx1M Main")]
    [InlineData(false, false, true, "-Xmx1M Main")]
    [InlineData(true, true, false, "-Djava.net.preferIPv4Stack=true -verbose:gc -Xmx1M Main")]
    public void JavaSwitchesGoFirst(bool ipv4, bool gc, bool list, string expected)
    {
        // The list flag picks ArgumentList or the single Arguments string, and Apply must put its
        // switches first in either form. The assertion joins ArgumentList and then appends
        // Arguments, because only one of them is filled. For example, ipv4=false, gc=true,
        // list=true gives "-verbose:gc -Xmx1M Main".
        var start = list ? new ProcessStartInfo("java", ["-Xmx1M", "Main"]) : new ProcessStartInfo("java", "-Xmx1M Main");
        JavaLaunchOptions.Apply(start, new SettingsInfo { UseIpv4ForMinecraft = ipv4, LogJavaGc = gc });
        Assert.Equal(expected, string.Join(" ", start.ArgumentList) + start.Arguments);
    }

    /// <summary>
    /// An in-memory preference store keyed by executable path. The explicit Remove forwards to
    /// Dictionary.Remove(key) and discards its bool result.
    /// </summary>
    private sealed class Preferences : Dictionary<string, string>, IAppGraphicsPreferences
    {
        public string? Read(string executable) => this.GetValueOrDefault(executable);
        public void Write(string executable, string value) => this[executable] = value;
        void IAppGraphicsPreferences.Remove(string executable) => Remove(executable);
    }

    /// <summary>
    /// Creates a temp folder with empty java.exe and javaw.exe under runtime/bin. Only the paths
    /// matter; the files carry no content.
    /// </summary>
    private static Temp JavaRoot()
    {
        var root = new Temp();
        Directory.CreateDirectory(root["runtime/bin"]);
        File.WriteAllText(root["runtime/bin/java.exe"], "");
        File.WriteAllText(root["runtime/bin/javaw.exe"], "");
        return root;
    }

    [Fact]
    public void DiscreteGpuIsRequestedAndThePreviousValuesComeBack()
    {
        using var root = JavaRoot();
        string java = root["runtime/bin/java.exe"], javaw = root["runtime/bin/javaw.exe"];
        var preferences = new Preferences { [java] = "A=1;GpuPreference=1;" };
        // Enabling rewrites java's GpuPreference from 1 to 2 and keeps A=1. It also gives javaw,
        // which had no entry, "GpuPreference=2;".
        Assert.Equal("high-performance preference requested", JavaGraphicsPreference.Configure(java, root.Dir, true, preferences));
        Assert.Equal(("A=1;GpuPreference=2;", "GpuPreference=2;"), (preferences[java], preferences[javaw]));
        // Disabling puts java's earlier value back and removes javaw's entry entirely, because
        // javaw had none before.
        Assert.Equal("previous preferences restored", JavaGraphicsPreference.Configure(java, root.Dir, false, preferences));
        Assert.Equal([java], preferences.Keys);
        Assert.Equal("A=1;GpuPreference=1;", preferences[java]);
    }

    [Fact]
    public void UserChangedGpuPreferenceIsKept()
    {
        using var root = JavaRoot();
        string java = root["runtime/bin/java.exe"], javaw = root["runtime/bin/javaw.exe"];
        var preferences = new Preferences();
        JavaGraphicsPreference.Configure(javaw, root.Dir, true, preferences);
        // This simulates the user changing java's value while the launcher's setting is active.
        preferences[java] = "GpuPreference=0;";
        JavaGraphicsPreference.Configure(javaw, root.Dir, false, preferences);
        // After disabling, the user's value for java is left as it is, and only javaw's entry is
        // removed.
        Assert.Equal([java], preferences.Keys);
        Assert.Equal("GpuPreference=0;", preferences[java]);
    }

    [Theory]
    [InlineData(true, "unmanaged Java")]
    [InlineData(false, "system preference")]
    public void GpuPreferenceLeavesOtherJavaAlone(bool enabled, string expected)
    {
        using var root = JavaRoot();
        using var other = JavaRoot();
        var preferences = new Preferences();
        // The Java passed in lives outside root. Enabling reports "unmanaged Java", disabling
        // reports "system preference", and in both cases the store is left empty.
        Assert.Equal(expected, JavaGraphicsPreference.Configure(other["runtime/bin/java.exe"], root.Dir, enabled, preferences));
        Assert.Empty(preferences);
    }
}
